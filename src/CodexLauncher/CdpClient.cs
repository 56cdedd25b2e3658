using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CodexLauncher
{
    /// <summary>Chrome DevTools Protocol client for the Codex renderer pages.</summary>
    internal sealed class CdpClient : IDisposable
    {
        public const string BindingName = "__codexLinkBridge";
        public bool IsClosed { get { throw new NotImplementedException(); } }
        public Action<CdpClient, string, string, int> OnBindingCalled;
        public Action<string, Dictionary<string, object>> OnNetworkEvent;

        public static Task<CdpClient> ConnectAsync(string ws, CancellationToken token) { throw new NotImplementedException(); }
        public Task<bool> TryPingAsync(CancellationToken token) { throw new NotImplementedException(); }
        public Task<Dictionary<string, object>> SendAsync(string method, Dictionary<string, object> parameters, CancellationToken token, int timeoutMs = 15000) { throw new NotImplementedException(); }
        public Task<Dictionary<string, object>> SendAsync(string method, Dictionary<string, object> parameters, int timeoutMs) { throw new NotImplementedException(); }
        public Task<Dictionary<string, object>> EvaluateAsync(string expression) { throw new NotImplementedException(); }
        public Task<Dictionary<string, object>> EvaluateAsync(string expression, int? contextId, CancellationToken token, int timeoutMs) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
