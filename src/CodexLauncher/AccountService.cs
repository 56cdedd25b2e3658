using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ZCodeLink;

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
        /// <summary>The site's session cookie; kept only in memory and in the protected session file.</summary>
        public string SessionCookie = "";
    }

    /// <summary>The relay-site account that every module shares.</summary>
    internal class AccountService
    {
        private static readonly double QuotaPerUnit = new LauncherSettings().QuotaPerUnit;
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object _gate = new object();
        private readonly string _sessionPath;
        private readonly bool _keepBackup;

        public event Action Changed;
        public AccountState State { get; private set; } = new AccountState();

        /// <summary>
        /// Reads back the session saved in sessionPath (DPAPI-protected). keepBackup: each save keeps
        /// the previous session file as "session.dat.bak" beside it, for SessionRecovery after an
        /// interrupted save; the main program's shared account passes true, the stand-alone ZCode
        /// program false (its save still goes through "session.dat.tmp").
        /// </summary>
        public AccountService(string sessionPath, bool keepBackup)
        {
            _sessionPath = sessionPath;
            _keepBackup = keepBackup;
            try
            {
                if (File.Exists(sessionPath))
                {
                    var saved = _json.Deserialize<AccountState>(DpapiStore.Unprotect(File.ReadAllText(sessionPath, Encoding.UTF8)));
                    // A session without its cookie or user cannot call the site, so it reads as logged out.
                    if (saved != null && saved.LoggedIn && !string.IsNullOrWhiteSpace(saved.SessionCookie) && !string.IsNullOrWhiteSpace(saved.UserId)) State = saved;
                }
            }
            catch { }
        }

        /// <summary>Logs in with user name and password against the site at baseUrl.</summary>
        public async Task LoginAsync(string baseUrl, string username, string password)
        {
            Uri origin;
            if (!Uri.TryCreate((baseUrl ?? "").Trim().TrimEnd('/'), UriKind.Absolute, out origin) || (origin.Scheme != Uri.UriSchemeHttps && origin.Scheme != Uri.UriSchemeHttp))
                throw new InvalidOperationException("中转站地址无效。");
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) throw new InvalidOperationException("请输入用户名和密码。");
            var login = new AccountState { BaseUrl = origin.AbsoluteUri.TrimEnd('/') };
            var body = new Dictionary<string, object> { { "username", username.Trim() }, { "password", password } };
            Dictionary<string, object> user = await SendAsync(login, "POST", "/api/user/login", body).ConfigureAwait(false);
            if (string.IsNullOrEmpty(login.SessionCookie)) throw new InvalidOperationException("中转站没有返回登录会话。");
            login.UserId = Convert.ToString(user.ContainsKey("id") ? user["id"] : "", CultureInfo.InvariantCulture);
            login.Username = Convert.ToString(user.ContainsKey("username") ? user["username"] : username.Trim());
            Dictionary<string, object> self = await SendAsync(login, "GET", "/api/user/self", null).ConfigureAwait(false);
            login.BalanceText = FormatMoney(self, "0.00");
            login.AuthSessionId = Guid.NewGuid().ToString("N");
            login.LoggedIn = true;
            lock (_gate)
            {
                State = login;
                Save();
            }
            OnChanged();
        }

        /// <summary>Forgets the session, in memory and in the session file.</summary>
        public void Logout()
        {
            lock (_gate)
            {
                State = new AccountState();
                // The leftovers go too, so SessionRecovery cannot bring the session back.
                foreach (string path in new[] { _sessionPath, _sessionPath + ".tmp", _sessionPath + ".bak" })
                {
                    try { if (File.Exists(path)) File.Delete(path); } catch { }
                }
            }
            OnChanged();
        }

        public Task<Dictionary<string, object>> RequestJsonAsync(string method, string path, object body = null)
        {
            AccountState state = State;
            if (!state.LoggedIn) throw new InvalidOperationException("请先登录。");
            return SendAsync(state, method, path, body);
        }

        /// <summary>Usage logs of the last seconds, newest first, in the form the overlays read.</summary>
        public async Task<List<Dictionary<string, object>>> PollRecentUsageLogsAsync(int seconds)
        {
            long since = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds;
            Dictionary<string, object> page = await RequestJsonAsync("GET", "/api/log/self?p=1&page_size=50&type=2&start_timestamp=" + since).ConfigureAwait(false);
            object items = page.ContainsKey("items") ? page["items"] : page.ContainsKey("value") ? page["value"] : null;
            string balanceText = State.BalanceText ?? "$--";
            var logs = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> row in (items as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>())
            {
                long input = GetLong(row, "prompt_tokens"), output = GetLong(row, "completion_tokens");
                logs.Add(new Dictionary<string, object>
                {
                    { "id", Convert.ToString(row.ContainsKey("id") ? row["id"] : "", CultureInfo.InvariantCulture) },
                    { "created_at", GetLong(row, "created_at") },
                    { "model", Convert.ToString(row.ContainsKey("model_name") ? row["model_name"] : "") },
                    { "inputTokens", input },
                    { "outputTokens", output },
                    { "totalTokens", input + output },
                    { "quota", GetLong(row, "quota") },
                    { "costText", FormatMoney(row, "0.00##") },
                    { "balanceText", balanceText }
                });
            }
            return logs;
        }

        public async Task RefreshBalanceAsync()
        {
            AccountState state = State;
            if (!state.LoggedIn) return;
            Dictionary<string, object> self = await RequestJsonAsync("GET", "/api/user/self").ConfigureAwait(false);
            lock (_gate)
            {
                // A logout or new login during the request leaves the newer state alone.
                if (!ReferenceEquals(state, State)) return;
                state.BalanceText = FormatMoney(self, "0.00");
                Save();
            }
            OnChanged();
        }

        /// <summary>
        /// Settles one request of the tool: body may carry "model" and "usage" (input_tokens,
        /// output_tokens); the newest usage log of the last 240 s that matches gives the cost.
        /// Without a match the cost is still pending (costReady false).
        /// </summary>
        public async Task<Dictionary<string, object>> ResolveUsageAsync(Dictionary<string, object> body)
        {
            string model = Convert.ToString(body != null && body.ContainsKey("model") ? body["model"] : "");
            var usage = body != null && body.ContainsKey("usage") ? body["usage"] as Dictionary<string, object> : null;
            long input = GetLong(usage, "input_tokens"), output = GetLong(usage, "output_tokens");
            foreach (Dictionary<string, object> log in await PollRecentUsageLogsAsync(240).ConfigureAwait(false))
            {
                if (model.Length > 0 && !string.Equals(model, Convert.ToString(log["model"]), StringComparison.OrdinalIgnoreCase)) continue;
                if ((input > 0 && input != GetLong(log, "inputTokens")) || (output > 0 && output != GetLong(log, "outputTokens"))) continue;
                try { await RefreshBalanceAsync().ConfigureAwait(false); } catch { }
                return new Dictionary<string, object>
                {
                    { "costText", log["costText"] }, { "balanceText", State.BalanceText ?? "$--" }, { "costReady", true }, { "logId", log["id"] }
                };
            }
            return new Dictionary<string, object> { { "costText", "结算中…" }, { "balanceText", State.BalanceText ?? "$--" }, { "costReady", false } };
        }

        public Dictionary<string, object> ToPublicData()
        {
            AccountState state = State;
            return new Dictionary<string, object>
            {
                { "loggedIn", state.LoggedIn },
                { "username", state.Username ?? "" },
                { "userId", state.UserId ?? "" },
                { "baseUrl", state.BaseUrl ?? "" },
                { "balanceText", state.BalanceText ?? "$--" }
            };
        }

        /// <summary>
        /// One call in the site's {success, message, data} envelope, with the session of state; a
        /// login answer's session cookie is put into state.
        /// </summary>
        private async Task<Dictionary<string, object>> SendAsync(AccountState state, string method, string path, object body)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method), state.BaseUrl.TrimEnd('/') + path))
            {
                if (!string.IsNullOrEmpty(state.SessionCookie)) request.Headers.Add("Cookie", "session=" + state.SessionCookie);
                if (!string.IsNullOrEmpty(state.UserId)) request.Headers.Add("New-Api-User", state.UserId);
                if (body != null) request.Content = new StringContent(_json.Serialize(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> envelope = null;
                    try { envelope = _json.DeserializeObject(text) as Dictionary<string, object>; } catch (ArgumentException) { }
                    if (envelope == null || !envelope.ContainsKey("success"))
                        throw new InvalidOperationException("中转站返回异常（HTTP " + (int)response.StatusCode + "）。");
                    if (!Convert.ToBoolean(envelope["success"], CultureInfo.InvariantCulture))
                    {
                        string message = Convert.ToString(envelope.ContainsKey("message") ? envelope["message"] : "");
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "中转站请求失败（HTTP " + (int)response.StatusCode + "）。" : message);
                    }
                    IEnumerable<string> cookies;
                    if (response.Headers.TryGetValues("Set-Cookie", out cookies))
                    {
                        foreach (string cookie in cookies)
                        {
                            Match match = Regex.Match(cookie, "^\\s*session=([^;]+)");
                            if (match.Success) state.SessionCookie = match.Groups[1].Value;
                        }
                    }
                    object data = envelope.ContainsKey("data") ? envelope["data"] : null;
                    return data as Dictionary<string, object> ?? new Dictionary<string, object> { { "value", data } };
                }
            }
        }

        /// <summary>Writes session.dat.tmp, then swaps it in (keeping session.dat.bak when asked); called under _gate.</summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_sessionPath)));
            string temp = _sessionPath + ".tmp";
            File.WriteAllText(temp, DpapiStore.Protect(_json.Serialize(State)), new UTF8Encoding(false));
            if (File.Exists(_sessionPath)) File.Replace(temp, _sessionPath, _keepBackup ? _sessionPath + ".bak" : null, true);
            else File.Move(temp, _sessionPath);
        }

        private void OnChanged()
        {
            Action handler = Changed;
            if (handler != null) handler();
        }

        private static string FormatMoney(Dictionary<string, object> data, string format)
        {
            return "$" + (GetLong(data, "quota") / QuotaPerUnit).ToString(format, CultureInfo.InvariantCulture);
        }

        private static long GetLong(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null) return 0;
            try { return Convert.ToInt64(data[key], CultureInfo.InvariantCulture); } catch { return 0; }
        }
    }
}
