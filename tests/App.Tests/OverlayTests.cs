using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;
using CodexLauncher;
using static App.Tests.ChromiumHost;

namespace App.Tests
{
    /// <summary>The Codex and Claude overlays injected over CDP into the desktop stand-in page in headless Chromium.</summary>
    public sealed class OverlayTests : IDisposable
    {
        // The first of the stand-in's seeded threads is the open one; the session file belongs to it.
        private const string Thread = "019a0c61-7d1f-7c3e-9b7a-2f4d5e6a7b81";
        /// <summary>
        /// This second seeded thread has no session file.
        /// </summary>
        private const string Other = "019a0c61-8e2a-7d4f-8c8b-3a5e6f7a8b92";
        /// <summary>
        /// This asks the desktop worker for its thread list through the page's bridge and returns
        /// the body text.
        /// </summary>
        private const string ThreadList = "window.electronBridge.sendWorkerMessageFromView('desktop',{type:'fetch',method:'GET',url:'/threads'}).then(r => r.body)";
        private static readonly string[] Variables = { "AILINK_TEST_APPDATA", "CODEXLINK_TEST_APPDATA", "CLAUDELINK_TEST_APPDATA", "CODEXLINK_TEST_CODEX_HOME" };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "overlay-tests-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _log = new List<string>();

        public OverlayTests()
        {
            foreach (var name in Variables) _saved[name] = Environment.GetEnvironmentVariable(name);
            // The Codex home lives under the test root, beside the app data.
            string home = Path.Combine(_root, "homes", "codex");
            Environment.SetEnvironmentVariable("AILINK_TEST_APPDATA", _root);
            Environment.SetEnvironmentVariable("CODEXLINK_TEST_APPDATA", _root);
            Environment.SetEnvironmentVariable("CLAUDELINK_TEST_APPDATA", _root);
            Environment.SetEnvironmentVariable("CODEXLINK_TEST_CODEX_HOME", home);
            string sessions = Path.Combine(home, "sessions", "2026", "01", "02");
            Directory.CreateDirectory(sessions);
            // The session file holds no session_meta, so its thread is known by the id in its
            // name. Its token_count of 30000 of 200000 shows as 85% remaining.
            File.WriteAllText(Path.Combine(sessions, "rollout-2026-01-02T10-00-00-" + Thread + ".jsonl"),
                "{\"type\":\"event_msg\",\"payload\":{\"type\":\"task_started\"}}\n" +
                "{\"type\":\"event_msg\",\"payload\":{\"type\":\"token_count\",\"info\":{\"last_token_usage\":{\"total_tokens\":30000},\"model_context_window\":200000}}}\n");
        }

