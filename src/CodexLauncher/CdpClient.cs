using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexLauncher
{
    /// <summary>
    /// Chrome DevTools Protocol client for one Codex renderer page: sends commands and hands
    /// Runtime.bindingCalled and the network events the injector reads to its handlers.
    /// </summary>
    internal sealed class CdpClient : IDisposable
    {
        public const string BindingName = "__codexLinkBridge";

        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        private readonly object _pendingGate = new object();
        private readonly Dictionary<long, TaskCompletionSource<Dictionary<string, object>>> _pending =
            new Dictionary<long, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private long _nextId;
        private volatile bool _closed;

        /// <summary>client, binding name, payload, execution context id of the calling page.</summary>
        public Action<CdpClient, string, string, int> OnBindingCalled;
        /// <summary>Network.requestWillBeSent / Network.loadingFinished (method + params).</summary>
        public Action<string, Dictionary<string, object>> OnNetworkEvent;

        public bool IsClosed { get { return _closed || _ws.State != WebSocketState.Open; } }

        private CdpClient() { }

        public static async Task<CdpClient> ConnectAsync(string ws, CancellationToken token)
        {
            var client = new CdpClient();
            try
            {
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // A target that accepts TCP but never answers the upgrade must not hold the
                    // maintenance loop.
                    linked.CancelAfter(TimeSpan.FromSeconds(10));
                    await client._ws.ConnectAsync(new Uri(ws), linked.Token).ConfigureAwait(false);
                }
            }
            catch
            {
                client.Dispose();
                throw;
            }
            _ = Task.Run(() => client.ReceiveLoop());
            return client;
        }

        /// <summary>True when the page still answers a trivial command within two seconds.</summary>
        public async Task<bool> TryPingAsync(CancellationToken token)
        {
            if (IsClosed) return false;
            try
            {
                var result = await SendAsync("Runtime.evaluate", new Dictionary<string, object> { ["expression"] = "1", ["returnByValue"] = true }, token, 2000).ConfigureAwait(false);
                return result != null;
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        public Task<Dictionary<string, object>> SendAsync(string method, Dictionary<string, object> parameters, int timeoutMs)
        {
            return SendAsync(method, parameters, CancellationToken.None, timeoutMs);
        }

        /// <summary>Sends a command and returns its result object; a protocol error throws.</summary>
        public async Task<Dictionary<string, object>> SendAsync(string method, Dictionary<string, object> parameters, CancellationToken token, int timeoutMs = 15000)
        {
            if (IsClosed) throw new IOException("CDP 连接已关闭: " + method);
            long id = Interlocked.Increment(ref _nextId);
            var reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is registered before the message goes out, so an early reply finds it.
            lock (_pendingGate) { _pending[id] = reply; }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(new Dictionary<string, object>
                {
                    ["id"] = id,
                    ["method"] = method,
                    ["params"] = parameters ?? new Dictionary<string, object>()
                }));
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, _cts.Token))
                {
                    timeout.CancelAfter(timeoutMs);
                    // ClientWebSocket allows one send at a time.
                    await _sendGate.WaitAsync(timeout.Token).ConfigureAwait(false);
                    try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, timeout.Token).ConfigureAwait(false); }
                    finally { _sendGate.Release(); }
                    using (timeout.Token.Register(() => reply.TrySetCanceled()))
                    {
                        return await reply.Task.ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Not the caller's cancel: either the connection went away or the time ran out.
                if (_cts.IsCancellationRequested) throw new IOException("CDP 连接已关闭: " + method);
                throw new TimeoutException("CDP 超时: " + method);
            }
            finally
            {
                lock (_pendingGate) { _pending.Remove(id); }
            }
        }

        public Task<Dictionary<string, object>> EvaluateAsync(string expression)
        {
            return EvaluateAsync(expression, null, CancellationToken.None, 15000);
        }

        /// <summary>
        /// Runtime.evaluate (promises awaited, value returned by value), in the given execution
        /// context or the page's main one. A script that throws raises an exception here.
        /// </summary>
        public async Task<Dictionary<string, object>> EvaluateAsync(string expression, int? contextId, CancellationToken token, int timeoutMs)
        {
            var parameters = new Dictionary<string, object>
            {
                ["expression"] = expression,
                ["awaitPromise"] = true,
                ["returnByValue"] = true
            };
            if (contextId.HasValue && contextId.Value > 0) parameters["contextId"] = contextId.Value;
            var result = await SendAsync("Runtime.evaluate", parameters, token, timeoutMs).ConfigureAwait(false);
            object details;
            if (result.TryGetValue("exceptionDetails", out details))
            {
                var map = details as Dictionary<string, object>;
                var exception = map != null && map.ContainsKey("exception") ? map["exception"] as Dictionary<string, object> : null;
                string text = exception != null && exception.ContainsKey("description") ? Convert.ToString(exception["description"])
                    : map != null && map.ContainsKey("text") ? Convert.ToString(map["text"]) : "";
                throw new InvalidOperationException("页面脚本异常: " + PublicMessageSanitizer.Sanitize(text));
            }
            return result;
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (!_cts.IsCancellationRequested && _ws.State == WebSocketState.Open)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult received;
                        do
                        {
                            received = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token).ConfigureAwait(false);
                            if (received.MessageType == WebSocketMessageType.Close) return;
                            message.Write(buffer, 0, received.Count);
                        } while (!received.EndOfMessage);
                        HandleMessage(Encoding.UTF8.GetString(message.ToArray()));
                    }
                }
            }
            catch { }
            finally
            {
                // Waiters learn about the lost page at once instead of waiting out their timeouts.
                _closed = true;
                _cts.Cancel();
            }
        }

        private void HandleMessage(string text)
        {
            Dictionary<string, object> message;
            try { message = _json.DeserializeObject(text) as Dictionary<string, object>; }
            catch { return; }
            if (message == null) return;
            if (message.ContainsKey("id"))
            {
                TaskCompletionSource<Dictionary<string, object>> reply;
                lock (_pendingGate) { _pending.TryGetValue(Convert.ToInt64(message["id"]), out reply); }
                if (reply == null) return;
                var error = message.ContainsKey("error") ? message["error"] as Dictionary<string, object> : null;
                if (error != null) reply.TrySetException(new InvalidOperationException("CDP 错误: " + Convert.ToString(error.ContainsKey("message") ? error["message"] : "")));
                else reply.TrySetResult((message.ContainsKey("result") ? message["result"] as Dictionary<string, object> : null) ?? new Dictionary<string, object>());
                return;
            }
            string method = Convert.ToString(message.ContainsKey("method") ? message["method"] : "");
            var parameters = message.ContainsKey("params") ? message["params"] as Dictionary<string, object> : null;
            try
            {
                // Handlers run on the receive loop in arrival order; they are async and return at
                // their first wait, so replies keep flowing.
                if (method == "Runtime.bindingCalled" && parameters != null)
                {
                    var handler = OnBindingCalled;
                    if (handler != null) handler(this, Convert.ToString(parameters.ContainsKey("name") ? parameters["name"] : ""),
                        Convert.ToString(parameters.ContainsKey("payload") ? parameters["payload"] : ""),
                        parameters.ContainsKey("executionContextId") ? Convert.ToInt32(parameters["executionContextId"]) : 0);
                }
                else if (method == "Network.requestWillBeSent" || method == "Network.loadingFinished")
                {
                    var handler = OnNetworkEvent;
                    if (handler != null) handler(method, parameters);
                }
            }
            catch { }
        }

        public void Dispose()
        {
            _closed = true;
            try { _cts.Cancel(); } catch { }
            try { _ws.Abort(); } catch { }
            try { _ws.Dispose(); } catch { }
        }
    }
}
