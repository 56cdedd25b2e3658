// Codex 渲染进程里的覆盖层：余额徽标、当前对话的上下文占用和对话行上的删除按钮。
// 由 CdpInjectorService 注入；与本程序的往来都经过绑定 __codexLinkBridge。
(function () {
  'use strict';
  if (window.__codexLinkForceMount) return;

  var BINDING = '__codexLinkBridge';
  var ROW = '[data-app-action-sidebar-thread-row]';
  var pending = {};
  var sequence = 0;
  var state = { balanceText: '$--', loggedIn: false, context: '上下文 --', contextTitle: '', usage: '', threadId: null };

  function send(type, body) {
    var bridge = window[BINDING];
    if (typeof bridge !== 'function') return false;
    try { bridge(JSON.stringify({ type: type, body: body || {} })); return true; } catch (e) { return false; }
  }

  // 需要回复的请求：回复经 __codexLinkResponse 按 requestId 送回。
  function request(type, body) {
    return new Promise(function (resolve, reject) {
      var id = type + '-' + (++sequence) + '-' + Date.now();
      var timer = setTimeout(function () { delete pending[id]; reject(new Error('请求超时')); }, 30000);
      pending[id] = function (reply) { clearTimeout(timer); resolve(reply); };
      var payload = { requestId: id };
      for (var key in body) payload[key] = body[key];
      if (!send(type, payload)) { clearTimeout(timer); delete pending[id]; reject(new Error('未连接本程序')); }
    });
  }

  window.__codexLinkResponse = function (reply) {
    var done = reply && pending[reply.id];
    if (!done) return;
    delete pending[reply.id];
    done(reply);
  };

  function number(value) { return Number(value || 0).toLocaleString('en-US'); }

  function rowId(row) { return row.getAttribute('data-thread-id') || ''; }

  function activeThreadId() {
    var row = document.querySelector(ROW + '[aria-current="page"]');
    return row ? rowId(row) : null;
  }

  function render() {
    var badge = document.getElementById('codex-link-overlay');
    if (!badge) return;
    badge.querySelector('.codex-link-balance').textContent = '余额 ' + state.balanceText;
    var context = badge.querySelector('.codex-link-context');
    context.textContent = state.context;
    context.title = state.contextTitle;
    badge.title = state.usage;
  }

  function readContext() {
    var threadId = activeThreadId();
    state.threadId = threadId;
    if (!threadId) { state.context = '上下文 --'; state.contextTitle = ''; render(); return; }
    request('read-context', { threadId: threadId }).then(function (reply) {
      if (state.threadId !== threadId) return;
      var result = reply.result || {};
      if (reply.ok && result.available) {
        state.context = '上下文剩余 ' + result.remainingPercent + '%';
        state.contextTitle = number(result.usedTokens) + ' / ' + number(result.contextWindow) + ' tokens';
      } else {
        state.context = '上下文 --';
        state.contextTitle = reply.error || '';
      }
      render();
    }, function () { });
  }

  function markDeleted(threadId) {
    var rows = document.querySelectorAll(ROW);
    for (var i = 0; i < rows.length; i++) {
      if (rowId(rows[i]) === threadId && rows[i].parentNode) rows[i].parentNode.removeChild(rows[i]);
    }
  }

  // 第一次点击只是确认提示，3 秒内再点一次才删除。
  function onDelete(event) {
    event.preventDefault();
    event.stopPropagation();
    var button = event.currentTarget, row = button.closest(ROW), threadId = row ? rowId(row) : '';
    if (!threadId || button.disabled) return;
    if (!button.getAttribute('data-armed')) {
      button.setAttribute('data-armed', '1');
      button.textContent = '确认删除';
      setTimeout(function () { button.removeAttribute('data-armed'); if (!button.disabled) button.textContent = '删除'; }, 3000);
      return;
    }
    button.disabled = true;
    button.textContent = '删除中…';
    request('delete-conversation', { threadId: threadId }).then(function (reply) {
      if (reply.ok) { markDeleted(threadId); return; }
      button.disabled = false;
      button.textContent = '删除失败';
      button.title = reply.reason || reply.error || '';
    }, function (error) {
      button.disabled = false;
      button.textContent = '删除失败';
      button.title = String(error && error.message || error);
    });
  }

  function mount() {
    if (!document.body) return false;
    var mounted = false;
    if (!document.getElementById('codex-link-overlay')) {
      var badge = document.createElement('div');
      badge.id = 'codex-link-overlay';
      badge.style.cssText = 'position:fixed;top:8px;right:148px;z-index:2147483646;display:flex;gap:8px;align-items:center;' +
        'height:22px;padding:0 10px;border-radius:999px;border:1px solid rgba(15,23,42,.12);background:rgba(255,255,255,.96);' +
        'box-shadow:0 2px 10px rgba(0,0,0,.14);font:600 12px/22px system-ui,sans-serif;color:#0f172a;white-space:nowrap;cursor:pointer';
      badge.innerHTML = '<span class="codex-link-balance"></span><span class="codex-link-context" style="color:#64748b"></span>';
      badge.addEventListener('click', function () { send('refresh-balance', {}); readContext(); });
      document.body.appendChild(badge);
      mounted = true;
      render();
    }
    var rows = document.querySelectorAll(ROW);
    for (var i = 0; i < rows.length; i++) {
      if (rows[i].querySelector('.codex-link-delete')) continue;
      var button = document.createElement('button');
      button.type = 'button';
      button.className = 'codex-link-delete';
      button.textContent = '删除';
      button.style.cssText = 'margin-left:auto;font-size:11px;border:0;background:transparent;color:#b91c1c;cursor:pointer';
      button.addEventListener('click', onDelete);
      rows[i].appendChild(button);
    }
    if (activeThreadId() !== state.threadId) readContext();
    if (mounted) send('ui-mounted', {});
    return true;
  }

  window.__codexLinkForceMount = mount;

  window.__codexLinkPushBalance = function (data) {
    data = data || {};
    state.loggedIn = !!(data.account && data.account.loggedIn);
    state.balanceText = data.balanceText || '$--';
    render();
  };

  // 本地日志里最新的一次用量：{context, input, output, ts}。
  window.__codexLinkPushUsage = function (entry) {
    if (!entry) return;
    state.usage = '最近一次：输入 ' + number(entry.input) + ' · 输出 ' + number(entry.output) + ' tokens';
    render();
    readContext();
  };

  // Codex 自己的用量请求的响应体：{url, body, base64Encoded, ...}。
  window.__codexLinkCaptureUsage = function (capture) {
    try {
      var text = capture.base64Encoded ? decodeURIComponent(escape(atob(capture.body))) : capture.body;
      var data = JSON.parse(text), usage = data.usage || data;
      var input = usage.input_tokens || usage.prompt_tokens, output = usage.output_tokens || usage.completion_tokens;
      if (input == null && output == null) return;
      window.__codexLinkPushUsage({ input: input, output: output, ts: capture.ts });
    } catch (e) { }
  };

  window.__codexLauncherThreadDeleteV2 = { markDeleted: markDeleted };

  var queued = false;
  function schedule() {
    if (queued) return;
    queued = true;
    setTimeout(function () { queued = false; mount(); }, 60);
  }

  function start() {
    mount();
    // 侧栏重新渲染或切换对话后补回按钮并刷新上下文。
    new MutationObserver(schedule).observe(document.body, { childList: true, subtree: true, attributes: true, attributeFilter: ['aria-current'] });
  }

  send('native-connected', {});
  if (document.body) start();
  else document.addEventListener('DOMContentLoaded', start);
})();