        public void Dispose()
        {
            foreach (var pair in _saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            try { Directory.Delete(_root, true); } catch { }
        }

        private static string Script(string profile)
        {
            // Each profile ships its own overlay script, and the tests inject that same resource.
            using (var reader = new StreamReader(AILink.Resources.ForProfile(profile, "overlay.js"))) return reader.ReadToEnd();
        }

        private CodexLauncher.CdpInjectorService Codex(AccountService account)
        {
            // The injector's log callback can run off the test thread, so lines are collected
            // under a lock.
            var service = new CodexLauncher.CdpInjectorService(account, (text, kind) => { lock (_log) _log.Add(text); });
            service.SetInjectScript(Script("codex"));
            return service;
        }

        private AccountService Account() { return new AccountService(Path.Combine(_root, "session.dat"), false); }

        [Fact]
        public async Task CodexOverlayConnectsShowsBalanceAndContextFromSessionFile()
        {
            using (var chrome = new ChromiumHost())
            using (var page = await chrome.ConnectPageAsync())
            using (var relay = new RelayStub())
            {
                var account = Account();
                var service = Codex(account);
                await service.StartAsync(chrome.Port);
                try
                {
                    // If the wait fails, the message is the injector's last connection error.
                    Assert.True(await service.WaitUntilReadyAsync(15000), service.LastConnectionError);
                    Assert.Equal("已连接", service.Status);
                    string balance = "document.querySelector('#codex-link-overlay .codex-link-balance')?.textContent";
                    // Before login, the balance shows a placeholder.
                    await WaitForAsync(page, balance, "余额 $--");
                    // Logging in pushes the account's balance (quota 6170000 at 500000 per $1).
                    await account.LoginAsync(relay.BaseUrl, "demo", "demo-pass");
                    await WaitForAsync(page, balance, "余额 $12.34");
                    // read-context for the open thread: 30000 of 200000 tokens used.
                    var context = await WaitForAsync(page, "[...document.querySelectorAll('#codex-link-overlay .codex-link-context')].map(n => n.textContent + '|' + n.title)", "上下文剩余 85%");
                    Assert.Contains("30,000 / 200,000", context);
                    // Another thread without a session file reads as pending, and the page's one
                    // request gets one answer (the page is not driven through two sockets).
                    await ValueAsync(page, "(f => { window.answers = 0; window.__codexLinkResponse = r => { window.answers++; window.last = r; f(r); }; })(window.__codexLinkResponse)");
                    await ValueAsync(page, "document.querySelector('[data-thread-id=\"" + Other + "\"]').click()");
                    await WaitForAsync(page, "document.querySelector('#codex-link-overlay .codex-link-context').textContent", "上下文 --");
                    // The pause gives a late second answer time to be counted before the check.
                    await Task.Delay(300);
                    Assert.Equal("1", await ValueAsync(page, "window.answers"));
                    // Back on the open thread, its ready snapshot is not marked as failed.
                    await ValueAsync(page, "document.querySelector('[data-thread-id=\"" + Thread + "\"]').click()");
                    await WaitForAsync(page, "document.querySelector('#codex-link-overlay .codex-link-context').textContent", "上下文剩余 85%");
                    Assert.Equal("null", await ValueAsync(page, "window.last.result.ok"));
                }
                finally { await service.StopAsync(); }
                // Once stopped, the status reads as not connected.
                Assert.Equal("未连接", service.Status);
            }
        }

        [Fact]
        public async Task CodexDeleteButtonRemovesTheThreadFromTheDesktopWorker()
        {
            using (var chrome = new ChromiumHost())
            using (var page = await chrome.ConnectPageAsync())
            {
                var service = Codex(Account());
                await service.StartAsync(chrome.Port);
                try
                {
                    Assert.True(await service.WaitUntilReadyAsync(15000), service.LastConnectionError);
                    string button = "document.querySelector('[data-thread-id=\"" + Other + "\"] .codex-link-delete')";
                    await WaitForAsync(page, button + "?.textContent", "删除");
                    // The first click only asks for confirmation; the second, inside its 3 s window, deletes.
                    Assert.Equal("[\"确认删除\",true,\"删除中…\"]", await ValueAsync(page, "(async b => { b.click(); const armed = b.textContent, kept = (await " + ThreadList + ").includes('" + Other + "'); b.click(); return [armed, kept, b.textContent]; })(" + button + ")"));
                    // The wait ends when two sidebar rows remain and the button is gone.
                    await WaitForAsync(page, "document.querySelectorAll('[data-app-action-sidebar-thread-row]').length + ':' + (" + button + "?.textContent ?? 'gone')", "2:gone");
                    var list = await ValueAsync(page, ThreadList);
                    Assert.DoesNotContain(Other, list);
                    Assert.Contains(Thread, list);
                    // The worker answers 404 for the deleted thread, whose id is encoded into the
                    // URL.
                    Assert.Contains("404", await ValueAsync(page, "window.electronBridge.sendWorkerMessageFromView('desktop',{type:'fetch',method:'GET',url:'/threads/" + ThreadIdEncoding.EncodeThreadId(Other) + "'}).then(r => r.status)"));
                }
                finally { await service.StopAsync(); }
            }
        }

        [Fact]
        public async Task DeleteNativeThreadRemovesTheWorkerThreadAndItsLocalRecords()
        {
            // The rollout for Other carries its id in the name and holds only session_meta; the
            // deletion must remove it.
            string rollout = Path.Combine(Environment.GetEnvironmentVariable("CODEXLINK_TEST_CODEX_HOME"), "sessions", "2026", "01", "02", "rollout-2026-01-02T11-00-00-" + Other + ".jsonl");
            File.WriteAllText(rollout, "{\"type\":\"session_meta\",\"payload\":{\"id\":\"" + Other + "\"}}\n");
            using (var chrome = new ChromiumHost())
            using (var page = await chrome.ConnectPageAsync())
            {
                // The page's execution context id, as the binding call reports it.
                var context = new TaskCompletionSource<int>();
                page.OnBindingCalled = (client, name, payload, id) => context.TrySetResult(id);
                await page.SendAsync("Runtime.addBinding", new Dictionary<string, object> { ["name"] = CdpClient.BindingName }, 5000);
                // Calling the binding once from the page makes the execution context id arrive.
                await ValueAsync(page, "window." + CdpClient.BindingName + "('')");
                // The Codex page's own injector, connected: its diagnostics (no level) stay off the page, its user lines reach it.
                var logs = new List<Dictionary<string, object>>();
                var codexPage = new CodexPage(Account()) { Post = json => { var message = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json); if ((string)message["type"] == "log") lock (logs) logs.Add(message); } };
                // The private _injector is read through reflection, so the test drives the same
                // injector whose logs the page forwards.
                var service = (CodexLauncher.CdpInjectorService)typeof(CodexPage).GetField("_injector", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(codexPage);
                service.SetInjectScript(Script("codex"));
                await service.StartAsync(chrome.Port);
                Dictionary<string, object> result;
                try
                {
                    Assert.True(await service.WaitUntilReadyAsync(15000), service.LastConnectionError);
                    await Task.Delay(1000); // a connected pass every 400 ms logs its bridge refresh
                    result = await service.DeleteNativeThreadAsync(page, await context.Task, Other);
                }
                finally { await service.StopAsync(); }
                Assert.True((bool)result["ok"], Convert.ToString(result.ContainsKey("error") ? result["error"] : null));
                // Exactly one line reaches the page, the success message at level "ok".
                lock (logs) Assert.Equal(new[] { "ok:对话记录已永久删除并完成本地清理。" }, logs.Select(log => log["level"] + ":" + log["text"]));
                Assert.False(File.Exists(rollout));
                var list = await ValueAsync(page, ThreadList);
                Assert.DoesNotContain(Other, list);
                Assert.Contains(Thread, list);
            }
        }

        [Fact]
        public async Task ClaudeOverlayShowsBadgeAndAnswersBalanceAndContext()
        {
            using (var chrome = new ChromiumHost("?app=claude"))
            using (var page = await chrome.ConnectPageAsync())
            using (var relay = new RelayStub())
            {
                var account = Account();
                // Logging in before the start means the first balance already shows $12.34.
                await account.LoginAsync(relay.BaseUrl, "demo", "demo-pass");
                var service = new ClaudeLauncher.CdpInjectorService(account, (text, kind) => { lock (_log) _log.Add(text); });
                service.SetInjectScript(Script("claude"));
                await service.StartAsync(chrome.Port);
                try
                {
                    await WaitForAsync(page, "document.querySelector('#codex-launcher-balance-overlay .codex-launcher-balance')?.textContent", "余额 $12.34");
                    await WaitForAsync(page, "document.querySelector('#codex-launcher-balance-overlay .codex-launcher-context')?.textContent", "上下文剩余 85%");
                    // Each request is registered in __codexLauncherPending under its path, used as
                    // the id, and then sent through the bridge; the reply resolves that promise.
                    // Every request names the open Thread.
                    Func<string, string> ask = path => "new Promise(r => { window.__codexLauncherPending['" + path + "'] = r; window.__codexLauncherBridge(JSON.stringify({id:'" + path + "',path:'" + path + "',payload:{threadId:'" + Thread + "'}})); })";
                    var balance = await ValueAsync(page, ask("/balance/get"));
                    Assert.Contains("\"loggedIn\":true", balance);
                    Assert.Contains("\"balanceText\":\"$12.34\"", balance);
                    var context = await ValueAsync(page, ask("/context/get"));
                    Assert.Contains("\"usedTokens\":30000", context);
                    Assert.Contains("\"contextWindow\":200000", context);
                    // An unknown path is answered with an unknown_path error.
                    Assert.Contains("unknown_path", await ValueAsync(page, ask("/nothing")));
                    // Deleting scrubs the id from the global state: as a later key, a string value and array items.
                    string state = Path.Combine(_root, "homes", "codex", ".codex-global-state.json");
                    // Thread appears as a later key, as a value and inside arrays between other
                    // ids. After the delete none of these may remain, and the file must still
                    // parse, so no dangling commas can be left.
                    File.WriteAllText(state, "{\"titles\":{\"a\":\"A\",\"" + Thread + "\":\"T\"},\"active\":\"" + Thread + "\",\"pinned\":[\"" + Thread + "\",\"a\"],\"order\":[\"a\",\"" + Thread + "\",\"b\"]}");
                    Assert.Contains("\"ok\":true", await ValueAsync(page, ask("/thread/delete")));
                    string scrubbed = File.ReadAllText(state);
                    Assert.DoesNotContain(Thread, scrubbed);
                    Assert.NotNull(new JavaScriptSerializer().DeserializeObject(scrubbed));
                }
                finally { await service.StopAsync(); }
            }
        }

        /// <summary>
        /// This builds a target list shaped like the one the CDP endpoint returns.
        /// </summary>
        private static string Targets(params string[] rows)
        {
            return "[" + string.Join(",", rows) + "]";
        }

        private static string Target(string type, string url, string title, string ws)
        {
            // A null ws leaves webSocketDebuggerUrl out, as for a target without a socket.
            return "{\"type\":\"" + type + "\",\"url\":\"" + url + "\",\"title\":\"" + title + "\"" + (ws == null ? "" : ",\"webSocketDebuggerUrl\":\"" + ws + "\"") + "}";
        }

        /// <summary>
        /// The main renderer wins over blank pages and the avatar overlay. DevTools pages and
        /// service workers never count, and a page without a socket or with a non-ws one is
        /// skipped. Blank or unrelated web pages give null, the chatgpt.com/codex page is accepted,
        /// and unparsable text gives null.
        /// </summary>
        public static IEnumerable<object[]> PageLists()
        {
            string main = Target("page", "file:///C:/Program%20Files/Codex/resources/app/index.html", "Codex", "ws://127.0.0.1:9229/devtools/page/MAIN");
            yield return new object[] { Targets(Target("page", "about:blank", "", "ws://x/blank"), main, Target("page", "app://-/avatar-overlay/index.html", "avatar-overlay", "ws://x/avatar")), "ws://127.0.0.1:9229/devtools/page/MAIN" };
            yield return new object[] { Targets(Target("page", "devtools://devtools/bundled/inspector.html?codex", "DevTools - Codex", "ws://x/devtools"), Target("service_worker", "file:///index.html", "Codex", "ws://x/worker")), null };
            yield return new object[] { Targets(Target("page", "file:///index.html", "Codex", null), Target("page", "file:///index.html", "Codex", "http://x/not-a-socket")), null };
            yield return new object[] { Targets(Target("page", "about:blank", "", "ws://x/blank")), null };
            yield return new object[] { Targets(Target("page", "https://example.invalid/", "Settings", "ws://x/web")), null };
            yield return new object[] { Targets(Target("page", "https://chatgpt.com/codex", "Codex", "ws://x/web")), "ws://x/web" };
            yield return new object[] { "not json", null };
        }

        [Theory]
        [MemberData(nameof(PageLists))]
        public void PageSelectorPicksTheAppRenderer(string json, string expected)
        {
            // The Codex and Claude selectors must agree on every list.
            Assert.Equal(expected, CodexLauncher.CdpInjectorService.SelectCodexPageWebSocket(json));
            Assert.Equal(expected, ClaudeLauncher.CdpInjectorService.SelectCodexPageWebSocket(json));
        }

        [Fact]
        public void PageListKeepsEveryAppRendererButNotOverlaysOrBlankPages()
        {
            string json = Targets(Target("page", "app://-/index.html", "Codex", "ws://x/one"), Target("page", "app://-/index.html?window=2", "Codex", "ws://x/two"),
                Target("page", "app://-/index.html", "Codex", "ws://x/one"), Target("page", "app://-/avatar-overlay/index.html", "avatar-overlay", "ws://x/avatar"),
                Target("page", "about:blank", "", "ws://x/blank"));
            // A repeated socket is kept once, in first-seen order. A window that differs only by
            // its query is a separate renderer.
            Assert.Equal(new[] { "ws://x/one", "ws://x/two" }, CodexLauncher.CdpInjectorService.SelectCodexPageWebSockets(json));
        }
    }
}
