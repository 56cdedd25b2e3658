using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CodexLauncher
{
    internal sealed class AccountState
    {
        public bool LoggedIn;
        public string BaseUrl = "";
        public string UserId = "";
        public string AuthSessionId = "";
        public string Username = "";
        public string BalanceText = "$--";
    }

    /// <summary>The relay-site account that every module shares.</summary>
    internal class AccountService
    {
        public event Action Changed;
        public AccountState State { get; private set; } = new AccountState();

        public AccountService(string sessionPath, bool legacy) { }

        /// <summary>Logs in with user name and password against the site at baseUrl.</summary>
        public Task LoginAsync(string baseUrl, string username, string password) { throw new NotImplementedException(); }
        /// <summary>Forgets the session, in memory and in the session file.</summary>
        public void Logout() { throw new NotImplementedException(); }
        public Task<Dictionary<string, object>> RequestJsonAsync(string method, string path, object body = null) { throw new NotImplementedException(); }
        public Task<List<Dictionary<string, object>>> PollRecentUsageLogsAsync(int seconds) { throw new NotImplementedException(); }
        public Task RefreshBalanceAsync() { throw new NotImplementedException(); }
        public Task<Dictionary<string, object>> ResolveUsageAsync(Dictionary<string, object> body) { throw new NotImplementedException(); }
        public Dictionary<string, object> ToPublicData() { throw new NotImplementedException(); }
    }
}
