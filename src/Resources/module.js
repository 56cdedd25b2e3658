// Shared script of the three module pages (the form puts it inline). It shows the state the module
// form sends and sends the form the job a button names, with the values of the inputs in the
// button's section. Elements name what they show: data-text, data-show, data-hide, data-value
// (paths into the state); data-job, data-window, data-switch name what a click sends.
(function () {
  var view = window.chrome && window.chrome.webview;
  var page = window.page = { state: {}, render: null, on: {} };
  page.send = function (type, data) { data = data || {}; data.type = type; if (view) view.postMessage(data); };
  function read(path) {
    return path.split('.').reduce(function (value, key) { return value == null ? value : value[key]; }, page.state);
  }
  function fields(scope) {
    var data = {};
    scope.querySelectorAll('input[name]').forEach(function (input) {
      data[input.name] = input.type === 'checkbox' ? input.checked : input.type === 'number' ? Number(input.value) : input.value;
    });
    return data;
  }
  function all(selector, action) { document.querySelectorAll(selector).forEach(action); }
  function render() {
    var state = page.state;
    document.body.classList.toggle('standalone', !!state.standalone);
    all('[data-text]', function (node) { var value = read(node.dataset.text); node.textContent = value == null ? '' : value; });
    all('[data-show]', function (node) { node.hidden = !read(node.dataset.show); });
    all('[data-hide]', function (node) { node.hidden = !!read(node.dataset.hide); });
    all('[data-value]', function (node) {
      if (node === document.activeElement) return;
      var value = read(node.dataset.value);
      if (node.type === 'checkbox') node.checked = !!value; else node.value = value == null ? '' : value;
    });
    all('input[name=password]', function (node) { node.placeholder = state.settings && state.settings.savedPassword ? '已保存，留空即可' : ''; });
    all('[data-job]', function (node) { node.disabled = !!state.busy; });
    all('[data-switch]', function (node) { node.classList.toggle('on', node.dataset.switch === state.profile); });
    if (page.render) page.render(state);
  }
  function status(text, ok) {
    var node = document.getElementById('status');
    node.textContent = text; node.className = ok ? 'ok' : 'error';
  }
  function log(text, level) {
    var list = document.getElementById('log'), item = document.createElement('li');
    item.className = level || 'info'; item.textContent = text;
    list.insertBefore(item, list.firstChild);
    while (list.children.length > 60) list.removeChild(list.lastChild);
  }
  var on = {
    state: function (message) { page.state = message; render(); },
    done: function (message) {
      status(message.message, message.ok);
      if (message.job === 'login' && message.ok) all('input[name=password]', function (node) { node.value = ''; });
    },
    log: function (message) { log(message.text, message.level); },
    runtime: function (message) { page.state.running = message.running; render(); },
    overlay: function (message) { page.state.overlay = message.status; render(); },
    progress: function (message) {
      status(message.total > 0 ? '正在下载 ' + Math.floor(message.received * 100 / message.total) + '%' : '已下载 ' + (message.received / 1048576).toFixed(1) + ' MB', true);
    }
  };
  if (view) view.addEventListener('message', function (event) {
    var message = event.data || {}, handler = page.on[message.type] || on[message.type];
    if (handler) handler(message);
  });
  document.addEventListener('click', function (event) {
    var node = event.target.closest('[data-job],[data-window],[data-switch]');
    if (!node || node.disabled) return;
    if (node.dataset.confirm && !window.confirm(node.dataset.confirm)) return;
    if (node.dataset.job) page.send(node.dataset.job, fields(node.closest('section') || document));
    else if (node.dataset.window) page.send('window-action', { action: node.dataset.window });
    else page.send('window-action', { action: 'switch-software', payload: { software: node.dataset.switch } });
  });
  document.querySelector('header').addEventListener('mousedown', function (event) {
    if (event.button === 0 && !event.target.closest('button')) page.send('window-action', { action: 'drag-window' });
  });
  document.querySelector('header').addEventListener('dblclick', function (event) {
    if (!event.target.closest('button')) page.send('window-action', { action: 'window-maximize' });
  });
  page.send('ready');
})();
