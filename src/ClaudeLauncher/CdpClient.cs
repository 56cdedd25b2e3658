/*
 * Wraps a WebSocket to a Chrome DevTools Protocol endpoint, matching numbered commands to their
 * replies and forwarding selected events. ConnectAsync opens the socket and starts a background
 * receive loop, so it must run before SendAsync. SendAsync registers a waiter under a fresh id,
 * writes the JSON, and waits until HandleMessage, called by the loop, completes that waiter or the
 * timeout passes. Messages without an id are routed by method name to BindingCalled or
 * NetworkEvent. _sendGate guards the id counter, the pending map and socket writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClaudeLauncher
{
    /// <summary>
    /// Chrome DevTools Protocol client: connects to webview's page WS endpoint,
    /// sends commands (e.g. Runtime.evaluate),
    /// and receives events (e.g. Runtime.bindingCalled for JS bindings).
    /// </summary>
    internal sealed class CdpClient : IDisposable
    {
        private ClientWebSocket _ws;
        private CancellationTokenSource _cts;
        private Task _recvTask;
        /// <summary>
        /// Ids start at 1 and only increase, so each outstanding command has a distinct key that
        /// its reply echoes back.
        /// </summary>
        private long _nextId = 1;
        private readonly object _sendGate = new object();
        /// <summary>
        /// An entry leaves this map when its reply arrives, when the send throws, or when the wait
        /// times out.
        /// </summary>
        private readonly Dictionary<long, TaskCompletionSource<Dictionary<string, object>>> _pending =
            new Dictionary<long, TaskCompletionSource<Dictionary<string, object>>>();
        /// <summary>
        /// MaxJsonLength is raised so that large replies and events are not rejected by the
        /// serializer's length limit.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public event Action<string, string> BindingCalled;   // name, payload
        public event Action Disconnected;

        /// <summary>Network.responseReceived / Network.loadingFinished event (method + params dict).</summary>
        public event Action<string, Dictionary<string, object>> NetworkEvent;

        public async Task ConnectAsync(string wsUrl, CancellationToken token)
        {
            _ws = new ClientWebSocket();
            // The linked source lets either the caller's token or Dispose stop the receive loop.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            await _ws.ConnectAsync(new Uri(wsUrl), _cts.Token).ConfigureAwait(false);
            _recvTask = Task.Run(() => ReceiveLoop(_cts.Token));
        }

        /// <summary>Send a CDP command and await its {id,result} reply (or timeout).</summary>
        public async Task<Dictionary<string, object>> SendAsync(string method, object parameters, int timeoutMs = 15000)
        {
            long id;
            TaskCompletionSource<Dictionary<string, object>> tcs;
            // The waiter is registered before the message is sent, so a reply that arrives
            // immediately still finds its entry.
            lock (_sendGate)
            {
                id = _nextId++;
                tcs = new TaskCompletionSource<Dictionary<string, object>>();
                _pending[id] = tcs;
            }
            var msg = new Dictionary<string, object>
            {
                { "id", id },
                { "method", method },
                { "params", parameters ?? new Dictionary<string, object>() }
            };
            string text = _json.Serialize(msg);
            byte[] buf = Encoding.UTF8.GetBytes(text);
            // The same lock keeps writes one at a time, because ClientWebSocket allows only one
            // outstanding send.
            lock (_sendGate)
            {
                try
                {
                    _ws.SendAsync(new ArraySegment<byte>(buf), WebSocketMessageType.Text, true, CancellationToken.None)
                       .GetAwaiter().GetResult();
                }
                catch { _pending.Remove(id); throw; }
            }
            var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            // On timeout the entry is removed, so a late reply finds no waiter and HandleMessage
            // drops it.
            if (done != tcs.Task)
            {
                lock (_sendGate) { _pending.Remove(id); }
                throw new TimeoutException("CDP 超时: " + method);
            }
            // Returns the whole reply message, with id and either result or error. An error reply
            // is returned, not thrown.
            return await tcs.Task.ConfigureAwait(false);
        }

        /// <summary>Evaluate an expression in the page main frame.</summary>
        public async Task EvaluateAsync(string expression)
        {
            await SendAsync("Runtime.evaluate", new Dictionary<string, object>
            {
                { "expression", expression },
                { "awaitPromise", true },
                { "returnByValue", true }
            }, 15000).ConfigureAwait(false);
        }

        private async Task ReceiveLoop(CancellationToken token)
        {
            // Frames are read in 256 KB chunks, and a larger message is assembled in the
            // MemoryStream over several reads.
            var buf = new byte[256 * 1024];
            try
            {
                while (!token.IsCancellationRequested && _ws != null && _ws.State == WebSocketState.Open)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), token).ConfigureAwait(false);
                            // A Close frame ends the loop, and the finally block then raises
                            // Disconnected.
                            if (result.MessageType == WebSocketMessageType.Close) return;
                            message.Write(buf, 0, result.Count);
                        } while (!result.EndOfMessage);

                        string text = Encoding.UTF8.GetString(message.ToArray());
                        // A handler that throws loses only its own message; the loop reads on.
                        try { HandleMessage(text); } catch { }
                    }
                }
            }
            catch { }
            finally
            {
                // The handler is copied first, so an unsubscribe between the null check and the
                // call cannot leave it null.
                var h = Disconnected;
                if (h != null) h();
            }
        }

        private void HandleMessage(string text)
        {
            object obj;
            // Text that fails to parse, or that is not a JSON object, is ignored.
            try { obj = _json.DeserializeObject(text); } catch { return; }
            var msg = obj as Dictionary<string, object>;
            if (msg == null) return;

            if (msg.ContainsKey("id"))
            {
                // The deserializer's numeric type can vary, so the id is converted to long to
                // match the dictionary key.
                long id = Convert.ToInt64(msg["id"]);
                TaskCompletionSource<Dictionary<string, object>> tcs = null;
                lock (_sendGate)
                {
                    if (_pending.TryGetValue(id, out tcs)) _pending.Remove(id);
                }
                if (tcs != null) tcs.TrySetResult(msg);
                return;
            }

            string method = msg.ContainsKey("method") ? Convert.ToString(msg["method"]) : null;
            if (method == "Runtime.bindingCalled")
            {
                var parameters = msg.ContainsKey("params") ? msg["params"] as Dictionary<string, object> : null;
                if (parameters != null)
                {
                    // A missing name or payload is passed on as an empty string.
                    string name = Convert.ToString(parameters.ContainsKey("name") ? parameters["name"] : "");
                    string payload = Convert.ToString(parameters.ContainsKey("payload") ? parameters["payload"] : "");
                    var h = BindingCalled;
                    if (h != null) h(name, payload);
                }
            }
            else if (method == "Network.responseReceived" || method == "Network.loadingFinished")
            {
                // When "params" is absent, handlers receive null.
                var parameters = msg.ContainsKey("params") ? msg["params"] as Dictionary<string, object> : null;
                var h = NetworkEvent;
                if (h != null) h(method, parameters);
            }
        }

        public void Dispose()
        {
            // Cancelling first makes the receive loop stop. Each step has its own try, so a
            // failure does not skip the later ones.
            try { if (_cts != null) _cts.Cancel(); } catch { }
            try { if (_ws != null) _ws.Dispose(); } catch { }
            try { if (_cts != null) _cts.Dispose(); } catch { }
        }
    }
}
