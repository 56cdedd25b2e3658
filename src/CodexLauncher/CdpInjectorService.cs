using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexLauncher
{
    internal sealed partial class CdpInjectorService
    {
        private readonly AccountService _account;
        private readonly Action<string, string> _log;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
        private volatile CdpClient _client;
        private volatile string _primaryPageWs;
        private readonly object _additionalPageGate = new object();
        private readonly Dictionary<string, CdpClient> _additionalPages = new Dictionary<string, CdpClient>();
        private Task _additionalPageTask;
        private CancellationTokenSource _loopCts;
        private Task _loopTask;
        private readonly SemaphoreSlim _lifecycleGate = new SemaphoreSlim(1, 1);
        private TaskCompletionSource<bool> _readySignal;
        private readonly object _deleteJobGate = new object();
        private readonly Dictionary<string, Task<Dictionary<string, object>>> _deleteJobs = new Dictionary<string, Task<Dictionary<string, object>>>();
        private string _injectScript;
        private int _port;
        private long _lastBalanceRefreshFailureLogMs;
        private int _balanceRefreshActive;
        private int _balancePushActive;
        private long _balanceChanges;
        private long _lastLogPollBalanceRefreshMs;
        private long _lastUsagePushMs;
        private string _lastConnectionError = "";
        public string Status = "未连接";
        private readonly HashSet<string> _pushedLogIds = new HashSet<string>();
        private readonly Dictionary<string, string> _netUrlByRequestId = new Dictionary<string, string>();
        private readonly object _netGate = new object();
        public string LastConnectionError { get { return _lastConnectionError; } }

        public event Action<string> StatusChanged;

        public CdpInjectorService(AccountService account, Action<string, string> log)
        {
            _account = account;
            _log = log;
        }

        public void SetInjectScript(string script)
        {
            _injectScript = script;
        }

        private void SetStatus(string value)
        {
            Status = value;
            var handler = StatusChanged;
            if (handler != null) { try { handler(value); } catch { } }
        }

        public async Task StartAsync(int port)
        {
            await _lifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A second Start must supersede the previous maintenance loop.
                await StopLoopAsync().ConfigureAwait(false);
                _port = port;
                _loopCts = new CancellationTokenSource();
                _account.Changed += OnAccountBalanceChanged;
                // RunContinuationsAsynchronously keeps awaiters of the ready signal from running
                // inline on the maintenance loop thread that sets it.
                _readySignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _lastConnectionError = "";
                var token = _loopCts.Token;
                SetStatus("等待 DevTools");
                _loopTask = Task.Run(() => MaintainLoop(token));
                _additionalPageTask = Task.Run(() => MaintainAdditionalPagesAsync(token));
            }
            finally { _lifecycleGate.Release(); }
        }

        public async Task<bool> WaitUntilReadyAsync(int timeoutMilliseconds)
        {
            var source = _readySignal;
            if (source == null) return false;
            // A zero or negative timeout is raised to 1 ms so Task.Delay receives a valid positive
            // value.
            if (timeoutMilliseconds < 1) timeoutMilliseconds = 1;
            var completed = await Task.WhenAny(source.Task, Task.Delay(timeoutMilliseconds)).ConfigureAwait(false);
            // Readiness is true only when the signal completed first and was set to true;
            // StopLoopAsync completes it with false.
            return completed == source.Task && source.Task.Result;
        }

        public async Task StopAsync()
        {
            await _lifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await StopLoopAsync().ConfigureAwait(false);
            }
            finally { _lifecycleGate.Release(); }
        }

        private async Task StopLoopAsync()
        {
            // Unsubscribing first stops balance events from queuing pushes against clients that
            // are about to be disposed.
            _account.Changed -= OnAccountBalanceChanged;
            var source = _readySignal;
            // Any waiter in WaitUntilReadyAsync is released with false instead of hanging until
            // its timeout.
            if (source != null) source.TrySetResult(false);
            if (_loopCts != null) _loopCts.Cancel();
            var loopTask = _loopTask;
            var additionalPageTask = _additionalPageTask;
            var client = _client;
            var additional = AdditionalPageClients();
            // The dictionary is cleared before disposing so the page loop cannot hand out a client
            // being disposed.
            lock (_additionalPageGate) { _additionalPages.Clear(); }
            _client = null;
            _primaryPageWs = null;
            SetStatus("未连接");
            if (client != null) client.Dispose();
            foreach (var item in additional) { if (item != null) item.Dispose(); }
            if (loopTask != null)
            {
                // Each background task gets at most 2 seconds to observe cancellation; Stop
                // returns even if it has not finished.
                await Task.WhenAny(loopTask, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
            }
            if (additionalPageTask != null)
            {
                await Task.WhenAny(additionalPageTask, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
            }
        }

        private async Task MaintainLoop(CancellationToken token)
        {
            var sw = new Stopwatch();
            while (!token.IsCancellationRequested)
            {
                sw.Restart();
                var current = _client;
                bool healthy = false;
                if (current != null)
                {
                    // A failed or throwing ping drops the client here so the block below
                    // reconnects in the same pass.
                    try { healthy = await current.TryPingAsync(token).ConfigureAwait(false); }
                    catch { healthy = false; }
                    if (!healthy)
                    {
                        var closingClient = _client;
                        _client = null;
                        _primaryPageWs = null;
                        SetStatus("重连中");
                        try { if (closingClient != null) closingClient.Dispose(); }
                        catch { }
                    }
                }

                if (_client == null)
                {
                    try
                    {
                        string pageWs;
                        using (var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(2) })
                        {
                            string json = await http.GetStringAsync("http://127.0.0.1:" + _port + "/json/list").ConfigureAwait(false);
                            pageWs = SelectCodexPageWebSocket(json);
                        }
                        if (!string.IsNullOrWhiteSpace(pageWs))
                        {
                            var nextClient = await CdpClient.ConnectAsync(pageWs, token).ConfigureAwait(false);
                            _primaryPageWs = pageWs;
                            // If this target was attached as an additional page, that connection
                            // is disposed so the page is never driven through two sockets.
                            RemoveAdditionalPage(pageWs, null);
                            nextClient.OnBindingCalled = OnBindingCalled;
                            nextClient.OnNetworkEvent = OnNetworkEvent;
                            // Handlers are set before initialization so binding calls and network
                            // events raised during setup are not lost.
                            await InitializePageAsync(nextClient, true, token).ConfigureAwait(false);
                            // The client is published only after initialization succeeds; a
                            // failure leaves _client null and the catch retries on the next pass.
                            _client = nextClient;
                            _lastConnectionError = "";
                            SetStatus("已连接");
                            // A target can disconnect immediately after attach. Only
                            // publish readiness after the full initialization has returned.
                            var signal = _readySignal;
                            if (signal != null) signal.TrySetResult(true);
                        }
                        else
                        {
                            SetStatus("等待 Codex 页面");
                            await Task.Delay(1000, token).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        var oldClient = _client;
                        _client = null;
                        _primaryPageWs = null;
                        try { if (oldClient != null) oldClient.Dispose(); } catch { }
                        SetStatus("未连接");
                        _lastConnectionError = PublicMessageSanitizer.Sanitize(ex);
                        try
                        {
                            _log("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + PublicMessageSanitizer.Format("CDP connection failed", ex), "");
                        }
                        catch { }
                        await DelayOrCancel(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                        continue;
                    }
                }
                else
                {
                    try
                    {
                        // While connected, each pass refreshes the page bridge and replays usage
                        // from the local log before waiting again.
                        await WriteConnectionScriptAsync().ConfigureAwait(false);
                        await PushRecentUsageFromLogsAsync(_client).ConfigureAwait(false);
                        _log("[" + DateTime.Now.ToString("HH:mm:ss") + "] [CDP] 页面 bridge 已刷新", "");
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            _log("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + PublicMessageSanitizer.Format("CDP bridge refresh failed", ex), "");
                        }
                        catch { }
                        await DelayOrCancel(TimeSpan.FromMilliseconds(800), token).ConfigureAwait(false);
                        continue;
                    }
                }

                // The stopwatch restarts with each pass, so a pass starts at most every 400 ms
                // whether it connected or refreshed the bridge.
                var elapsed = (int)sw.ElapsedMilliseconds;
                int wait = 400 - elapsed;
                if (wait < 0) wait = 0;
                await DelayOrCancel(TimeSpan.FromMilliseconds(wait), token).ConfigureAwait(false);
            }
        }

        private CdpClient[] AdditionalPageClients()
        {
            lock (_additionalPageGate)
            {
                return _additionalPages.Values.ToArray();
            }
        }

        private void RemoveAdditionalPage(string websocket, CdpClient expected)
        {
            CdpClient removed = null;
            lock (_additionalPageGate)
            {
                CdpClient current;
                if (_additionalPages.TryGetValue(websocket, out current)
                    && (expected == null || ReferenceEquals(expected, current)))
                {
                    _additionalPages.Remove(websocket);
                    removed = current;
                }
            }
            if (removed != null) removed.Dispose();
        }

        // The primary page sees prompts, model selection and ordinary context
        // usage. Further Codex renderers are attached as additional pages so
        // that the overlay is present in each of them.
        private async Task MaintainAdditionalPagesAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var targets = await ReadPageWebSocketsAsync(_port, token).ConfigureAwait(false);
                    var wanted = new HashSet<string>(targets, StringComparer.Ordinal);
                    var remove = new List<KeyValuePair<string, CdpClient>>();
                    lock (_additionalPageGate)
                    {
                        foreach (var item in _additionalPages)
                        {
                            CdpClient current;
                            // Entries whose target vanished from /json/list are collected under
                            // the lock and disposed outside it, so a slow Dispose never holds the
                            // gate.
                            if (!wanted.Contains(item.Key) || !_additionalPages.TryGetValue(item.Key, out current)
                                || !ReferenceEquals(current, item.Value)) remove.Add(item);
                        }
                        foreach (var item in remove) _additionalPages.Remove(item.Key);
                    }
                    foreach (var item in remove)
                    {
                        try { item.Value.Dispose(); } catch { }
                    }
                    foreach (var websocket in targets)
                    {
                        // The primary page is owned by the maintenance loop and is never also
                        // attached as an additional page.
                        if (string.Equals(websocket, _primaryPageWs, StringComparison.Ordinal)) continue;
                        CdpClient old;
                        lock (_additionalPageGate)
                        {
                            // A live client for this target is kept; a closed one is disposed and
                            // replaced with a fresh connection below.
                            if (_additionalPages.TryGetValue(websocket, out old)
                                && old != null && !old.IsClosed) continue;
                            if (old != null) { try { old.Dispose(); } catch { } }
                            _additionalPages.Remove(websocket);
                        }
                        CdpClient client = null;
                        try
                        {
                            client = await CdpClient.ConnectAsync(websocket, token).ConfigureAwait(false);
                            client.OnBindingCalled = OnBindingCalled;
                            client.OnNetworkEvent = OnNetworkEvent;
                            await InitializePageAsync(client, false, token).ConfigureAwait(false);
                            // The primary loop may have taken this page while it was being
                            // initialized; then this second socket is dropped, checked under the
                            // gate that the primary's RemoveAdditionalPage also takes.
                            lock (_additionalPageGate) { if (!string.Equals(websocket, _primaryPageWs, StringComparison.Ordinal)) { _additionalPages[websocket] = client; client = null; } }
                            if (client != null) { client.Dispose(); continue; }
                            // The client passed here is null, so this call returns without queuing
                            // a refresh.
                            QueueOverlayBalanceRefresh(null);
                        }
                        catch
                        {
                            if (client != null) { try { client.Dispose(); } catch { } }
                        }
                    }
                    await DelayOrCancel(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                }
                catch
                {
                    await DelayOrCancel(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                }
            }
        }

        private static async Task<string[]> ReadPageWebSocketsAsync(int port, CancellationToken token)
        {
            using (var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(2) })
            {
                string json = await http.GetStringAsync("http://127.0.0.1:" + port + "/json/list").ConfigureAwait(false);
                return SelectCodexPageWebSockets(json);
            }
        }

        private async Task InitializePageAsync(CdpClient client, bool captureNetwork, CancellationToken token)
        {
            await client.SendAsync("Page.enable", null, token).ConfigureAwait(false);
            await client.SendAsync("DOM.enable", null, token).ConfigureAwait(false);
            await client.SendAsync("Runtime.enable", null, token).ConfigureAwait(false);
            // Only the primary page enables Network events, so usage capture from responses comes
            // from one renderer.
            if (captureNetwork)
            {
                // Request IDs from a previous connection are dropped so their URLs cannot be
                // matched to requests on the new one.
                lock (_netGate) { _netUrlByRequestId.Clear(); }
                await client.SendAsync("Network.enable", null, token).ConfigureAwait(false);
            }
            // The overlay script is registered for new documents so it survives reloads and
            // navigations of the page.
            await client.SendAsync("Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object>
            {
                ["source"] = _injectScript
            }, token).ConfigureAwait(false);
            await client.SendAsync("Runtime.addBinding", new Dictionary<string, object>
            {
                ["name"] = CdpClient.BindingName
            }, token).ConfigureAwait(false);
            await WriteConnectionScriptAsync().ConfigureAwait(false);
        }

        private void QueueOverlayBalanceRefresh(CdpClient client)
        {
            // A null client means no page asked for the refresh, so nothing is queued; the flag
            // ensures only one balance refresh is in flight.
            if (client == null || Interlocked.CompareExchange(ref _balanceRefreshActive, 1, 0) != 0) return;
            Task.Run(async () =>
            {
                try { await RefreshOverlayBalanceAsync().ConfigureAwait(false); }
                catch { }
                finally { Interlocked.Exchange(ref _balanceRefreshActive, 0); }
            });
        }

        private async Task RefreshOverlayBalanceAsync()
        {
            await _account.RefreshBalanceAsync().ConfigureAwait(false);
            await PushBalanceAsync(null).ConfigureAwait(false);
        }

        private async Task PushBalanceAsync(CdpClient client)
        {
            var targets = new List<CdpClient>();
            var active = client ?? _client;
            if (active != null && !active.IsClosed) targets.Add(active);
            foreach (var item in AdditionalPageClients()) { if (item != null && !item.IsClosed) targets.Add(item); }
            if (targets.Count == 0) return;
            var publicData = _account.ToPublicData();
            var payload = _json.Serialize(new Dictionary<string, object>()
            {
                ["balanceText"] = publicData["balanceText"],
                ["account"] = publicData,
            });
            try
            {
                foreach (var item in targets)
                {
                    await item.EvaluateAsync("window.__codexLinkPushBalance(" + payload + ")", null,
                        CancellationToken.None, 8000).ConfigureAwait(false);
                }
            }
            catch
            {
                // Connection loss is owned by the normal CDP health loop. Push is a live convenience path.
            }
        }

        private void OnAccountBalanceChanged()
        {
            Interlocked.Increment(ref _balanceChanges);
            QueueBalancePush();
        }

        private void QueueBalancePush()
        {
            // Do not create a CDP connection before the Codex page exists.
            // The main maintenance loop owns that first successful connect.
            if (_client == null && AdditionalPageClients().Length == 0) return;
            // At most one push task runs at a time; callers arriving while it runs are covered by
            // the change counter checked in the loop below.
            if (Interlocked.CompareExchange(ref _balancePushActive, 1, 0) != 0) return;
            Task.Run(async () =>
            {
                bool owned = true;
                try
                {
                    // Account/button refreshes publish adjacent token and balance changes.
                    // A short bounded coalescing window preserves the final card/button pair.
                    await Task.Delay(25).ConfigureAwait(false);
                    await PushBalanceAsync(null).ConfigureAwait(false);
                    // Close the tiny publish-during-push window without making
                    // background polling a hot CDP loop.
                    while (Interlocked.Exchange(ref _balanceChanges, 0) > 0)
                    {
                        Interlocked.Exchange(ref _balancePushActive, 0);
                        if (Interlocked.CompareExchange(ref _balancePushActive, 1, 0) != 0) { owned = false; break; }
                        await Task.Delay(25).ConfigureAwait(false);
                        await PushBalanceAsync(null).ConfigureAwait(false);
                    }
                }
                catch { }
                finally { if (owned) Interlocked.Exchange(ref _balancePushActive, 0); }
            });
        }

        // UI-triggered only. This mounts the overlay when Codex exposes a usable
        // page, but leaves the periodic health check free of DOM polling.
        private async Task ForceMountUiAsync(CdpClient client)
        {
            if (client == null || client.IsClosed) return;
            var source = "(function(){try{if(window.__codexLinkForceMount)window.__codexLinkForceMount();}catch(__error){}})();";
            await client.EvaluateAsync(source, null, CancellationToken.None, 2000).ConfigureAwait(false);
        }

        // The context figure of a thread, read from the session files under the Codex home.
        internal static Dictionary<string, object> ReadContextSnapshot(string codexHome, string threadId)
        {
            return ContextUsageReader.Read(codexHome, threadId);
        }

        private Dictionary<string, object> ReadContextSnapshot(Dictionary<string, object> body)
        {
            string thread = "";
            if (body != null && body.ContainsKey("threadId")) thread = Convert.ToString(body["threadId"]) ?? "";
            string home = Environment.GetEnvironmentVariable("CODEXLINK_TEST_CODEX_HOME");
            string codexHome = string.IsNullOrWhiteSpace(home) ? AILink.Paths.ConfigHome("codex") : home;
            return ReadContextSnapshot(codexHome, thread);
        }

        // Local logs provide a resilient history fallback when CDP events were
        // missed while the user was typing or the target was reconnecting.
        private async Task PushRecentUsageFromLogsAsync(CdpClient client)
        {
            if (client == null || client.IsClosed) return;
            var logPath = AILink.Paths.ConfigHome("codex") + @"\logs\codex_desktop_notifications.log";
            if (!File.Exists(logPath)) return;
            var entries = new List<KeyValuePair<string, Dictionary<string, object>>>();
            try
            {
                // FileShare.ReadWrite | FileShare.Delete lets the log be read while the desktop
                // app is still writing or rotating it.
                using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Only the last 320000 bytes of the log are read. When the read starts
                    // mid-file, the first partial line is dropped so JSON parsing begins on a line
                    // boundary.
                    long size = stream.Length; long offset = Math.Max(0, size - 320000);
                    stream.Seek(offset, SeekOrigin.Begin);
                    var bytes = new byte[size - offset]; int read = stream.Read(bytes, 0, bytes.Length);
                    var text = Encoding.UTF8.GetString(bytes, 0, read); if (offset > 0) { int newline=text.IndexOf('\n'); if(newline>=0) text=text.Substring(newline+1);}    
                    foreach (var raw in text.Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Log lines carry a prefix before the JSON object, so parsing starts at
                        // the first brace; malformed lines are skipped individually.
                        var start=raw.IndexOf('{'); if(start<0) continue; try
                        {
                            var item=_json.DeserializeObject(raw.Substring(start)) as Dictionary<string,object>;
                            if(item==null||Convert.ToString(item.ContainsKey("type")?item["type"]:"")!="usage-update") continue;
                            var payload=item.ContainsKey("payload")?item["payload"] as Dictionary<string,object>:null;
                            var tokens=payload!=null&&payload.ContainsKey("tokenUsage")?payload["tokenUsage"] as Dictionary<string,object>:null;
                            var total=tokens!=null&&tokens.ContainsKey("total")?tokens["total"] as Dictionary<string,object>:null;
                            var thread=item.ContainsKey("threadId")?Convert.ToString(item["threadId"]):"";
                            if(string.IsNullOrWhiteSpace(thread)||total==null) continue;
                            entries.Add(new KeyValuePair<string,Dictionary<string,object>>(thread,new Dictionary<string,object>(){
                                ["context"]=Convert.ToInt32(total.ContainsKey("totalTokens")?total["totalTokens"]:0),
                                ["input"]=Convert.ToString(tokens.ContainsKey("sessionInputTokens")?tokens["sessionInputTokens"]:"0"),
                                ["output"]=Convert.ToString(tokens.ContainsKey("sessionOutputTokens")?tokens["sessionOutputTokens"]:"0"),
                                ["ts"]=item.ContainsKey("timestamp")?Convert.ToString(item["timestamp"]):DateTime.Now.ToString("o"),
                            }));
                        } catch { }
                    }
                }
            }
            catch { return; }
            var latest=new Dictionary<string,KeyValuePair<string,Dictionary<string,object>>>(StringComparer.Ordinal);
            // Later entries overwrite earlier ones, so only the newest usage entry per thread is
            // pushed.
            foreach(var entry in entries) latest[entry.Key]=entry;
            foreach(var entry in latest.Values)
            {
                var key=entry.Key+"|"+Convert.ToString(entry.Value["ts"]);
                // Thread plus timestamp identifies an entry, so an update already pushed is not
                // sent again on the next poll.
                bool fresh; lock (_pushedLogIds) fresh = _pushedLogIds.Add(key);
                if (!fresh) continue;
                try
                {
                    await client.EvaluateAsync("window.__codexLinkPushUsage("+ _json.Serialize(entry.Value)+")",null,CancellationToken.None,8000).ConfigureAwait(false);
                }
                catch { }
            }
            // The remembered set is trimmed to 512 keys; HashSet order is not insertion order, so
            // the removed keys are arbitrary rather than the oldest.
            lock (_pushedLogIds) while (_pushedLogIds.Count > 512) { var first=_pushedLogIds.FirstOrDefault(); if(first==null)break; _pushedLogIds.Remove(first); }
        }

        // Return every renderer worth showing the desktop overlay. Browser
        // previews and DevTools pages remain excluded by target metadata.
        internal static string[] SelectCodexPageWebSockets(string json)
        {
            object[] targets;
            try
            {
                var serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                targets = serializer.DeserializeObject(json) as object[];
                if (targets == null) return new string[0];
                // Each target is re-serialized as a one-element list so that the single-target
                // scorer applies the same filter and threshold to it individually; targets below
                // the threshold drop out as null.
                return targets
                    .Select(target => SelectCodexPageWebSocket(serializer.Serialize(new[] { target })))
                    .Where(websocket => !string.IsNullOrWhiteSpace(websocket))
                    .Distinct()
                    .ToArray();
            }
            catch { return new string[0]; }
        }

        internal static string SelectCodexPageWebSocket(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            object parsed;
            try { parsed = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue }.DeserializeObject(json); }
            catch { return null; }
            // JavaScriptSerializer can hand back either object[] or ArrayList for a JSON array, so
            // both shapes are normalised to an array before scoring.
            var targets = parsed as object[]; if(targets==null){ var list=parsed as System.Collections.ArrayList; if(list!=null) targets=list.Cast<object>().ToArray(); } if(targets==null) return null;
            string best = null; int bestScore = int.MinValue;
            foreach (var item in targets)
            {
                var row = item as Dictionary<string, object>;
                if (row == null) continue;
                var type = Convert.ToString(row.ContainsKey("type") ? row["type"] : "");
                var websocket = Convert.ToString(row.ContainsKey("webSocketDebuggerUrl") ? row["webSocketDebuggerUrl"] : "");
                var url = Convert.ToString(row.ContainsKey("url") ? row["url"] : "");
                var title = Convert.ToString(row.ContainsKey("title") ? row["title"] : "");
                // Only "page" targets with a ws/wss debugger URL are candidates, and DevTools
                // pages are skipped, so a browser DevTools window never becomes the primary page.
                if (!string.Equals(type, "page", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(websocket) ||
                    !websocket.StartsWith("ws", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("devtools:", StringComparison.OrdinalIgnoreCase)) continue;
                int score = 0;
                // An avatar-overlay target still matches "codex" and "index.html" checks, so it is
                // penalised by 500 and excluded from the index.html bonus to keep it from winning.
                bool avatar=url.IndexOf("avatar-overlay",StringComparison.OrdinalIgnoreCase)>=0||title.IndexOf("avatar-overlay",StringComparison.OrdinalIgnoreCase)>=0;
                bool blank=string.IsNullOrWhiteSpace(url)||string.Equals(url,"about:blank",StringComparison.OrdinalIgnoreCase)||url.EndsWith(":///",StringComparison.OrdinalIgnoreCase);
                bool mainIndex=url.IndexOf("index.html",StringComparison.OrdinalIgnoreCase)>=0&&!avatar;
                bool codexApp=url.StartsWith("app:",StringComparison.OrdinalIgnoreCase)||url.StartsWith("file:",StringComparison.OrdinalIgnoreCase);
                // A separate avatar target or a blank page must not win over
                // the primary Codex app renderer.
                if(avatar) score-=500; if(blank) score-=200; if(title.IndexOf("codex",StringComparison.OrdinalIgnoreCase)>=0) score+=120; if(url.IndexOf("codex",StringComparison.OrdinalIgnoreCase)>=0) score+=80; if(url.IndexOf("chatgpt",StringComparison.OrdinalIgnoreCase)>=0) score+=40; if(mainIndex) score+=180; if(codexApp) score+=60; else if(url.StartsWith("http",StringComparison.OrdinalIgnoreCase)) score+=10;
                // Every target that passes the filter gets this flat bonus, so the 80 threshold
                // effectively asks for 30 more points from the title, URL or scheme.
                score+=50;
                if (score > bestScore) { bestScore = score; best = websocket; }
            }
            // A winner needs a final score of at least 80, which includes the flat 50 every
            // eligible target gets. For example, a page titled "Codex" at an app: URL with
            // index.html scores 120+180+60+50 (80 more when the URL names codex), while a blank
            // page with nothing else scores -200+50 and is never returned.
            return bestScore >= 80 ? best : null;
        }

        // Asks the desktop worker to delete the thread through its own
        // /threads endpoint and repairs the renderer's cached thread list.
        private async Task<Dictionary<string, object>> RequestNativeThreadDeletionAsync(CdpClient client, int contextId, string threadId, string phase, bool absent)
        {
            if (client == null || client.IsClosed) return null;
            var encoded = ThreadIdEncoding.EncodeThreadId(threadId);
            var escapedId = Uri.EscapeDataString(encoded);
            // Drive React Query itself so that the cache invalidation removes the
            // thread from the renderer's thread list queries.
            bool needsCacheRepair = !absent || string.Equals(phase, "omitted", StringComparison.Ordinal);
            var source = "(async()=>{const id=" + JavaScriptString(encoded) +
                ",rawId=window.atob(id.replace(/-/g,'+').replace(/_/g,'/').padEnd(Math.ceil(id.length/4)*4,'=')),removedId=" + JavaScriptString(escapedId) +
                ",phase=" + JavaScriptString(phase) +
                ",repair=async()=>{const p=(async()=>{let q=null;for(const c of Object.values(window.__reactRouterContext?.stream?.controller?.[\"@tanstack/react-query\"]?.client?.queryCache?.queries?.values?.()||[])){if(JSON.stringify(c.queryKey).includes('threads/list')){q=c.queryKey;break;}};const c=window.__reactRouterContext.stream.controller['@tanstack/react-query'].client;await c.invalidateQueries(q?{queryKey:q}:{queryKey:['threads','list'],refetchType:'none'});for(let i=0;i<80;i++){if(!document.querySelector('[data-app-action-sidebar-thread-row],[data-app-action-sidebar-project-row]'))break;await new Promise(r=>setTimeout(r,50));}})();return await Promise.race([p,new Promise((_,x)=>setTimeout(()=>x(new Error('query-cache-repair-timeout')),1200))])};" +
                "const sendAbsence=async()=>{let response=null,removedAt=0,ready=false;for(let attempt=0;attempt<12;attempt++){response=await window.electronBridge.sendWorkerMessageFromView('desktop',{type:'fetch',requestId:'remove-'+id+'-'+attempt+'-'+Date.now(),method:'DELETE',url:'/threads/'+removedId,body:'null'});const f=window.electronBridge.sendWorkerMessageFromView?.('desktop',{type:'fetch',requestId:'readiness-removed-'+attempt+'-'+Date.now(),method:'GET',url:'/threads/'+removedId});if(phase==='cached'){const probe=f.then(r=>({ok:true,r:r},e=>({ok:false,e:e})));const first=await probe;ready=first.ok&&first.r.status===404}else{let reads=0;for(let ms=0;ms<3200;ms+=200){const read=await Promise.race([probe,new Promise((_,x)=>setTimeout(()=>x(new Error('timeout')),700))]).catch(()=>({ok:false,timeout:true}));if(read.ok){reads=0;if(read.r.status===404){ready=true;await new Promise(r=>setTimeout(r,120));const confirm=await window.electronBridge.sendWorkerMessageFromView('desktop',{type:'fetch',requestId:'confirm-removed-'+attempt+'-'+Date.now(),method:'GET',url:'/threads/'+removedId});if(confirm.status!==404){ready=false;continue}}break}if(++reads>=3)break;await new Promise(r=>setTimeout(r,200));}}await f.catch(()=>null);if(response.status===204){if(ready)await repair();return{ok:true,status:response.status,body:response.body||'',readinessRepaired:ready};}if(response.status!==404&&response.status!==409)return response;if(response.status===409)await repair();const readback=await window.electronBridge.sendWorkerMessageFromView('desktop',{type:'fetch',requestId:'remove-read-'+id+'-'+attempt+'-'+Date.now(),method:'GET',url:'/threads/'+removedId});const read=JSON.parse(readback.body||'{}'),thread=read.thread||read.result?.thread||read.data?.thread;if(response.status===404||read.error==='thread-deleted'||(readback.status===404&&/^conv-/.test(String(thread?.id||''))))return response;}return response;};" +
                "repair().catch(()=>null);const ready=" + (needsCacheRepair ? "null" : "await window.electronBridge.sendWorkerMessageFromView('desktop',{type:'fetch',requestId:'readiness-'+id+'-'+Date.now(),method:'GET',url:'/threads/'+removedId});") +
                ";const absent=" + (absent ? "true" : "false") + ";const response=absent?await sendAbsence():await window.electronBridge.sendWorkerMessageFromView('desktop',{type:'fetch',requestId:'remove-'+id+'-'+Date.now(),method:'DELETE',url:'/threads/'+removedId,body:'null'});" +
                "return{ok:response.status===204||(absent&&response.status===404)||(phase==='cached'&&response.status===409),status:response.status,body:response.body||'',readinessHydrate:ready?JSON.stringify(ready):null,readinessRepairError:ready===null?'deferred':null};})()";
            Exception lastError = null;
            string detail = phase + " contextId=" + contextId;
            // The evaluation is tried twice with a 100 ms pause; a rejected result throws inside
            // the try and also gets a second attempt.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    var evaluated = await client.SendAsync("Runtime.evaluate", new Dictionary<string, object>()
                    {
                        ["expression"] = source,
                        ["awaitPromise"] = true,
                        ["returnByValue"] = true,
                        ["contextId"] = contextId,
                    }, CancellationToken.None, 8000).ConfigureAwait(false);
                    var result = evaluated.ContainsKey("result") ? evaluated["result"] as Dictionary<string, object> : null;
                    var trace = result != null && result.ContainsKey("value") ? result["value"] as Dictionary<string, object> : null;
                    if (trace != null)
                    {
                        if (trace.ContainsKey("readinessHydrate") && trace["readinessHydrate"] is string) trace["readinessHydrate"] = _json.DeserializeObject(Convert.ToString(trace["readinessHydrate"]));
                        int status = trace != null && trace.ContainsKey("status")
                            ? Convert.ToInt32(trace["status"]) : 0;
                        string body = trace != null && trace.ContainsKey("body")
                            ? Convert.ToString(trace["body"]) : "";
                        // Only the first 360 characters of the sanitized body are logged, with
                        // line breaks flattened to keep one diagnostic per line.
                        detail += " status=" + status + " body=" +
                            PublicMessageSanitizer.Sanitize(body).Substring(0,Math.Min(360,(PublicMessageSanitizer.Sanitize(body) ?? "").Length)).Replace('\r',' ').Replace('\n',' ');
                    }
                    else if (result != null && result.ContainsKey("value")) detail += " rawValue=" + PublicMessageSanitizer.Sanitize(Convert.ToString(result["value"]));
                    else detail += " result=" + PublicMessageSanitizer.Sanitize(_json.Serialize(evaluated));
                    // A result is accepted only when the script's ok flag is set and absent is
                    // false.
                    bool accepted = trace != null && trace.ContainsKey("ok") && Convert.ToBoolean(trace["ok"], System.Globalization.CultureInfo.InvariantCulture)
                        && !absent;
                    if (!accepted && (!absent || trace != null))
                    {
                        // Never expose backend status payloads or raw desktop messages to the UI.
                        WriteDeletionDiagnostic(threadId, detail, new InvalidOperationException("backend-deletion-rejected"));
                        throw new InvalidOperationException(CodexEn.T(CodexEn.Mapping.S5, CodexEn.Mapping.P17));
                    }
                    WriteDeletionDiagnostic(threadId, detail, null);
                    return trace;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    detail += " transport=" + ex.GetType().Name + ":" + PublicMessageSanitizer.Sanitize(ex.Message);
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
            WriteDeletionDiagnostic(threadId, detail, lastError ?? new InvalidOperationException(CodexEn.T(CodexEn.Mapping.S5, CodexEn.Mapping.P18)));
            throw lastError ?? new InvalidOperationException(CodexEn.T(CodexEn.Mapping.S5, CodexEn.Mapping.P18));
        }

        private async Task<Dictionary<string, object>> DeleteCodexThreadAsync(CdpClient client, int contextId, string encodedId)
        {
            // The key combines port, connection state, context and thread, so duplicate delete
            // requests for the same thread share one running job.
            var key = (_port.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "|" + (client == null || client.IsClosed ? "closed" : "open") + "|" + contextId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + encodedId;
            Task<Dictionary<string, object>> task;
            lock (_deleteJobGate)
            {
                if (!_deleteJobs.TryGetValue(key, out task))
                {
                    // The job is started inside the lock so two callers with the same key can
                    // never both start it.
                    task = DeleteCodexThreadCoreAsync(client, contextId, encodedId);
                    _deleteJobs[key] = task;
                }
            }
            try
            {
                return await task.ConfigureAwait(false);
            }
            finally
            {
                lock (_deleteJobGate)
                {
                    Task<Dictionary<string, object>> existing;
                    // The entry is removed only if it still holds this job, so a newer job under
                    // the same key is not dropped by a finishing caller.
                    if (_deleteJobs.TryGetValue(key, out existing) && existing == task) _deleteJobs.Remove(key);
                }
            }
        }

        private async Task<Dictionary<string, object>> DeleteCodexThreadCoreAsync(CdpClient client, int contextId, string encodedId)
        {
            // Make the backend delete the authority for pool and renderer.
            // Do not touch SQLite or archive files as a fallback.
            Dictionary<string, object> trace = null;
            // The "cached" phase is tried first; if it throws and the page is still open, the
            // "omitted" phase runs as a second attempt.
            try { trace = await RequestNativeThreadDeletionAsync(client, contextId, encodedId, "cached", false).ConfigureAwait(false); }
            catch { trace = null; }
            // If the omitted phase then completes without throwing, ok becomes true through
            // omittedAccepted even though no status was recorded from it.
            bool omittedAccepted = trace == null && client != null && !client.IsClosed;
            if (omittedAccepted)
            {
                try { trace = await RequestNativeThreadDeletionAsync(client, contextId, encodedId, "omitted", false).ConfigureAwait(false); }
                catch { omittedAccepted = false; }
            }
            Exception fetchError = null;
            int removedStatus = 0;
            string removedBody = "";
            if (trace != null)
            {
                if (trace.ContainsKey("status")) removedStatus = Convert.ToInt32(trace["status"]);
                if (trace.ContainsKey("body")) removedBody = Convert.ToString(trace["body"]);
                if (!(bool)trace["ok"]) fetchError = new InvalidOperationException(CodexEn.T(CodexEn.Mapping.S5, CodexEn.Mapping.P19));
            }
            else if (!omittedAccepted) fetchError = new InvalidOperationException(CodexEn.T(CodexEn.Mapping.S5, CodexEn.Mapping.P20));
            trace = new Dictionary<string, object>() { ["status"] = removedStatus, ["body"] = removedBody, ["ok"] = (trace != null && trace.ContainsKey("ok") && (bool)trace["ok"]) || omittedAccepted, ["contextId"] = contextId, ["error"] = fetchError == null ? "" : PublicMessageSanitizer.Sanitize(fetchError),
                ["readinessHydrateError"] = trace != null && trace.ContainsKey("readinessHydrateError") ? Convert.ToString(trace["readinessHydrateError"]) : null };
            return trace;
        }

        private void WriteDeletionDiagnostic(string threadId, string stage, Exception error)
        {
            try
            {
                // The delete gate also serializes log writes, so rotation and appends from
                // concurrent deletions do not interleave.
                lock (_deleteJobGate)
                {
                    Directory.CreateDirectory(AppPaths.LocalRoot);
                    string path = Path.Combine(AppPaths.LocalRoot, "conversation-deletion.log");
                    // Past 262144 bytes the log is rotated to a single .previous file, bounding
                    // disk use to about two logs.
                    if (File.Exists(path) && new FileInfo(path).Length > 262144)
                    {
                        string previous = path + ".previous";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(path, previous);
                    }
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " +
                        threadId + " " + stage + (error == null ? " ok" : " " +
                        error.GetType().Name + " " + PublicMessageSanitizer.Sanitize(error.Message).Replace('\r', ' ').Replace('\n', ' ')) + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch
            {
                // A diagnostic must never make the source deletion fail.
            }
        }

        /// <summary>
        /// Being async void, any exception escaping here would crash the process, so the whole body
        /// sits in one try that only logs.
        /// </summary>
        private async void OnBindingCalled(CdpClient client, string name, string payload, int contextId)
        {
            // Only this binding is handled; other bindings and empty payloads are ignored.
            if (name != CdpClient.BindingName || payload == null) return;
            try
            {
                var message = _json.DeserializeObject(payload) as Dictionary<string, object>;
                if (message == null) return;
                var type = Convert.ToString(message.ContainsKey("type") ? message["type"] : "");
                var body = message.ContainsKey("body") ? message["body"] as Dictionary<string, object> : null;
                if (type == "refresh-balance")
                {
                    QueueOverlayBalanceRefresh(client);
                    return;
                }

                if (type == "ui-mounted")
                {
                    QueueOverlayBalanceRefresh(client);
                    QueueBalancePush();
                        await PushRecentUsageFromLogsAsync(client).ConfigureAwait(false);
                return;
                }

                if (type == "native-connected"){QueueOverlayBalanceRefresh(client);QueueBalancePush(); await PushRecentUsageFromLogsAsync(client).ConfigureAwait(false); return;}

                if (type == "read-context")
                {
                    Dictionary<string, object> snapshot = null;
                    Exception error = null;
                    try { snapshot = ReadContextSnapshot(body) ?? new Dictionary<string, object>(); }
                    catch (Exception ex) { error = ex; }
                    // Default fields ensure the overlay always receives every key even when the
                    // reader fails or returns partial data.
                    var safe = new Dictionary<string, object>() { ["threadId"] = body != null && body.ContainsKey("threadId") ? Convert.ToString(body["threadId"]) : "", ["chat_context_pct"] = 0, ["context"] = 0, ["exact"] = false, ["input_tokens"] = 0, ["output_tokens"] = 0, ["cached_tokens"] = 0, ["total_tokens"] = 0, ["context_window"] = 0, ["source"] = "" };
                    if (snapshot != null)
                    {
                        foreach (var pair in snapshot) safe[pair.Key] = pair.Value;
                        // ok is set true only when the snapshot is empty; a non-empty snapshot
                        // leaves ok absent from the result.
                        if (snapshot.Count == 0) safe["ok"] = true;
                    }
                    var response = new Dictionary<string, object>() { ["id"] = body != null && body.ContainsKey("requestId") ? Convert.ToString(body["requestId"]) : "", ["ok"] = error == null, ["result"] = safe, ["error"] = error == null ? null : PublicMessageSanitizer.Sanitize(error) ?? "" };
                    await client.EvaluateAsync("window.__codexLinkResponse && window.__codexLinkResponse(" + _json.Serialize(response) + ")", contextId, CancellationToken.None, 3000).ConfigureAwait(false);
                    return;
                }
                if (type == "delete-conversation")
                {
                    var threadId = body != null && body.ContainsKey("threadId") ? Convert.ToString(body["threadId"]) : "";
                    // Encode the same Codex thread identifier that the sidebar row uses.
                    var encodedId = ThreadIdEncoding.EncodeThreadId(threadId);
                    var requestId = body != null && body.ContainsKey("requestId") ? Convert.ToString(body["requestId"]) : "";
                    Dictionary<string, object> trace = null;
                    Exception error = null;
                    int lastStatus=0; string lastBody="";
                    try { trace = await DeleteCodexThreadAsync(client, contextId, encodedId).ConfigureAwait(false); }
                    catch (Exception ex) { error = ex; }
                    if (trace != null && trace.ContainsKey("status")) lastStatus = Convert.ToInt32(trace["status"]);
                    if (trace != null && trace.ContainsKey("body")) lastBody = Convert.ToString(trace["body"]);
                    // When no error was thrown the trace is the one built in the core method,
                    // which always contains an ok key.
                    bool accepted = error == null && (bool)trace["ok"];
                    string liveRepairError = trace != null && trace.ContainsKey("readinessHydrateError")
                        ? Convert.ToString(trace["readinessHydrateError"]) : null;
                    if (!string.IsNullOrWhiteSpace(liveRepairError) || (trace != null && trace.ContainsKey("readinessHydrate") && trace["readinessHydrate"] != null &&
                        !string.Equals(Convert.ToString(trace["readinessHydrate"]), "deferred", StringComparison.OrdinalIgnoreCase)))
                    {
                        WriteDeletionDiagnostic(threadId, "readiness-rehydrate " + Convert.ToString(trace["readinessHydrate"]), null);
                    }
                    var response = new Dictionary<string, object>() { ["id"] = requestId, ["ok"] = accepted, ["status"] = lastStatus,
                        ["deletionTransportError"] = trace == null && error == null ? CodexEn.T(CodexEn.Mapping.S5, CodexEn.Mapping.P19) : null,
                        ["deletionTransportStatus"] = trace != null && trace.ContainsKey("status") ? trace["status"] : null,
                        ["deletionTransportBody"] = trace != null && trace.ContainsKey("body") ? trace["body"] : null,
                        ["error"] = accepted ? null : "delete_failed",
                        ["reason"] = accepted ? null : PublicMessageSanitizer.SanitizeByteString(lastBody), ["diagnostic"] = trace != null && trace.ContainsKey("error") ? trace["error"] : null, ["contextId"] = contextId, ["removedConnectionId"] = contextId,
                        ["readinessHydrateError"] = trace != null && trace.ContainsKey("readinessHydrateError") ? trace["readinessHydrateError"] : null };
                    await client.EvaluateAsync("window.__codexLinkResponse && window.__codexLinkResponse(" + _json.Serialize(response) + ")", contextId, CancellationToken.None, 8000).ConfigureAwait(false);
                    return;
                }
            }
            catch (Exception ex)
            {
                _log("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + PublicMessageSanitizer.Format("CDP binding failed", ex), "");
            }
        }

        private async void OnNetworkEvent(string method, Dictionary<string, object> parameters)
        {
            try
            {
                CdpClient client = _client;
                if (client == null || parameters == null) return;
                if (method == "Network.requestWillBeSent")
                {
                    var request = parameters.ContainsKey("request") ? parameters["request"] as Dictionary<string, object> : null;
                    var requestId = Convert.ToString(parameters.ContainsKey("requestId") ? parameters["requestId"] : "");
                    var url = request != null && request.ContainsKey("url") ? Convert.ToString(request["url"]) : "";
                    if (!string.IsNullOrWhiteSpace(requestId) && !string.IsNullOrWhiteSpace(url))
                    {
                        lock (_netGate) { _netUrlByRequestId[requestId] = url; }
                    }
                    return;
                }
                if (method != "Network.loadingFinished") return;
                var finishedRequestId = Convert.ToString(parameters.ContainsKey("requestId") ? parameters["requestId"] : "");
                string finishedUrl;
                bool known;
                // The URL entry is removed as it is consumed, so the request map only holds
                // requests still in flight.
                lock (_netGate) { known = _netUrlByRequestId.TryGetValue(finishedRequestId, out finishedUrl); if(known)_netUrlByRequestId.Remove(finishedRequestId); }
                if (!known)
                {
                    // CDP usually exposes requestWillBeSent before loadingFinished.
                    // Refusing to fetch an unclassified request avoids probing the
                    // many telemetry/channel requests that would otherwise consume
                    // serial Network.getResponseBody time.
                    return;
                }
                // Only finished responses whose URL contains a usage path are read; the body is
                // then handed to the page to parse.
                if (!(finishedUrl.IndexOf("backend-api/wham/usage", System.StringComparison.OrdinalIgnoreCase) >= 0 || finishedUrl.IndexOf("/usage", System.StringComparison.OrdinalIgnoreCase) >= 0)) return;
                var encodedDataLength = Convert.ToString(parameters.ContainsKey("encodedDataLength") ? parameters["encodedDataLength"] : 0);
                {
                    var bodyRequest = client.SendAsync("Network.getResponseBody", new Dictionary<string, object>() { ["requestId"] = finishedRequestId }, CancellationToken.None, 1600);
                    // The body read is abandoned after 1700 ms so a slow reply cannot keep this
                    // handler pending indefinitely.
                    if (await Task.WhenAny(bodyRequest, Task.Delay(1700)).ConfigureAwait(false) != bodyRequest) return;
                    var bodyResult = await bodyRequest.ConfigureAwait(false);
                    var body = Convert.ToString(bodyResult.ContainsKey("body") ? bodyResult["body"] : "");
                    bool base64Encoded = bodyResult.ContainsKey("base64Encoded") && Convert.ToBoolean(bodyResult["base64Encoded"], System.Globalization.CultureInfo.InvariantCulture);
                    var args = new Dictionary<string, object>() { ["url"] = finishedUrl, ["body"] = body, ["base64Encoded"] = base64Encoded, ["encodedDataLength"] = Convert.ToInt64(encodedDataLength), ["ts"] = DateTime.Now.ToString("o") };
                    await client.EvaluateAsync("window.__codexLinkCaptureUsage && window.__codexLinkCaptureUsage(" + _json.Serialize(args) + ")", null, CancellationToken.None, 8000).ConfigureAwait(false);
                }
            }
            catch { }
        }
    

        async Task PushLogUsagePatchAsync(CdpClient client)
        {
            if (client == null || !_account.State.LoggedIn) return;
            var logs = await _account.PollRecentUsageLogsAsync(240).ConfigureAwait(false);
            if (logs != null && logs.Count > 0)
            {
                // The list is walked from the last entry to the first.
                for (int i = logs.Count - 1; i >= 0; i--)
                {
                    var log = logs[i];
                    string logId = Convert.ToString(log.ContainsKey("id") ? log["id"] : "");
                    if (string.IsNullOrEmpty(logId))
                    {
                        // Logs without an id get a composite key of created_at, totalTokens and
                        // quota joined by "|", so the same log can still be recognized across
                        // polls.
                        logId = Convert.ToString(log.ContainsKey("created_at") ? log["created_at"] : "") + "|" +
                            Convert.ToString(log.ContainsKey("totalTokens") ? log["totalTokens"] : "") + "|" +
                            Convert.ToString(log.ContainsKey("quota") ? log["quota"] : "");
                    }
                    if (_pushedLogIds.Contains(logId)) continue;

                    // 鉴别信号：仅推送与本次运行相关的日志。
                    // 创建时间早于当前 5 分钟以上的积压日志不推送。
                    long logCreated = 0;
                    try{logCreated=Convert.ToInt64(log.ContainsKey("created_at")?log["created_at"]:0);}catch{}
                    long nowSec = (long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
                    // Logs created more than 300 seconds ago are marked as seen without being
                    // shown. For example, a log created at 1000 is skipped once the current time
                    // is past 1300. A missing or unparseable created_at leaves the value at 0, so
                    // that log is still pushed.
                    if (logCreated>0 && nowSec-logCreated>300){_pushedLogIds.Add(logId);continue;}

                    long inputTokens = 0, outputTokens = 0, totalTokens = 0;
                    try { inputTokens = Convert.ToInt64(log.ContainsKey("inputTokens") ? log["inputTokens"] : 0); } catch {}
                    try { outputTokens = Convert.ToInt64(log.ContainsKey("outputTokens") ? log["outputTokens"] : 0); } catch {}
                    try { totalTokens = Convert.ToInt64(log.ContainsKey("totalTokens") ? log["totalTokens"] : 0); } catch {}
                    // A total of 0 or less is rebuilt from its parts. For example, 120 input and
                    // 30 output give a total of 150.
                    if (totalTokens <= 0) totalTokens = inputTokens + outputTokens;

                    var model = Convert.ToString(log.ContainsKey("model") ? log["model"] : "");
                    var pendingCostText = Convert.ToString(log.ContainsKey("costText") ? log["costText"] : "结算中…");
                    var balanceText = Convert.ToString(log.ContainsKey("balanceText") ? log["balanceText"] : (_account.State.BalanceText ?? "$--"));
                    // 显式等待推送口令：花费虽仍「结算中…」但 Token 已解析时依然要推送，让卡片先亮起来。
                    bool tokensReady = totalTokens > 0 || inputTokens > 0 || outputTokens > 0;
                    // A log with no token counts and a cost that is still pending or empty is not
                    // marked as seen, so a later poll can push it once it is settled.
                    if (!tokensReady && (pendingCostText == "结算中…" || string.IsNullOrEmpty(pendingCostText))) continue;
                    // A log whose cost is still pending is shown but not marked as seen, so its
                    // settled cost is pushed on a later poll.
                    bool costReady = pendingCostText != "结算中…" && !string.IsNullOrEmpty(pendingCostText);
                    if (costReady) _pushedLogIds.Add(logId);

                    // Once more than 200 ids are tracked, 50 are dropped so the set stays bounded.
                    // A dropped id that returns within the 300-second window can be shown again.
                    if (_pushedLogIds.Count > 200)
                    {
                        var ids = new List<string>(_pushedLogIds);
                        for (int k = 0; k < 50 && k < ids.Count; k++) _pushedLogIds.Remove(ids[k]);
                    }

                    var usageObj = new Dictionary<string, object>();
                    usageObj.Add("input_tokens", inputTokens);
                    usageObj.Add("output_tokens", outputTokens);
                    usageObj.Add("total_tokens", totalTokens > 0 ? totalTokens : inputTokens + outputTokens);
                    var display = new Dictionary<string, object>();
                    display.Add("costText", pendingCostText);
                    display.Add("balanceText", balanceText);
                    display.Add("costReady", costReady);
                    display.Add("logId", logId);

                    var expr = "(function(){try{if(typeof window.__codexLauncherShowUsage==='function'){window.__codexLauncherShowUsage(" +
                        _json.Serialize(usageObj) + "," + _json.Serialize(model) + "," + _json.Serialize(display) + ");return 'shown';}return 'no-fn';}catch(e){return 'err:'+String(e);}})();";
                    await client.EvaluateAsync(expr).ConfigureAwait(false);
                }

                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                // The balance is refreshed at most once every 15 seconds, and only on polls that
                // return logs. Refresh failures are ignored.
                if (now - _lastLogPollBalanceRefreshMs > 15000)
                {
                    _lastLogPollBalanceRefreshMs = now;
                    // 发现日志时再刷新余额摘要。
                    try { await _account.RefreshBalanceAsync().ConfigureAwait(false); }
                    catch {}
                }
            }
        }

        async Task<Dictionary<string, object>> InvokeCodexThreadDeleteAsync(CdpClient client, int contextId, string threadId, string phase, bool absent)
        {
            // If the page has no delete module, the result is a rejection object instead of a
            // script error, and the checks below turn it into an exception carrying that message.
            var expression = "window.__codexLauncherThreadDeleteV2 ? window.__codexLauncherThreadDeleteV2.nativeDelete(" +
                _json.Serialize(threadId) + "," + _json.Serialize(phase) + "," + (absent ? "true" : "false") +
                ") : Promise.resolve({ok:false,error:'删除模块尚未就绪，请重新连接 Codex。'})";
            var args = new Dictionary<string, object>();
            args.Add("expression", expression);
            args.Add("awaitPromise", true);
            args.Add("returnByValue", true);
            if (contextId > 0) args["contextId"] = contextId;
            // The request waits up to 120000 ms because the promise is awaited inside the page.
            var evaluated = await client.SendAsync("Runtime.evaluate", args, 120000).ConfigureAwait(false);
            var response = evaluated.ContainsKey("result") ? evaluated["result"] as Dictionary<string, object> : null;
            var valueResult = response != null && response.ContainsKey("result") ? response["result"] as Dictionary<string, object> : null;
            var deleteResult = valueResult != null && valueResult.ContainsKey("value") ? valueResult["value"] as Dictionary<string, object> : null;
            // Anything other than a truthy ok, including a missing or malformed reply, is treated
            // as a failed delete.
            if (deleteResult == null || !deleteResult.ContainsKey("ok") || !Convert.ToBoolean(deleteResult["ok"]))
                throw new InvalidOperationException((deleteResult != null && deleteResult.ContainsKey("error"))
                    ? Convert.ToString(deleteResult["error"]) : "Codex 未确认删除，请重试。");
            return deleteResult;
        }

        /// <summary>
        /// Returns a result dictionary instead of throwing: "ok" is true on success; on failure it
        /// carries "nativeDeleted" so callers can tell whether the conversation itself is already
        /// gone even though local cleanup failed.
        /// </summary>
        public async Task<Dictionary<string, object>> DeleteNativeThreadAsync(CdpClient client, int contextId, string rawId) {
            var threadId = "";
            var nativeDeleted = false;
            // Each stage updates this label so a failure message and diagnostic name the stage
            // that broke.
            var step = "准备删除";
            try {
                threadId = ConversationDeletionService.NormalizeId(rawId);
                var homeOverride = Environment.GetEnvironmentVariable("CODEXLINK_TEST_CODEX_HOME");
                var codexHome = string.IsNullOrWhiteSpace(homeOverride) ? AILink.Paths.ConfigHome("codex") : homeOverride;
                var deletion = new ConversationDeletionService(codexHome);
                ConversationOperationLease lease = null;
                try {
                    lease = await Task.Run(() => deletion.AcquireOperation()).ConfigureAwait(false);
                    step = "读取本地记录";
                    var paths = await Task.Run(() => deletion.CapturePaths(threadId)).ConfigureAwait(false);
                    step = "停止对话写入";
                    var prepare = await RequestNativeThreadDeletionAsync(client, contextId, threadId, "prepare", false).ConfigureAwait(false);
                    step = "收集关联文件";
                    await Task.Run(() => deletion.MarkDeleted(threadId, paths)).ConfigureAwait(false);
                    // Replaces the snapshot list with a fresh collection taken after the page
                    // stopped writing, so files created meanwhile are included.
                    paths = await Task.Run(() => deletion.CapturePaths(threadId)).ConfigureAwait(false);
                    await Task.Run(() => paths.AddRange(deletion.CollectPathsFromDatabase(threadId, paths))).ConfigureAwait(false);
                    var absent = prepare.ContainsKey("absent") && Convert.ToBoolean(prepare["absent"]);

                    step = "删除 Codex 对话";
                    await RequestNativeThreadDeletionAsync(client, contextId, threadId, "finish", absent).ConfigureAwait(false);
                    // Set only after the "finish" request returns, so a later cleanup failure
                    // reports nativeDeleted as true.
                    nativeDeleted = true;
                    step = "清理本地记录和备份";
                    await Task.Run(() => { deletion.MarkDeleted(threadId, paths); deletion.PurgeLive(new HashSet<string>(new[] { threadId }, StringComparer.OrdinalIgnoreCase), true); }).ConfigureAwait(false);
                    var cleanupOk = false;
                    step = "核验清理结果";
                    // Checks up to three times, 250 ms apart (about 750 ms in total), and counts
                    // database paths plus artifacts not already in the deleted list; any nonzero
                    // count after the last try fails the step.
                    for (var attempt = 0; attempt < 3; attempt += 1) {
                        await Task.Delay(250).ConfigureAwait(false);
                        var remaining = await Task.Run(() => deletion.CollectPathsFromDatabase(threadId, paths).Count +
                            deletion.CapturePaths(threadId).Count((p) => !paths.Contains(p))).ConfigureAwait(false);
                        if (remaining == 0) { cleanupOk = true; break; }
                    }
                    if (!cleanupOk) throw new IOException("记录仍在写入，请稍后重试清理。");
                    await Task.Run(() => deletion.MarkCompleted(threadId)).ConfigureAwait(false);
                } finally { if (lease != null) lease.Dispose(); }
                var markJs = "window.__codexLauncherThreadDeleteV2 && window.__codexLauncherThreadDeleteV2.markDeleted(" + _json.Serialize(threadId) + ");";
                var clients = AdditionalPageClients().Concat(new[] { _client }).Where((p) => p != null).Distinct();
                // Marking is best effort; an unreachable page must not turn a completed deletion
                // into a failure.
                foreach (var page in clients) { try { await page.EvaluateAsync(markJs).ConfigureAwait(false); } catch { } }
                _log("对话记录已永久删除并完成本地清理。", "ok");
                WriteDeletionDiagnostic(threadId, "完成", null);
                return new Dictionary<string, object> { { "ok", true }, { "threadId", threadId } };
            } catch (Exception ex) {
                _log("删除对话未完成（" + step + "）：" + ex.Message, "error");
                WriteDeletionDiagnostic(threadId, step, ex);
                var code = (uint)ex.HResult;
                // 0x80070020 and 0x80070021 are the HRESULT forms of the Win32 sharing and lock
                // violations, shown as a "file in use" message.
                var message = code == 0x80070020 || code == 0x80070021 ? "本地记录仍被其他程序占用，请稍后重试。" : step + "未完成：" + PublicMessageSanitizer.ToChinese(ex.Message);
                return new Dictionary<string, object> { { "ok", false }, { "threadId", threadId }, { "nativeDeleted", nativeDeleted }, { "message", message }, { "error", ex.Message } };
            }
        }
    

        /// <summary>A delay that ends quietly, without an exception, when the token is cancelled.</summary>
        private static async Task DelayOrCancel(TimeSpan delay, CancellationToken token)
        {
            try { await Task.Delay(delay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        /// <summary>The value as a JavaScript string literal.</summary>
        private static string JavaScriptString(string value)
        {
            return new JavaScriptSerializer().Serialize(value ?? "");
        }

        /// <summary>
        /// Refreshes the page bridge in the primary page and the additional pages: a document
        /// loaded before the overlay was registered for new documents (or one whose overlay was
        /// lost) gets the overlay script evaluated now. The script then calls the binding itself.
        /// </summary>
        private async Task WriteConnectionScriptAsync()
        {
            var script = _injectScript;
            if (string.IsNullOrEmpty(script)) return;
            var source = "if(!window.__codexLinkForceMount){" + script + "\n}";
            var targets = new List<CdpClient>();
            var primary = _client;
            if (primary != null) targets.Add(primary);
            targets.AddRange(AdditionalPageClients());
            foreach (var item in targets)
            {
                if (item == null || item.IsClosed) continue;
                await item.EvaluateAsync(source, null, CancellationToken.None, 8000).ConfigureAwait(false);
            }
        }
}
}
