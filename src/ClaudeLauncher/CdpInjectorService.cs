/*
 * Keeps a DevTools-protocol connection to a local renderer page alive, injects a caller-supplied
 * script into it, and answers requests the page sends back through a named runtime binding.
 * StartAsync runs MaintainLoop on a background task. The loop polls the debugging port's target
 * list and picks a page by score, then enables the needed domains and registers the binding and
 * the script. It then pushes the account balance every 1.5 s and re-mounts or re-injects on a
 * fixed cadence until the connection drops or StopAsync cancels. Binding calls are routed by path
 * to balance, context-usage, usage-resolution and thread-deletion handlers, and each result goes
 * back through a page-side resolve function. Network events are paired by request id, so finished
 * responses that mention token usage are forwarded to page-side handlers. The shared _client field
 * holds the current connection, which the handlers read and the loop clears when it disconnects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Linq;
using CodexLauncher;
using AILink;
using System.Text;
using System.Text.RegularExpressions;

namespace ClaudeLauncher
{
    /// <summary>
    /// CDP 注入：通过 WebSocket 直接连 Codex 渲染进程，
    /// 注入余额/删除 UI 以及与本程序通讯的桥接。
    /// </summary>
    internal sealed class CdpInjectorService
    {
        /// <summary>
        /// Source of login, username and balance state for every push and bridge reply; it also
        /// resolves usage and polls usage logs.
        /// </summary>
        private readonly AccountService _account;
        /// <summary>
        /// Logging callback that takes a message and a level tag; this class passes "info", "ok" or
        /// "error".
        /// </summary>
        private readonly Action<string, string> _log;
        /// <summary>
        /// One serializer shared by the instance handlers. MaxJsonLength is raised to int.MaxValue
        /// so that large response bodies and bridge results do not hit the default length limit.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// The current live connection. It is volatile because the loop, the disconnect callback
        /// and the async event handlers read and clear it from different threads. Code compares
        /// references against it to tell whether its own connection is still the current one.
        /// </summary>
        private volatile CdpClient _client;
        /// <summary>
        /// Cancels the running MaintainLoop. StartAsync replaces it each time, after StopAsync has
        /// cancelled the previous one.
        /// </summary>
        private CancellationTokenSource _loopCts;
        private Task _loopTask;
        /// <summary>
        /// Registered for new documents and re-evaluated on a cadence. When it is null or empty,
        /// the loop skips every script injection but still pushes the balance and runs the mount
        /// checks.
        /// </summary>
        private string _injectScript;
        /// <summary>
        /// Last status text. Assign it through SetStatus so that StatusChanged subscribers see
        /// every change.
        /// </summary>
        public string Status = "未连接";
        /// <summary>
        /// DevTools HTTP port that the loop polls for targets. StartAsync sets it before the loop
        /// task begins.
        /// </summary>
        private int _port;

        public event Action<string> StatusChanged;

        public CdpInjectorService(AccountService account, Action<string, string> log)
        {
            _account = account;
            _log = log;
        }

        /// <summary>
        /// The loop reads the field again at each use, so a new script applies at the next
        /// connection or at the next 4.5 s re-inject tick.
        /// </summary>
        public void SetInjectScript(string script)
        {
            _injectScript = script;
        }

        /// <summary>
        /// The handler is copied to a local before the null check, so an unsubscribe in between
        /// cannot cause a null invocation. Subscriber exceptions are swallowed so they cannot break
        /// the loop that reports status.
        /// </summary>
        private void SetStatus(string value)
        {
            Status = value;
            var h = StatusChanged;
            if (h != null)
            {
                try { h(value); } catch { }
            }
        }

        /// <summary>
        /// Stops any previous loop first, so only one loop owns _client at a time. The token is
        /// captured in a local before Task.Run, so the loop keeps watching its own source even
        /// after a later StartAsync replaces _loopCts.
        /// </summary>
        public async Task StartAsync(int port)
        {
            await StopAsync().ConfigureAwait(false);
            _port = port;
            _loopCts = new CancellationTokenSource();
            var loopToken = _loopCts.Token;
            SetStatus("等待 DevTools");
            _loopTask = Task.Run(() => MaintainLoop(loopToken));
        }

        /// <summary>
        /// Cancels the loop and disposes the current client without awaiting the loop task. The
        /// loop's finally block then disposes its own client and clears _client only if the field
        /// still matches it.
        /// </summary>
        public async Task StopAsync()
        {
            try { if (_loopCts != null) _loopCts.Cancel(); } catch { }
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
            SetStatus("已断开");
            await Task.CompletedTask;
        }

        /// <summary>
        /// Each outer iteration is one connection attempt. The inner tick loop runs while that
        /// connection is still the one in _client. The outer loop exits only when the token is
        /// cancelled or the wait during a retry is interrupted.
        /// </summary>
        private async Task MaintainLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                string wsUrl = null;
                CdpClient client = null;
                // A new handler is created for each attempt so it captures that attempt's client.
                // Clearing _client only when it still references that client keeps a late
                // disconnect from an old connection from wiping out a newer one. Clearing it also
                // ends the inner tick loop, which tests ReferenceEquals on every pass.
                var disconnectedHandler = new Action(delegate
                {
                    if (ReferenceEquals(_client, client)) _client = null;
                    if (!token.IsCancellationRequested) _log("CDP 连接断开，将重新连接并注入…", "info");
                });
                try
                {
                    // Yields null when about 120 polling rounds find no page that scores high
                    // enough. The loop then waits 1 s and polls again.
                    wsUrl = await WaitForPageWs(_port, token).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(wsUrl))
                    {
                        await Task.Delay(1000, token).ConfigureAwait(false);
                        continue;
                    }
                    SetStatus("正在注入");
                    _log("连接 CDP: " + wsUrl, "info");
                    // Handlers are attached before the connection opens, so no event that arrives
                    // with the first messages goes unhandled.
                    client = new CdpClient();
                    client.BindingCalled += OnBindingCalled;
                    client.NetworkEvent += OnNetworkEvent;
                    client.Disconnected += disconnectedHandler;
                    await client.ConnectAsync(wsUrl, token).ConfigureAwait(false);
                    // The client is published only after the connection succeeds, so the handlers
                    // never act on a half-open connection.
                    _client = client;

                    // Each command has a 15 s timeout. A failure of Runtime.enable or Page.enable
                    // throws to the general catch, which waits 2 s and retries with a fresh
                    // connection.
                    await client.SendAsync("Runtime.enable", new Dictionary<string, object>(), 15000).ConfigureAwait(false);
                    await client.SendAsync("Page.enable", new Dictionary<string, object>(), 15000).ConfigureAwait(false);
                    // The Network domain is optional. If enabling it fails, only the response-body
                    // forwarding in OnNetworkEvent is lost, so the failure is logged and setup
                    // continues.
                    try { await client.SendAsync("Network.enable", new Dictionary<string, object>(), 15000).ConfigureAwait(false); }
                    catch (Exception ex) { _log("Network.enable 跳过: " + ex.Message, "info"); }
                    // Exposes a page-global function. Each page call to it arrives as a
                    // BindingCalled event, and OnBindingCalled accepts only this exact name.
                    await client.SendAsync("Runtime.addBinding", new Dictionary<string, object>
                    {
                        { "name", "__codexLauncherBridge" }
                    }, 15000).ConfigureAwait(false);

                    if (!string.IsNullOrEmpty(_injectScript))
                    {
                        // Registering the script covers documents loaded later, such as after a
                        // reload. The evaluations that follow cover the document that is already
                        // loaded.
                        await client.SendAsync("Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object>
                        {
                            { "source", _injectScript }
                        }, 15000).ConfigureAwait(false);
                        // 立即在当前页也注入一次，Windows 10 WebView2 可能不响应 addScriptToEvaluateOnNewDocument
                        try
                        {
                            // The readyState result is discarded and any failure is ignored. This
                            // call only has to finish before the first direct evaluation.
                            await client.SendAsync("Runtime.evaluate", new Dictionary<string, object>
                            {
                                { "expression", "(function(){return document.readyState||'';})()" },
                                { "returnByValue", true }
                            }, 8000).ConfigureAwait(false);
                        }
                        catch { }
                        // This first direct evaluation is outside any try block, so a failure here
                        // aborts the attempt and leads to the 2 s retry.
                        await client.EvaluateAsync(_injectScript).ConfigureAwait(false);

                        try
                        {
                            // A second evaluation runs 1.2 s later for a page that is still
                            // building. Its failure is ignored. A cancellation during the delay is
                            // also caught here and is acted on at the loop's next token check.
                            await Task.Delay(1200, token).ConfigureAwait(false);
                            await client.EvaluateAsync(_injectScript).ConfigureAwait(false);
                        }
                        catch { }
                    }

                    // 推送余额（登录任一方式后立即同步；页面内兜底显示）
                    await PushBalanceAsync(client).ConfigureAwait(false);
                    // Re-runs the page's render function from the last pushed balance. The
                    // readiness object it returns is not used.
                    await ForceMountUiAsync(client).ConfigureAwait(false);

                    // 防止页面被重置后失去 UI / 余额数字
                    try
                    {
                        // Rebuilds the overlay from the cached balance text if the element is
                        // missing. The returned status string is discarded, so the re-inject below
                        // runs whatever it reports.
                        await client.EvaluateAsync("(function(){try{if(!document.getElementById('codex-launcher-balance-overlay') && typeof window.__codexLauncherRenderBalance==='function'){window.__codexLauncherRenderBalance({loggedIn:!!window.__codexLauncherLastBalance,balanceText:window.__codexLauncherLastBalance||'$--'});}if(typeof window.__codexLauncherThreadDeleteInstalled==='undefined' || !window.__codexLauncherThreadDeleteInstalled){return 'need-reinject';}return 'ok';}catch(e){return 'err';}})();").ConfigureAwait(false);
                    }
                    catch { }
                    // One more evaluation and mount pass runs after the check, whatever it
                    // returned. Failures here are ignored so that the attempt still reaches the
                    // running state.
                    if (!string.IsNullOrEmpty(_injectScript))
                    {
                        try { await client.EvaluateAsync(_injectScript).ConfigureAwait(false); } catch { }
                        try { await ForceMountUiAsync(client).ConfigureAwait(false); } catch { }
                    }

                    SetStatus("注入成功 / 运行中");
                    _log("注入完成：已挂接余额显示与对话删除。", "ok");

                    // Cadence counter. With 1.5 s per tick, the balance is pushed on every tick,
                    // the UI is mounted every 2nd tick (3 s) and the script is re-injected every
                    // 3rd tick (4.5 s). Tick 6 does all three.
                    int tick = 0;
                    // Also ends when the disconnect handler clears _client or when _client stops
                    // pointing at this attempt's client.
                    while (!token.IsCancellationRequested && ReferenceEquals(_client, client))
                    {
                        await Task.Delay(1500, token).ConfigureAwait(false);
                        tick++;
                        try { await PushBalanceAsync(client).ConfigureAwait(false); } catch { }
                        if (tick % 2 == 0)
                        {
                            try { await ForceMountUiAsync(client).ConfigureAwait(false); } catch { }
                        }
                        // 每 ~4.5s 强制重注入一次，确保 WebView2 热刷新/页面重建后 UI 不丢失
                        if (tick % 3 == 0 && !string.IsNullOrEmpty(_injectScript))
                        {
                            try { await client.EvaluateAsync(_injectScript).ConfigureAwait(false); } catch { }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled delay, or a connection cancelled through the token, lands here
                    // and ends the loop. The finally block still disposes the client.
                    break;
                }
                catch (Exception ex)
                {
                    SetStatus("注入等待/重试中");
                    _log("CDP 循环: " + ex.Message, "error");
                    // Blocks for 2 s before the next attempt. If the token is cancelled during the
                    // wait, the exception thrown by Wait is caught and the loop exits.
                    try { Task.Delay(2000, token).Wait(token); } catch { break; }
                }
                finally
                {
                    // Runs on success, failure and cancellation alike. The field is cleared only
                    // if it still points at this attempt's client, so a newer connection set by
                    // another path is left alone.
                    if (client != null)
                    {
                        if (ReferenceEquals(_client, client)) _client = null;
                        try { client.Dispose(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// The serialized state is passed to the script as the argument of an immediately invoked
        /// function, so the values arrive as JSON literals and are not spliced into the script's
        /// logic. If the page render function exists, it is used. Otherwise the script builds a
        /// fixed overlay element itself. Either way the balance text is cached in
        /// window.__codexLauncherLastBalance for the mount and re-check scripts.
        /// </summary>
        private async Task PushBalanceAsync(CdpClient client)
        {
            if (client == null) return;
            // A null username or balance becomes "" or "$--" so that the script always receives
            // strings. A logged-out state shows the not-logged-in label in the fallback overlay.
            var state = new Dictionary<string, object>
            {
                { "loggedIn", _account.State.LoggedIn },
                { "username", _account.State.Username ?? "" },
                { "balanceText", _account.State.BalanceText ?? "$--" }
            };
            string json = _json.Serialize(state);
            string expr = "(function(s){try{window.__codexLauncherLastBalance=s.balanceText||'$--';if(typeof window.__codexLauncherRenderBalance==='function'){window.__codexLauncherRenderBalance(s);return 'ok-fn';}var id='codex-launcher-balance-overlay';var n=document.getElementById(id);if(!n){n=document.createElement('div');n.id=id;(document.body||document.documentElement).appendChild(n);}n.style.cssText='position:fixed!important;top:8px!important;right:148px!important;left:auto!important;bottom:auto!important;transform:none!important;z-index:2147483646!important;height:22px!important;padding:0 10px!important;border-radius:999px;border:1px solid rgba(15,23,42,.12);background:rgba(255,255,255,.96);box-shadow:0 2px 10px rgba(0,0,0,.14);display:inline-flex!important;align-items:center!important;gap:6px;font:600 12px/22px ui-sans-serif,system-ui,Segoe UI,sans-serif!important;color:#0f172a;pointer-events:none;white-space:nowrap;visibility:visible!important;opacity:1!important;margin:0!important;box-sizing:border-box!important';n.innerHTML='<span style=\"color:#64748b;font-weight:700;font-size:11px\">余额</span><span style=\"font-weight:800\">'+(s.loggedIn?(s.balanceText||'$--'):'未登录')+'</span>';return 'ok-fallback';}catch(e){return 'err:'+String(e);}})(" + json + ");";
            // The result is discarded. Errors inside the page are caught by the script and
            // returned as an 'err:' string instead of being thrown.
            await client.EvaluateAsync(expr).ConfigureAwait(false);
        }

        /// <summary>重新触发前端余额渲染兜底，并检查余额与删除 UI 是否就绪。</summary>
        private async Task ForceMountUiAsync(CdpClient client)
        {
            // Passes the cached balance text to the page renderer and sets loggedIn from whether
            // that text is present. The delete-installed flag is set to true only when it is
            // already a boolean. Callers discard the readiness object the script returns.
            if (client == null) return;
            const string expr = "(function(){try{if(typeof window.__codexLauncherRenderBalance==='function'){window.__codexLauncherRenderBalance({loggedIn:!!window.__codexLauncherLastBalance,balanceText:window.__codexLauncherLastBalance||'$--'});}if(typeof window.__codexLauncherThreadDeleteInstalled==='boolean'){try{window.__codexLauncherThreadDeleteInstalled=true;}catch(e){}}return {balance:!!document.getElementById('codex-launcher-balance-overlay'), deleteReady:!!window.__codexLauncherThreadDeleteDelegated};}catch(e){return {err:String(e)};}})();";
            await client.EvaluateAsync(expr).ConfigureAwait(false);
        }

        /// <summary>
        /// Accepts boxed ints, longs, decimals or numeric strings. Any conversion failure, such as
        /// "abc" or a value beyond the range of long, yields 0 instead of throwing.
        /// </summary>
        private static long ContextNumber(object value)
        {
            try { return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>
        /// Turns one JSONL record into a usage snapshot only when payload.type equals "token_count"
        /// (case-insensitive). usedTokens comes from info.last_token_usage.total_tokens, or 0 if
        /// that is absent. contextWindow comes from info.model_context_window. For example, total
        /// 5200 with window 200000 gives {available:true, usedTokens:5200, contextWindow:200000}. A
        /// window of 0 or a missing window gives null. A payload without a "type" key throws, which
        /// the catch turns into null, so one bad line does not stop the scan.
        /// </summary>
        private static Dictionary<string, object> ContextUsageFromLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            try
            {
                // The method is static and cannot use the instance serializer, so it builds its
                // own with the same length limit.
                var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var root = serializer.DeserializeObject(line) as Dictionary<string, object>;
                if (root == null) return null;
                var payload = root.ContainsKey("payload") ? root["payload"] as Dictionary<string, object> : null;
                if (payload == null || !String.Equals(Convert.ToString(payload["type"]), "token_count", StringComparison.OrdinalIgnoreCase)) return null;
                var info = payload.ContainsKey("info") ? payload["info"] as Dictionary<string, object> : null;
                if (info == null) return null;
                var last = info.ContainsKey("last_token_usage") ? info["last_token_usage"] as Dictionary<string, object> : null;
                long used = last == null ? 0 : ContextNumber(last.ContainsKey("total_tokens") ? last["total_tokens"] : 0);
                long window = ContextNumber(info.ContainsKey("model_context_window") ? info["model_context_window"] : 0);
                if (used < 0 || window <= 0) return null;
                return new Dictionary<string, object> { { "available", true }, { "usedTokens", used }, { "contextWindow", window } };
            }
            catch { return null; }
        }

        /// <summary>
        /// A thread id made of 16 or more hex digits and dashes is first used to find the newest
        /// file (by UTC last-write time) whose name contains it. That pattern check also keeps
        /// wildcard characters out of the search pattern. If the id does not qualify or matches
        /// nothing, the newest .jsonl in any subfolder is returned. The result is null when the
        /// directory is missing, empty or cannot be listed.
        /// </summary>
        private static string FindContextSession(string codexHome, string threadId)
        {
            string sessionsDir = Path.Combine(codexHome, "sessions");
            if (!Directory.Exists(sessionsDir)) return null;
            try
            {
                if (!String.IsNullOrWhiteSpace(threadId) && Regex.IsMatch(threadId, "^[0-9a-fA-F-]{16,}$"))
                {
                    var matches = Directory.GetFiles(sessionsDir, "*" + threadId + "*.jsonl", SearchOption.AllDirectories);
                    if (matches.Length > 0) return matches.OrderByDescending(File.GetLastWriteTimeUtc).First();
                }
                var files = Directory.GetFiles(sessionsDir, "*.jsonl", SearchOption.AllDirectories);
                return files.Length == 0 ? null : files.OrderByDescending(File.GetLastWriteTimeUtc).First();
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads only the tail of the chosen session file and keeps the last usage record found
        /// there. The sharing flags let the file be written or deleted while it is being read. Any
        /// failure, a missing file or a tail with no token_count line returns {available:false}.
        /// </summary>
        internal static Dictionary<string, object> ReadContextSnapshot(string codexHome, string threadId)
        {
            string file = FindContextSession(Path.GetFullPath(codexHome), threadId ?? "");
            if (String.IsNullOrWhiteSpace(file)) return new Dictionary<string, object> { { "available", false } };
            try
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Takes at most the last 1 MiB. A 3,500,000-byte file starts at 2,451,424, and
                    // a 600,000-byte file starts at 0.
                    long start = Math.Max(0, stream.Length - 1024 * 1024);
                    stream.Seek(start, SeekOrigin.Begin);
                    // leaveOpen is true, so the FileStream's own using block closes the stream.
                    // BOM detection is enabled, with UTF-8 as the default.
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                    {
                        // When the read starts mid-file, the first line is probably partial, so it
                        // is skipped.
                        if (start > 0) reader.ReadLine();
                        Dictionary<string, object> latest = null;
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            var usage = ContextUsageFromLine(line);
                            if (usage != null) latest = usage;
                        }
                        return latest ?? new Dictionary<string, object> { { "available", false } };
                    }
                }
            }
            catch { return new Dictionary<string, object> { { "available", false } }; }
        }

        /// <summary>
        /// Adapts a bridge request body to the static reader. A missing threadId becomes "", which
        /// falls back to the newest session file.
        /// </summary>
        private Dictionary<string, object> ReadContextSnapshot(Dictionary<string, object> body)
        {
            string threadId = "";
            if (body != null && body.ContainsKey("threadId")) threadId = Convert.ToString(body["threadId"]) ?? "";
            string codexHome = Paths.ConfigHome("codex");
            return ReadContextSnapshot(codexHome, threadId);
        }

        /// <summary>
        /// 拉取最近已完成的用量记录（非「结算中」），
        /// 通过页面内 __codexLauncherShowUsage 直接上屏（备用路径，不依赖绑定）。
        /// </summary>
        private async Task PushRecentUsageFromLogsAsync(CdpClient client)
        {
            // Posts each usage record to the page's __codexLauncherShowUsage at most once after
            // its cost has settled. Records are keyed by id, or by a created_at|totalTokens|quota
            // fingerprint when there is no id. Records older than 300 s are recorded as handled
            // without being shown. Records with a pending cost are shown but not recorded, so they
            // come up again once settled.
            if (client == null) return;
            if (!_account.State.LoggedIn) return;
            var entries = await _account.PollRecentUsageLogsAsync(240).ConfigureAwait(false);
            if (entries == null || entries.Count == 0) return;

            // Walks the returned list in reverse index order. Each shown record is a separate page
            // evaluation.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                var e = entries[i];
                string logId = Convert.ToString(e.ContainsKey("id") ? e["id"] : "");
                if (string.IsNullOrEmpty(logId))
                {
                    // 没有 id 时用内容指纹作伪唯一键去重
                    logId = Convert.ToString(e.ContainsKey("created_at") ? e["created_at"] : "") + "|" + Convert.ToString(e.ContainsKey("totalTokens") ? e["totalTokens"] : "") + "|" + Convert.ToString(e.ContainsKey("quota") ? e["quota"] : "");
                }
                // A key enters the set when its record is older than the age limit or when its
                // cost has settled. Either way the record is skipped on later polls.
                if (_pushedLogIds.Contains(logId)) continue;

                long createdAt = 0;
                try
                {
                    createdAt = Convert.ToInt64(e.ContainsKey("created_at") ? e["created_at"] : 0);
                }
                catch { }
                // Current Unix time in seconds. A record created 1000 s ago gives 1000 > 300 and
                // is skipped. A created_at that is missing or cannot be parsed stays 0, and the
                // age check is skipped.
                long nowSec = (long)((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
                // created_at is in seconds; entries older than 300 s are marked as done and never
                // shown.
                if (createdAt > 0 && (nowSec - createdAt) > 300)
                {
                    _pushedLogIds.Add(logId);
                    continue;
                }

                long inputTok = 0, outputTok = 0, totalTok = 0;
                try { inputTok = Convert.ToInt64(e.ContainsKey("inputTokens") ? e["inputTokens"] : 0); } catch { }
                try { outputTok = Convert.ToInt64(e.ContainsKey("outputTokens") ? e["outputTokens"] : 0); } catch { }
                try { totalTok = Convert.ToInt64(e.ContainsKey("totalTokens") ? e["totalTokens"] : 0); } catch { }
                // If the total is missing, it falls back to input plus output. For example, 1200
                // in and 300 out give 1500.
                if (totalTok <= 0) totalTok = inputTok + outputTok;
                string modelName = Convert.ToString(e.ContainsKey("model") ? e["model"] : "");
                // A missing costText is treated as the pending marker, so the record counts as
                // unsettled.
                string costText = Convert.ToString(e.ContainsKey("costText") ? e["costText"] : "结算中…");
                string balanceText = Convert.ToString(e.ContainsKey("balanceText") ? e["balanceText"] : (_account.State.BalanceText ?? "$--"));
                bool hasRealTokens = totalTok > 0 || inputTok > 0 || outputTok > 0;
                // A record with no token counts and no settled cost has nothing to show. It is not
                // recorded, so the next poll examines it again.
                if (!hasRealTokens && (costText == "结算中…" || string.IsNullOrEmpty(costText))) continue;

                // A still pending cost is shown but not recorded, so the settled cost follows on a later poll.
                bool costReady = costText != "结算中…" && !string.IsNullOrEmpty(costText);
                if (costReady) _pushedLogIds.Add(logId);
                // 限制集合大小，防止长期增长
                if (_pushedLogIds.Count > 200)
                {
                    // The keys are copied to a list first because the set cannot be modified while
                    // it is being enumerated.
                    var ordered = new List<string>(_pushedLogIds);
                    for (int k = 0; k < 50 && k < ordered.Count; k++) _pushedLogIds.Remove(ordered[k]);
                }

                var u = new Dictionary<string, object>
                {
                    { "input_tokens", inputTok },
                    { "output_tokens", outputTok },
                    { "total_tokens", totalTok > 0 ? totalTok : (inputTok + outputTok) }
                };
                var cost = new Dictionary<string, object>
                {
                    { "costText", costText },
                    { "balanceText", balanceText },
                    { "costReady", costReady },
                    // 带上 log id，前端可区分是哪一次请求
                    { "logId", logId }
                };
                // Each argument is serialized as a JSON literal. The script returns 'no-fn' when
                // the page function is missing, and the caller discards the result.
                string expr = "(function(){try{if(typeof window.__codexLauncherShowUsage==='function'){window.__codexLauncherShowUsage("
                    + _json.Serialize(u) + "," + _json.Serialize(modelName) + "," + _json.Serialize(cost) + ");"
                    + "return 'shown';}return 'no-fn';}catch(e){return 'err:'+String(e);}})();";
                await client.EvaluateAsync(expr).ConfigureAwait(false);
            }

            // The balance refresh is throttled to once per 15 s across calls. The field starts at
            // 0, so the first call always refreshes.
            long nowMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            if (nowMs - _lastLogPollBalanceRefreshMs > 15000)
            {
                _lastLogPollBalanceRefreshMs = nowMs;
                try { await _account.RefreshBalanceAsync().ConfigureAwait(false); } catch { }
            }
        }

        /// <summary>
        /// Keys of usage records already handled. They persist across calls and across
        /// reconnections.
        /// </summary>
        private readonly HashSet<string> _pushedLogIds = new HashSet<string>();
        private long _lastLogPollBalanceRefreshMs;

        /// <summary>
        /// Trims the id and then strips only the first prefix that matches, ignoring case. For
        /// example, " local:/thread:0199ab " becomes "0199ab".
        /// </summary>
        private static string NormalizeThreadId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string id = raw.Trim();
            // Longer prefixes come before their shorter forms, so "local:thread:x" loses the whole
            // "local:thread:" and not just "local:".
            string[] prefixes = { "local:/thread:", "local:thread:", "local:", "thread:", "conversation:", "session:" };
            foreach (var p in prefixes)
            {
                if (id.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    id = id.Substring(p.Length);
                    break;
                }
            }
            return id.Trim();
        }

        /// <summary>把已删除的会话从 Codex 全局状态 JSON 里摘除（删键 + 去掉数组里的 id）。</summary>
        private static string ScrubThreadIdInGlobalJson(string raw, string threadId)
        {
            // Edits the JSON as text without parsing it, in three stages. First it removes the
            // quoted id as an array item, both bare and with the "local:" prefix. Next it deletes,
            // pass by pass, whole members whose key contains the id. Last it collapses separators
            // left behind. If either input is empty, the text is returned unchanged.
            if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(threadId)) return raw;
            string s = raw;
            var variants = new List<string> { "local:" + threadId, threadId };
            foreach (string v in variants)
            {
                string q = "\"" + v + "\"";
                // Removing a quoted id together with its neighbouring comma keeps arrays valid:
                // ["a","id"] becomes ["a"], and ["id"] becomes []. Only array items go here; an id
                // used as a key or a string value is left to the loop below.
                s = Regex.Replace(s, "," + Regex.Escape(q) + "(?=\\s*[,\\]])", "");
                // The lookbehind handles a first item that has a comma after it: ["<id>","b"]
                // becomes ["b"]. The previous line handles an item with a comma before it.
                s = Regex.Replace(s, "(?<=[\\[,]\\s*)" + Regex.Escape(q) + ",", "");
                // A single-item array has no comma for either pattern to take, so it is replaced
                // directly with [].
                s = s.Replace("[" + q + "]", "[]");
            }
            // 处理以 threadId 为键名的各类值（粗略但足够：把包含 threadId 的整段键值删掉）
            int safety = 0;
            // At most 80 passes. Each pass removes either a whole member or at least the id text
            // itself, so the search makes progress.
            while (safety++ < 80)
            {
                // Case-insensitive, so it also finds the id inside longer strings, such as a key
                // with a prefix or a path.
                int idx = s.IndexOf(threadId, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) break;

                // These are the nearest quotes on each side of the match. If they are not found,
                // only the id text is cut out.
                int quoteL = s.LastIndexOf('"', idx);
                int quoteR = s.IndexOf('"', idx);
                if (quoteL < 0 || quoteR < 0 || quoteR <= quoteL) { s = s.Remove(idx, threadId.Length); continue; }

                int colon = s.IndexOf(':', quoteR);
                // A colon within 3 characters of the closing quote marks the match as a key. Both
                // "k": and "k"  : pass. Anything else gets only the id text removed.
                if (colon < 0 || colon - quoteR > 3) { s = s.Remove(idx, threadId.Length); continue; }

                int valueStart = colon + 1;
                while (valueStart < s.Length && char.IsWhiteSpace(s[valueStart])) valueStart++;
                // A colon at the very end leaves no value to measure, so scrubbing stops.
                if (valueStart >= s.Length) break;

                int valueEnd = valueStart;
                char first = s[valueStart];
                // For a string value, the scan skips escape pairs and stops just past the closing
                // quote.
                if (first == '"')
                {
                    valueEnd = valueStart + 1;
                    while (valueEnd < s.Length)
                    {
                        if (s[valueEnd] == '\\') { valueEnd += 2; continue; }
                        if (s[valueEnd] == '"') { valueEnd++; break; }
                        valueEnd++;
                    }
                }
                else if (first == '{' || first == '[')
                {
                    // For an object or array, the depth of the value's own bracket kind is
                    // counted. {"a":1,"b":{}} ends just past its final brace, with depth going 1,
                    // 2, 1, 0.
                    char open = first, close = first == '{' ? '}' : ']';
                    int depth = 0; valueEnd = valueStart;
                    while (valueEnd < s.Length)
                    {
                        char c = s[valueEnd];
                        if (c == '\\') { valueEnd += 2; continue; }
                        if (c == open) depth++;
                        else if (c == close) { depth--; valueEnd++; if (depth <= 0) break; continue; }
                        valueEnd++;
                    }
                }
                else
                {
                    while (valueEnd < s.Length && s[valueEnd] != ',' && s[valueEnd] != '}' && s[valueEnd] != ']') valueEnd++;
                }

                // Takes a leading comma if there is one, and otherwise a trailing comma, so
                // exactly one separator goes with the member. {"a":1,"<id>":2} loses ,"<id>":2,
                // and {"<id>":2,"a":1} loses "<id>":2, to leave {"a":1}.
                int remLeft = quoteL;
                int beforeKey = quoteL - 1;
                while (beforeKey >= 0 && char.IsWhiteSpace(s[beforeKey])) beforeKey--;
                if (beforeKey >= 0 && s[beforeKey] == ',') remLeft = beforeKey;

                int remRight = valueEnd;
                if (remLeft == quoteL)
                {
                    int afterValue = valueEnd; while (afterValue < s.Length && char.IsWhiteSpace(s[afterValue])) afterValue++;
                    if (afterValue < s.Length && s[afterValue] == ',') remRight = afterValue + 1;
                }

                // Stops if the computed range is empty or falls outside the text.
                if (remLeft < 0 || remRight <= remLeft || remRight > s.Length) break;
                s = s.Substring(0, remLeft) + s.Substring(remRight);
            }
            while (s.Contains(",,")) s = s.Replace(",,", ",");
            s = s.Replace("[,", "[").Replace(",]", "]").Replace("{,", "{").Replace(",}", "}");
            return s;
        }

        /// <summary>彻底删除：会话 JSONL、archived、browser/sessions 以及全局状态里残留的 id。</summary>
        private Dictionary<string, object> DeleteCodexThreadLocal(string threadIdRaw, string title)
        {
            // Deletes every file whose name contains the normalized id under sessions (recursive),
            // archived_sessions (files, then directories, both recursive) and browser/sessions
            // (top level only). It then scrubs the id from the global state file. Each item's
            // failure is recorded and does not stop the rest.
            string id = NormalizeThreadId(threadIdRaw);
            var removed = new List<string>();
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(id))
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", "empty_thread_id" }, { "message", "对话 ID 为空" } };
            }
            // Requires 16 or more hex digits or dashes, which also keeps wildcard characters out
            // of the search patterns. "0199a3b2-7c1d-4e5f" passes and "abc" fails.
            if (!Regex.IsMatch(id, "^[0-9a-fA-F-]{16,}$"))
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", "invalid_thread_id" }, { "message", "对话 ID 无效" } };
            }

            try
            {
                string codexHome = Paths.ConfigHome("codex");

                string sessionsDir = Path.Combine(codexHome, "sessions");
                if (Directory.Exists(sessionsDir))
                {
                    foreach (var f in Directory.GetFiles(sessionsDir, "*" + id + "*", SearchOption.AllDirectories))
                    {
                        try { File.Delete(f); removed.Add(f); }
                        catch (Exception ex) { errors.Add(f + ": " + ex.Message); }
                    }
                }

                string archived = Path.Combine(codexHome, "archived_sessions");
                if (Directory.Exists(archived))
                {
                    foreach (var f in Directory.GetFiles(archived, "*" + id + "*", SearchOption.AllDirectories))
                    {
                        try { File.Delete(f); removed.Add(f); }
                        catch (Exception ex) { errors.Add(f + ": " + ex.Message); }
                    }
                    // Failures while listing directories are ignored. Failures deleting a single
                    // directory are recorded in errors.
                    try
                    {
                        foreach (var d in Directory.GetDirectories(archived, "*" + id + "*", SearchOption.AllDirectories))
                        {
                            try { Directory.Delete(d, true); removed.Add(d); }
                            catch (Exception ex) { errors.Add(d + ": " + ex.Message); }
                        }
                    }
                    catch { }
                }

                string browserSessions = Path.Combine(codexHome, "browser", "sessions");
                if (Directory.Exists(browserSessions))
                {
                    foreach (var f in Directory.GetFiles(browserSessions, "*" + id + "*", SearchOption.TopDirectoryOnly))
                    {
                        try { File.Delete(f); removed.Add(f); }
                        catch (Exception ex) { errors.Add(f + ": " + ex.Message); }
                    }
                }

                string statePath = Path.Combine(codexHome, ".codex-global-state.json");
                if (File.Exists(statePath))
                {
                    try
                    {
                        string raw = File.ReadAllText(statePath, System.Text.Encoding.UTF8);
                        string scrubbed = ScrubThreadIdInGlobalJson(raw, id);
                        // The file is written only when scrubbing changed the text. The backup
                        // overwrites any earlier one, and a failed copy does not block the write.
                        if (!string.Equals(raw, scrubbed, StringComparison.Ordinal))
                        {
                            string bak = statePath + ".bak.codexlink-delete";
                            try { File.Copy(statePath, bak, true); } catch { }
                            File.WriteAllText(statePath, scrubbed, System.Text.Encoding.UTF8);
                            removed.Add(statePath + " (scrubbed)");
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add("global-state: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            // ok holds when anything was removed or nothing failed. Finding no files and no errors
            // gives ok with a count of 0. Two removals with one error also give ok, and the
            // message reports 2 items.
            bool ok = (removed.Count > 0) || (errors.Count == 0);
            string msg = ok ? ("已删除本地记录 " + removed.Count + " 项") : ("删除可能未完成: " + string.Join("; ", errors.ToArray()));
            return new Dictionary<string, object>
            {
                { "ok", ok },
                { "threadId", id },
                { "title", title ?? "" },
                { "deletedCount", removed.Count },
                { "deleted", removed },
                { "errors", errors },
                { "message", msg }
            };
        }

        /// <summary>
        /// Expects a payload of the form {id, path, payload}, dispatches on path and answers
        /// through window.__codexLauncherResolve with the same id so the page can match the reply.
        /// The method is async void, so the outer catch is the only place its exceptions are
        /// handled; they are logged. An unknown path gets an unknown_path error result.
        /// </summary>
        private async void OnBindingCalled(string name, string payload)
        {
            if (!String.Equals(name, "__codexLauncherBridge", StringComparison.Ordinal)) return;
            try
            {
                var dict = _json.DeserializeObject(payload) as Dictionary<string, object>;
                if (dict == null) return;
                string id = Convert.ToString(dict.ContainsKey("id") ? dict["id"] : "");
                string path = Convert.ToString(dict.ContainsKey("path") ? dict["path"] : "");
                var body = dict.ContainsKey("payload") ? dict["payload"] as Dictionary<string, object> : null;

                Dictionary<string, object> result;
                if (path == "/balance/get")
                {
                    // The balance fields appear both at the top level and under data, so the page
                    // can read either shape.
                    result = new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "loggedIn", _account.State.LoggedIn },
                        { "username", _account.State.Username ?? "" },
                        { "balanceText", _account.State.BalanceText ?? "$--" },
                        { "data", new Dictionary<string, object>
                            {
                                { "loggedIn", _account.State.LoggedIn },
                                { "username", _account.State.Username ?? "" },
                                { "balanceText", _account.State.BalanceText ?? "$--" }
                            }
                        }
                    };
                }
                else if (path == "/context/get")
                {
                    var context = ReadContextSnapshot(body ?? new Dictionary<string, object>());
                    result = new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "data", context }
                    };
                }
                else if (path == "/usage/resolve")
                {
                    // costReady is true only when the resolver says so. A missing costText becomes
                    // the pending marker, and a missing balanceText becomes "$--".
                    var data = await _account.ResolveUsageAsync(body ?? new Dictionary<string, object>()).ConfigureAwait(false);
                    Dictionary<string, object> costObj = new Dictionary<string, object> {
                        { "ok", true },
                        { "data", data },
                        { "costText", data.ContainsKey("costText") ? data["costText"] : "结算中…" },
                        { "balanceText", data.ContainsKey("balanceText") ? data["balanceText"] : "$--" },
                        { "costReady", data.ContainsKey("costReady") && Convert.ToBoolean(data["costReady"]) }
                    };
                    result = costObj;
                }
                else if (path == "/thread/delete")
                {
                    string threadId = "", title = "";
                    if (body != null)
                    {
                        if (body.ContainsKey("threadId")) threadId = Convert.ToString(body["threadId"]) ?? "";
                        if (body.ContainsKey("title")) title = Convert.ToString(body["title"]) ?? "";
                    }
                    var deletion = DeleteCodexThreadLocal(threadId, title);
                    result = deletion;
                    // Logs the result's message, or its ok flag when there is no message. A
                    // logging failure cannot change the reply.
                    try { _log("删除对话: " + threadId + " => " + Convert.ToString(deletion.ContainsKey("message") ? deletion["message"] : deletion["ok"]), "ok"); } catch { }
                }
                else
                {
                    result = new Dictionary<string, object> { { "ok", false }, { "error", "unknown_path" } };
                }

                // The guarded call does nothing if the page has no resolver function.
                var resolveExpr = "window.__codexLauncherResolve && window.__codexLauncherResolve(" +
                    _json.Serialize(new Dictionary<string, object> { { "id", id }, { "result", result } }) + ");";
                // The reply goes through whichever connection is current now, which may be newer
                // than the one that raised the event. If there is none, the reply is dropped.
                if (_client != null)
                {
                    await _client.EvaluateAsync(resolveExpr).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log("桥接处理失败: " + ex.Message, "error");
            }
        }

        /// <summary>
        /// Time of the last forwarded response body. It limits forwarding to one body per 400 ms.
        /// </summary>
        private long _lastUsagePushMs;
        /// <summary>
        /// Maps request id to URL for responses that passed the filter. Entries are removed when
        /// loading finishes, under _netGate, because events can arrive concurrently.
        /// </summary>
        private readonly Dictionary<string, string> _netUrlByRequestId = new Dictionary<string, string>();
        private readonly object _netGate = new object();

        /// <summary>
        /// 监听 Codex 自身发出的对话 API 响应（Network.loadingFinished），
        /// 仅在请求 URL 匹配 LLM 端点时向页面推送 usage 事件。
        /// </summary>
        private async void OnNetworkEvent(string method, Dictionary<string, object> parameters)
        {
            // Works in two steps. responseReceived records candidate requests. loadingFinished
            // fetches the complete body and hands it to the page handlers. The method is async
            // void, so the catch-all swallows every failure.
            try
            {
                if (parameters == null || _client == null) return;

                if (method == "Network.responseReceived")
                {
                    string reqId = Convert.ToString(parameters.ContainsKey("requestId") ? parameters["requestId"] : "");
                    var respObj = parameters.ContainsKey("response") ? parameters["response"] as Dictionary<string, object> : null;
                    string url = respObj != null && respObj.ContainsKey("url") ? Convert.ToString(respObj["url"]) : "";
                    string mime = respObj != null && respObj.ContainsKey("mimeType") ? Convert.ToString(respObj["mimeType"]) : "";
                    if (string.IsNullOrEmpty(reqId) || string.IsNullOrEmpty(url)) return;

                    // A URL substring match or a JSON or event-stream MIME type is enough, so most
                    // JSON responses qualify.
                    bool isLlm = url.IndexOf("responses", StringComparison.OrdinalIgnoreCase) >= 0
                              || url.IndexOf("chat/completions", StringComparison.OrdinalIgnoreCase) >= 0
                              || url.IndexOf("openai", StringComparison.OrdinalIgnoreCase) >= 0
                              || url.IndexOf("garneno", StringComparison.OrdinalIgnoreCase) >= 0
                              || url.IndexOf("codex", StringComparison.OrdinalIgnoreCase) >= 0
                              || url.IndexOf("backend-api", StringComparison.OrdinalIgnoreCase) >= 0
                              || (mime != null && (mime.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 || mime.IndexOf("event-stream", StringComparison.OrdinalIgnoreCase) >= 0));
                    if (!isLlm) return;

                    lock (_netGate) { _netUrlByRequestId[reqId] = url; }
                    return;
                }

                if (method == "Network.loadingFinished")
                {
                    string reqId = Convert.ToString(parameters.ContainsKey("requestId") ? parameters["requestId"] : "");
                    if (string.IsNullOrEmpty(reqId)) return;
                    string url;
                    lock (_netGate)
                    {
                        // Only requests recorded earlier are processed. Each entry is consumed
                        // exactly once.
                        if (!_netUrlByRequestId.TryGetValue(reqId, out url)) return;
                        _netUrlByRequestId.Remove(reqId);
                    }

                    long nowMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                    // A body finishing within 400 ms of the last push is dropped, and its map
                    // entry is already gone.
                    if (nowMs - _lastUsagePushMs < 400) return;

                    // The body is requested only after loading has finished, with an 8 s timeout.
                    var bodyObj = await _client.SendAsync("Network.getResponseBody", new Dictionary<string, object> { { "requestId", reqId } }, 8000).ConfigureAwait(false);
                    var comp = bodyObj as Dictionary<string, object>;
                    if (comp == null) return;
                    // body 可能包在 result 里；否则直接从整个对象取
                    var bodyResult = comp.ContainsKey("result") ? comp["result"] as Dictionary<string, object> : comp;
                    if (bodyResult == null) return;
                    string body = Convert.ToString(bodyResult.ContainsKey("body") ? bodyResult["body"] : "");
                    // Skips empty bodies, bodies over 2,000,000 characters and bodies that mention
                    // none of the usage keywords.
                    if (string.IsNullOrEmpty(body) || body.Length > 2000000) return;
                    if (body.IndexOf("usage", StringComparison.OrdinalIgnoreCase) < 0
                        && body.IndexOf("input_tokens", StringComparison.OrdinalIgnoreCase) < 0
                        && body.IndexOf("prompt_tokens", StringComparison.OrdinalIgnoreCase) < 0
                        && body.IndexOf("total_tokens", StringComparison.OrdinalIgnoreCase) < 0) return;
                    // Updated only when a body is actually forwarded, so skipped bodies do not
                    // start the 400 ms window.
                    _lastUsagePushMs = nowMs;

                    // Makes the URL fit a single-quoted JS literal. Backslashes are doubled first
                    // so that the backslashes added before quotes are not doubled again.
                    string safeUrl = (url ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                    // The body is passed as a JSON string literal. Each function in
                    // window.__codexLauncherNetHandlers is called with (body, url), and its errors
                    // are swallowed. The script returns the handler count, or -1.
                    string expr = "(function(){try{var t=" + _json.Serialize(body) + ";var u='" + safeUrl + "';var hs=window.__codexLauncherNetHandlers||[];for(var i=0;i<hs.length;i++){try{hs[i](t,u);}catch(e){}}return hs.length;}catch(e){return -1;}})();";
                    await _client.EvaluateAsync(expr).ConfigureAwait(false);
                }
            }
            catch { }
        }

        internal static string SelectCodexPageWebSocket(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            object root;
            try { root = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.DeserializeObject(json); }
            catch { return null; }

            // The deserializer normally returns object[] for a JSON array. ArrayList is accepted
            // as well.
            System.Collections.IEnumerable items = root as object[];
            if (items == null)
            {
                var ar = root as System.Collections.ArrayList;
                if (ar != null) items = ar.Cast<object>();
            }
            if (items == null) return null;

            string bestUrl = null;
            int bestScore = Int32.MinValue;
            foreach (var item in items)
            {
                var t = item as Dictionary<string, object>; if (t == null) continue;
                string type = Convert.ToString(t.ContainsKey("type") ? t["type"] : "");
                string ws = Convert.ToString(t.ContainsKey("webSocketDebuggerUrl") ? t["webSocketDebuggerUrl"] : "");
                string url = Convert.ToString(t.ContainsKey("url") ? t["url"] : "");
                string title = Convert.ToString(t.ContainsKey("title") ? t["title"] : "");
                // Only page targets with a ws debugger URL count, and DevTools' own pages are
                // excluded.
                if (!String.Equals(type, "page", StringComparison.OrdinalIgnoreCase)) continue;
                if (String.IsNullOrWhiteSpace(ws) || !ws.StartsWith("ws", StringComparison.OrdinalIgnoreCase)) continue;
                if (url.StartsWith("devtools:", StringComparison.OrdinalIgnoreCase)) continue;

                int score = 0;
                bool isUiPage = url.IndexOf("avatar-overlay", StringComparison.OrdinalIgnoreCase) >= 0 || title.IndexOf("avatar-overlay", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isBlankOrNavigation = String.IsNullOrWhiteSpace(url) || String.Equals(url, "about:blank", StringComparison.OrdinalIgnoreCase) || url.EndsWith(":///", StringComparison.OrdinalIgnoreCase);
                bool isCodexIndex = url.IndexOf("index.html", StringComparison.OrdinalIgnoreCase) >= 0 && !isUiPage;
                bool isAppUrl = url.StartsWith("app:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("file:", StringComparison.OrdinalIgnoreCase);

                if (isUiPage) score -= 500;
                if (isBlankOrNavigation) score -= 200;
                if (title.IndexOf("codex", StringComparison.OrdinalIgnoreCase) >= 0) score += 120;
                if (url.IndexOf("codex", StringComparison.OrdinalIgnoreCase) >= 0) score += 80;
                if (url.IndexOf("chatgpt", StringComparison.OrdinalIgnoreCase) >= 0) score += 40;
                if (isCodexIndex) score += 180;
                if (isAppUrl) score += 60;
                else if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) score += 10;
                score += 50;
                // A strict comparison, so the earlier target wins a tie.
                if (score > bestScore) { bestScore = score; bestUrl = ws; }
            }
            if (bestScore < 80) return null;
            return bestUrl;
        }

        /// <summary>
        /// Runs up to 120 rounds. Each round tries /json/list and then /json with a 2 s timeout,
        /// then pauses 500 ms. That is at least 60 s before returning null. Cancellation during a
        /// pause throws to the caller.
        /// </summary>
        private static async Task<string> WaitForPageWs(int port, CancellationToken token)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
            {
                for (int i = 0; i < 120 && !token.IsCancellationRequested; i++)
                {
                    string[] paths = { "/json/list", "/json" };
                    foreach (var p in paths)
                    {
                        try
                        {
                            // Queries only the loopback address on the given port. Request and
                            // parse failures are skipped so the next path is tried.
                            string json = await http.GetStringAsync("http://127.0.0.1:" + port + p).ConfigureAwait(false);
                            string ws = SelectCodexPageWebSocket(json);
                            if (!string.IsNullOrWhiteSpace(ws)) return ws;
                        }
                        catch { }
                    }
                    await Task.Delay(500, token).ConfigureAwait(false);
                }
                return null;
            }
        }
    }
}
