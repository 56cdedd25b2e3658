// Claude 模块注入到桌面渲染进程的覆盖层：余额徽标、上下文占用、用量卡片和对话行上的删除按钮。
// 由 ClaudeLauncher.CdpInjectorService 注入并定期重新执行，所以重复执行不会重复挂载；
// 请求经绑定 __codexLauncherBridge 发出（{id, path, payload}），回复经 __codexLauncherResolve 送回。
(function () {
  'use strict';
  var BRIDGE = '__codexLauncherBridge';
  var ROW = '[data-app-action-sidebar-thread-row]';
  var BADGE = 'codex-launcher-balance-overlay';
  // 放在 window 上，重新执行脚本时不会丢掉还在等待回复的请求。
  var pending = window.__codexLauncherPending || (window.__codexLauncherPending = {});
  var view = window.__codexLauncherView || (window.__codexLauncherView = { context: '上下文 --', contextTitle: '', threadId: null, sequence: 0 });

  function call(path, payload) {
    return new Promise(function (resolve, reject) {
      var bridge = window[BRIDGE];
      if (typeof bridge !== 'function') { reject(new Error('未连接本程序')); return; }
      var id = 'c' + (++view.sequence) + '-' + Date.now();
      var timer = setTimeout(function () { delete pending[id]; reject(new Error('请求超时')); }, 30000);
      pending[id] = function (result) { clearTimeout(timer); resolve(result || {}); };
      try { bridge(JSON.stringify({ id: id, path: path, payload: payload || {} })); }
      catch (e) { clearTimeout(timer); delete pending[id]; reject(e); }
    });
  }

  window.__codexLauncherResolve = function (message) {
    var done = message && pending[message.id];
    if (!done) return;
    delete pending[message.id];
    done(message.result);
  };

  function number(value) { return Number(value || 0).toLocaleString('en-US'); }

  function badge() {
    var node = document.getElementById(BADGE);
    if (node || !document.body) return node;
    node = document.createElement('div');
    node.id = BADGE;
    node.style.cssText = 'position:fixed;top:8px;right:148px;z-index:2147483646;display:flex;gap:8px;align-items:center;' +
      'height:22px;padding:0 10px;border-radius:999px;border:1px solid rgba(15,23,42,.12);background:rgba(255,255,255,.96);' +
      'box-shadow:0 2px 10px rgba(0,0,0,.14);font:600 12px/22px system-ui,sans-serif;color:#0f172a;white-space:nowrap;cursor:pointer';
    node.innerHTML = '<span class="codex-launcher-balance"></span><span class="codex-launcher-context" style="color:#64748b"></span>' +
      '<span class="codex-launcher-usage" style="color:#475569;font-weight:500"></span>';
    node.addEventListener('click', function () {
      call('/balance/get').then(window.__codexLauncherRenderBalance, function () { });
      readContext(true);
    });
    document.body.appendChild(node);
    return node;
  }

  // s: {loggedIn, username, balanceText}
  window.__codexLauncherRenderBalance = function (s) {
    s = s || {};
    if (s.data) s = s.data;
    if (s.balanceText) window.__codexLauncherLastBalance = s.balanceText;
    var node = badge();
    if (!node) return;
    node.querySelector('.codex-launcher-balance').textContent = '余额 ' + (s.balanceText || '$--');
    if ('username' in s) node.title = s.loggedIn ? s.username || '' : '未登录';
    var context = node.querySelector('.codex-launcher-context');
    context.textContent = view.context;
    context.title = view.contextTitle;
    readContext(false);
  };

  function activeThreadId() {
    var row = document.querySelector(ROW + '[aria-current="page"]');
    return row ? row.getAttribute('data-thread-id') || '' : null;
  }

  function readContext(force) {
    var threadId = activeThreadId();
    if (!force && threadId === view.threadId) return;
    view.threadId = threadId;
    call('/context/get', { threadId: threadId || '' }).then(function (result) {
      var data = result.data || {};
      if (data.available) {
        view.context = '上下文剩余 ' + (100 - Math.round(data.usedTokens * 100 / data.contextWindow)) + '%';
        view.contextTitle = number(data.usedTokens) + ' / ' + number(data.contextWindow) + ' tokens';
      } else {
        view.context = '上下文 --';
        view.contextTitle = '';
      }
      var node = document.getElementById(BADGE), context = node && node.querySelector('.codex-launcher-context');
      if (context) { context.textContent = view.context; context.title = view.contextTitle; }
    }, function () { });
  }

  // usage: {input_tokens, output_tokens, total_tokens}; display: {costText, balanceText, costReady, logId}
  window.__codexLauncherShowUsage = function (usage, model, display) {
    usage = usage || {};
    display = display || {};
    var node = badge();
    if (!node) return;
    node.querySelector('.codex-launcher-usage').textContent = (model ? model + ' · ' : '') +
      '输入 ' + number(usage.input_tokens) + ' · 输出 ' + number(usage.output_tokens) + ' · ' + (display.costText || '结算中…');
    if (display.balanceText) node.querySelector('.codex-launcher-balance').textContent = '余额 ' + display.balanceText;
  };

  // 本程序转来的对话接口响应体：带用量的交给 /usage/resolve 结算后上屏。
  function onNetworkBody(text, url) {
    var data;
    try { data = JSON.parse(text); } catch (e) { return; }
    var usage = data && (data.usage || (data.response && data.response.usage));
    if (!usage) return;
    var model = data.model || (data.response && data.response.model) || '';
    call('/usage/resolve', { usage: usage, model: model, url: url }).then(function (result) {
      window.__codexLauncherShowUsage({
        input_tokens: usage.input_tokens || usage.prompt_tokens,
        output_tokens: usage.output_tokens || usage.completion_tokens,
        total_tokens: usage.total_tokens
      }, model, result);
    }, function () { });
  }
  window.__codexLauncherNetHandlers = [onNetworkBody];

  function onDelete(event) {
    var button = event.target.closest && event.target.closest('.codex-launcher-delete');
    if (!button) return;
    event.preventDefault();
    event.stopPropagation();
    var row = button.closest(ROW), threadId = row ? row.getAttribute('data-thread-id') || '' : '';
    if (!threadId || button.disabled) return;
    if (!button.getAttribute('data-armed')) {
      button.setAttribute('data-armed', '1');
      button.textContent = '确认删除';
      setTimeout(function () { button.removeAttribute('data-armed'); if (!button.disabled) button.textContent = '删除'; }, 3000);
      return;
    }
    button.disabled = true;
    button.textContent = '删除中…';
    var title = row.textContent.replace(/确认删除|删除中…/g, '').trim();
    call('/thread/delete', { threadId: threadId, title: title }).then(function (result) {
      if (result.ok && row.parentNode) { row.parentNode.removeChild(row); return; }
      button.disabled = false;
      button.textContent = '删除失败';
      button.title = result.message || result.error || '';
    }, function (error) {
      button.disabled = false;
      button.textContent = '删除失败';
      button.title = String(error && error.message || error);
    });
  }

  function mountDeleteButtons() {
    var rows = document.querySelectorAll(ROW);
    for (var i = 0; i < rows.length; i++) {
      if (rows[i].querySelector('.codex-launcher-delete')) continue;
      var button = document.createElement('button');
      button.type = 'button';
      button.className = 'codex-launcher-delete';
      button.textContent = '删除';
      button.style.cssText = 'margin-left:auto;font-size:11px;border:0;background:transparent;color:#b91c1c;cursor:pointer';
      rows[i].appendChild(button);
    }
  }

  function start() {
    if (!window.__codexLauncherThreadDeleteDelegated) {
      // 一个委托在 document 上的点击处理覆盖所有对话行，包括侧栏重新渲染后的新行。
      document.addEventListener('click', onDelete, true);
      window.__codexLauncherThreadDeleteDelegated = true;
      call('/balance/get').then(window.__codexLauncherRenderBalance, function () { });
    }
    mountDeleteButtons();
    window.__codexLauncherRenderBalance({ loggedIn: !!window.__codexLauncherLastBalance, balanceText: window.__codexLauncherLastBalance || '$--' });
  }

  window.__codexLauncherThreadDeleteInstalled = true;
  if (document.body) start();
  else document.addEventListener('DOMContentLoaded', start);
})();
