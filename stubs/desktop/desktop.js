// Stand-in for the desktop tool's renderer (Codex, or Claude with ?app=claude). It plays only what
// the overlay injectors touch: the sidebar thread rows, the desktop worker reached through
// window.electronBridge.sendWorkerMessageFromView('desktop', {type:'fetch', method, url}) and the
// query cache under window.__reactRouterContext that lists the threads. State lives in memory.
(function () {
  'use strict';
  if (/[?&]app=claude\b/.test(location.search)) document.title = 'Claude';

  var threads = [
    { id: '019a0c61-7d1f-7c3e-9b7a-2f4d5e6a7b81', title: '整理发布说明' },
    { id: '019a0c61-8e2a-7d4f-8c8b-3a5e6f7a8b92', title: '修复登录超时' },
    { id: '019a0c61-9f3b-7e50-9d9c-4b6f7a8b9ca3', title: '重构设置页' }
  ];
  var deleted = {};
  var active = threads[0].id;

  function indexOf(id) {
    for (var i = 0; i < threads.length; i++) if (threads[i].id === id) return i;
    return -1;
  }

  // The worker's /threads/<id> takes the base64url form of the id; a plain id is accepted too.
  function threadId(segment) {
    var raw = decodeURIComponent(segment);
    if (indexOf(raw) >= 0 || deleted[raw]) return raw;
    try {
      var text = raw.replace(/-/g, '+').replace(/_/g, '/');
      while (text.length % 4) text += '=';
      return atob(text);
    } catch (e) { return raw; }
  }

  function respond(status, body) {
    return { type: 'fetch-response', status: status, body: body == null ? '' : JSON.stringify(body) };
  }

  function handle(message) {
    if (!message || message.type !== 'fetch') return respond(400, { error: 'unsupported-message' });
    var method = String(message.method || 'GET').toUpperCase();
    var path = String(message.url || '').split('?')[0];
    if (path === '/threads' && method === 'GET') return respond(200, { threads: threads.slice() });
    var match = /^\/threads\/([^\/]+)$/.exec(path);
    if (!match) return respond(404, { error: 'not-found' });
    var id = threadId(match[1]), index = indexOf(id);
    if (index < 0 && method === 'DELETE' && deleted[id]) return respond(204, null); // deleting again succeeds again
    if (index < 0 && (method === 'GET' || method === 'DELETE')) return respond(404, { error: deleted[id] ? 'thread-deleted' : 'thread-not-found' });
    if (method === 'GET') return respond(200, { thread: threads[index] });
    if (method === 'DELETE') {
      threads.splice(index, 1);
      deleted[id] = true;
      return respond(204, null);
    }
    return respond(405, { error: 'method-not-allowed' });
  }

  window.electronBridge = {
    sendWorkerMessageFromView: function (worker, message) {
      return new Promise(function (resolve, reject) {
        // Answers come back asynchronously, as they do over the tool's IPC.
        setTimeout(function () {
          if (worker !== 'desktop') { reject(new Error('unknown worker: ' + worker)); return; }
          var reply = handle(message);
          reply.requestId = message && message.requestId;
          resolve(reply);
        }, 5);
      });
    }
  };

  var listQuery = { queryKey: ['threads/list'], state: { data: [], isInvalidated: false } };
  function refetch() {
    return window.electronBridge.sendWorkerMessageFromView('desktop', { type: 'fetch', requestId: 'list-' + Date.now(), method: 'GET', url: '/threads' })
      .then(function (reply) {
        listQuery.state.data = JSON.parse(reply.body).threads;
        listQuery.state.isInvalidated = false;
        render();
      });
  }
  window.__reactRouterContext = { stream: { controller: { '@tanstack/react-query': { client: {
    queryCache: { queries: new Map([[JSON.stringify(listQuery.queryKey), listQuery]]) },
    invalidateQueries: function (filter) {
      if (filter && filter.refetchType === 'none') { listQuery.state.isInvalidated = true; return Promise.resolve(); }
      return refetch();
    }
  } } } } };

  function select(id) {
    active = id;
    var rows = document.querySelectorAll('[data-app-action-sidebar-thread-row]');
    for (var i = 0; i < rows.length; i++) {
      if (rows[i].getAttribute('data-thread-id') === id) rows[i].setAttribute('aria-current', 'page');
      else rows[i].removeAttribute('aria-current');
    }
    var thread = listQuery.state.data.filter(function (t) { return t.id === id; })[0];
    document.getElementById('thread-title').textContent = thread ? thread.title : '';
  }

  function render() {
    var list = listQuery.state.data, nav = document.getElementById('threads');
    nav.textContent = '';
    list.forEach(function (thread) {
      var row = document.createElement('a');
      row.setAttribute('data-app-action-sidebar-thread-row', '');
      row.setAttribute('data-thread-id', thread.id);
      row.href = '#/local/' + thread.id;
      var title = document.createElement('span');
      title.textContent = thread.title;
      row.appendChild(title);
      row.addEventListener('click', function (event) { event.preventDefault(); select(thread.id); });
      nav.appendChild(row);
    });
    var still = list.some(function (t) { return t.id === active; });
    select(still ? active : (list.length ? list[0].id : null));
  }

  refetch();
})();
