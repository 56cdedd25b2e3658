/*
 * Creates or reuses one relay-station API token per configured group, then returns each token with
 * its id, name, group, API key, endpoint and model list. ImportAsync runs the steps in order: it
 * checks login, confirms the account can use every target group, lists the existing tokens, reuses
 * matching ones or creates the missing ones, and lists again to resolve ids. Keys come from one
 * batch call, or from one call per id if that fails, and PickKey matches them back to tokens
 * whatever shape the response has. Each key is then given an "sk-" prefix and used to read that
 * group's model list from the /v1/models endpoint. All relay calls go through the injected account
 * service, and progress goes to the log callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Globalization;
using System.Web.Script.Serialization;
using CodexLauncher;

namespace ZCodeLink {
    internal sealed class TokenImportService {
        /// <summary>
        /// Each entry pairs a token name at index 0 with a group at index 1. The array's order sets
        /// the order of the returned list, and its length is the exact count ImportAsync requires.
        /// </summary>
        internal static readonly string[][] TokenTargets = new string[][] {
            new string[] { "E丨Gemini-1",   "E丨Gemini-1" },
            new string[] { "E丨Gemini-2",   "E丨Gemini-2" },
            new string[] { "F丨国产模型",   "F丨国产模型" },
            new string[] { "F丨国产模型-2", "F丨国产模型-2" },
            new string[] { "H丨Grok-3",     "H丨Grok-3" },
            new string[] { "H丨Grok-4",     "H丨Grok-4" },
            new string[] { "E丨Gemini-3",   "E丨Gemini-3" },
            new string[] { "F丨国产模型-3", "F丨国产模型-3" },
        };

        private const string DefaultModel = "gpt-5.6-sol";
        private const string DefaultReasoningEffort = "high";

        private readonly CodexLauncher.AccountService _account;
        /// <summary>
        /// Takes a message and a level such as "info", "ok" or "error".
        /// </summary>
        private readonly Action<string, string> _log;

        public TokenImportService(CodexLauncher.AccountService account, Action<string, string> log) {
            _account = account;
            _log = log;
        }

        // ===== Public: import into ZCode =====
        public async Task<List<Dictionary<string, object>>> ImportAsync() {
            // Login is checked before any network call is made.
            if (!_account.State.LoggedIn) throw new InvalidOperationException("请先登录后再导入 API。");
            string endpoint = ((_account.State.BaseUrl ?? "https://api.relay-station.example").TrimEnd('/')) + "/v1";

            // Groups are validated before any token is created, so a missing group stops the
            // import before it creates anything.
            await ValidateGroupsAsync().ConfigureAwait(false);

            _log("开始创建/复用 " + TokenTargets.Length + " 个分组令牌…", "info");
            List<Dictionary<string, object>> existing = await ListAllTokensAsync().ConfigureAwait(false);
            var ownedByUs = new List<string>();
            foreach (string[] t in TokenTargets) {
                string tokenName = t[0]; string group = t[1];
                Dictionary<string, object> same = FindByName(existing, tokenName);
                if (same != null) {
                    // A token with the same name is reused only if its group matches exactly and
                    // its status is 1. A missing status reads as 0 through GetLong and fails this
                    // check, which stops the whole import.
                    if (Convert.ToString(same["group"]) != group || GetLong(same, "status") != 1)
                        throw new InvalidOperationException("已有同名令牌的分组或状态不匹配，请在中转站确认：" + tokenName);
                    ownedByUs.Add(tokenName + ":reused");
                } else {
                    var payload = new Dictionary<string, object> {
                        {"name", tokenName},
                        {"expired_time", -1},
                        {"remain_quota", 0},
                        {"unlimited_quota", true},
                        {"model_limits_enabled", false},
                        {"model_limits", ""},
                        {"allow_ips", ""},
                        {"group", group},
                        {"cross_group_retry", false},
                    };
                    // The creation response is not read. Ids for both created and reused tokens
                    // come from the second listing below.
                    await _account.RequestJsonAsync("POST", "/api/token/", payload).ConfigureAwait(false);
                    ownedByUs.Add(tokenName + ":created");
                }
            }

            // Listing again gives every target its server id. A target that still cannot be found
            // stops the import.
            List<Dictionary<string, object>> refreshed = await ListAllTokensAsync().ConfigureAwait(false);
            var resolved = new List<Dictionary<string, object>>();
            var ids = new List<object>();
            foreach (string[] t in TokenTargets) {
                Dictionary<string, object> found = FindByName(refreshed, t[0]);
                if (found == null) throw new InvalidOperationException("创建后未找到令牌: " + t[0]);
                long id = GetLong(found, "id");
                // Ids are kept in the same order as resolved, which is the order the batch key
                // request sends them.
                ids.Add(id);
                resolved.Add(new Dictionary<string, object> {
                    {"id", id}, {"name", t[0]}, {"group", t[1]},
                });
            }

            _log("正在批量获取密钥…", "info");
            var body = new Dictionary<string, object> { {"ids", ids.ToArray()} };
            Dictionary<string, object> keysResponse = null;
            Exception batchError = null;
            // A failing batch call is caught rather than rethrown, so the per-id fallback runs. A
            // null response also triggers the fallback.
            try {
                keysResponse = await _account.RequestJsonAsync("POST", "/api/token/batch/keys", body).ConfigureAwait(false);
            } catch (Exception ex) { batchError = ex; }
            if (keysResponse == null) {
                _log("批量获取密钥失败，改用逐个获取：" + PublicMessageSanitizer.ToChinese((batchError == null ? "未知错误" : batchError.Message)), "info");
                var perIdKeys = new Dictionary<string, object>();
                foreach (object idObj in ids) {
                    long id = Convert.ToInt64(idObj, CultureInfo.InvariantCulture);
                    // The per-id path accepts either a "key" or a "token" field. A blank key is
                    // left out, so PickKey later returns "" for that token and the count check
                    // below throws. Errors from these calls are not caught.
                    Dictionary<string, object> item = await _account.RequestJsonAsync("POST", "/api/token/" + id + "/key").ConfigureAwait(false);
                    string key = item.ContainsKey("key") ? Convert.ToString(item["key"])
                                : item.ContainsKey("token") ? Convert.ToString(item["token"]) : "";
                    if (!string.IsNullOrWhiteSpace(key)) perIdKeys[id.ToString(CultureInfo.InvariantCulture)] = key;
                }
                keysResponse = new Dictionary<string, object> { { "keys", perIdKeys } };
            }

            // The keys container is the "keys" field, then the "value" field, and otherwise the
            // whole response. PickKey handles both dictionary and array shapes.
            object keysObj = null;
            if (keysResponse.ContainsKey("keys")) keysObj = keysResponse["keys"];
            else if (keysResponse.ContainsKey("value")) keysObj = keysResponse["value"];
            else keysObj = keysResponse;

            var imported = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> target in resolved) {
                string apiKey = PickKey(keysObj, target);
                // A bare "sk" or "sk-" counts as an empty key.
                if (string.IsNullOrWhiteSpace(apiKey) || apiKey == "sk" || apiKey == "sk-") {
                    _log("跳过空密钥: " + target["name"], "error");
                    continue;
                }
                target["key"] = NormalizeApiKey(apiKey);
                imported.Add(target);
            }
            // If any token was skipped, the import fails as a whole and no partial list is
            // returned.
            if (imported.Count != TokenTargets.Length) {
                throw new InvalidOperationException("没有拿到完整的 " + TokenTargets.Length + " 个 API 密钥，未保存令牌。");
            }

            // Models are fetched one token at a time, each with that token's own key. Any failure
            // stops the import.
            foreach (Dictionary<string, object> token in imported) {
                string tokenName = Convert.ToString(token["name"]);
                string[] configuredModels = await FetchModelsAsync(endpoint, Convert.ToString(token["key"]), tokenName).ConfigureAwait(false);
                token["models"] = AddRequiredModels(tokenName, configuredModels);
                token["endpoint"] = endpoint;
            }
            return imported;
        }

        /// <summary>
        /// Adds "grok-4.7" for the two Grok groups only and does not add it twice. For example,
        /// "H丨Grok-3" with ["a"] gives ["a","grok-4.7"], and a null list for another group gives an
        /// empty array.
        /// </summary>
        internal static string[] AddRequiredModels(string groupName, string[] models) {
            var list = new List<string>(models ?? new string[0]);
            if (groupName == "H丨Grok-3" || groupName == "H丨Grok-4") {
                if (!list.Contains("grok-4.7", StringComparer.Ordinal)) list.Add("grok-4.7");
            }
            return list.ToArray();
        }

        /// <summary>
        /// Requests pages 1 to 99 with 100 tokens per page, reading items from "items", "data" or
        /// "value". It stops on a short page or once the total is covered. With total 250, pages 1
        /// and 2 are full (200 &lt; 250), and page 3 returns 50 rows, so the loop stops. A total
        /// that cannot be parsed stays 0 and only the short-page test applies.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> ListAllTokensAsync() {
            var all = new List<Dictionary<string, object>>();
            for (int p = 1; p < 100; p++) {
                Dictionary<string, object> resp = await _account.RequestJsonAsync("GET", "/api/token/?p=" + p + "&page_size=100").ConfigureAwait(false);
                object itemsObj = resp.ContainsKey("items") ? resp["items"] : resp.ContainsKey("data") ? resp["data"] : resp.ContainsKey("value") ? resp["value"] : null;
                List<Dictionary<string, object>> page = ToDictList(itemsObj);
                all.AddRange(page);
                long total = 0;
                try { if (resp.ContainsKey("total")) total = Convert.ToInt64(resp["total"]); } catch { }
                if (page.Count < 100 || (total > 0 && p * 100L >= total)) break;
            }
            return all;
        }

        /// <summary>
        /// Returns the first item whose name matches exactly, compared ordinally and
        /// case-sensitively. Items without a name compare as "".
        /// </summary>
        private static Dictionary<string, object> FindByName(List<Dictionary<string, object>> items, string name) {
            foreach (Dictionary<string, object> d in items) {
                string n = d.ContainsKey("name") ? Convert.ToString(d["name"]) : "";
                if (string.Equals(n, name, StringComparison.Ordinal)) return d;
            }
            return null;
        }

        /// <summary>
        /// For a dictionary, it looks up the invariant id string as a key, then scans for a key
        /// equal to the id or the name, or a nested object whose "id" matches, and reads that
        /// object's "key". For an array, it returns the first element whose id or name matches,
        /// reading "key" and then "value". For example, {"12":"abc"} with token id 12 gives "abc".
        /// It returns "" when nothing matches.
        /// </summary>
        private static string PickKey(object keysObj, Dictionary<string, object> token) {
            long id = GetLong(token, "id");
            string name = Convert.ToString(token["name"]);
            var dictObj = keysObj as Dictionary<string, object>;
            if (dictObj != null) {
                string idStr = id.ToString(CultureInfo.InvariantCulture);
                if (dictObj.ContainsKey(idStr)) return Convert.ToString(dictObj[idStr]);
                if (dictObj.ContainsKey(Convert.ToString(id))) return Convert.ToString(dictObj[Convert.ToString(id)]);
                foreach (KeyValuePair<string, object> kv in dictObj) {
                    if (kv.Key == idStr || kv.Key == name) return Convert.ToString(kv.Value);
                    var inner = kv.Value as Dictionary<string, object>;
                    if (inner != null && GetLong(inner, "id") == id) return Convert.ToString(inner.ContainsKey("key") ? inner["key"] : "");
                }
            }
            var arr = keysObj as object[];
            if (arr == null && keysObj is ArrayList) arr = ((ArrayList)keysObj).ToArray();
            if (arr != null) {
                foreach (object o in arr) {
                    var obj = o as Dictionary<string, object>;
                    if (obj != null && (GetLong(obj, "id") == id ||
                        string.Equals(Convert.ToString(obj.ContainsKey("name") ? obj["name"] : ""), name, StringComparison.Ordinal)))
                        return Convert.ToString(obj.ContainsKey("key") ? obj["key"] : obj.ContainsKey("value") ? obj["value"] : "");
                }
            }
            return "";
        }

        /// <summary>
        /// The prefix check ignores case. "sk-abc" and "SK-abc" are returned unchanged, "skabc"
        /// becomes "sk-abc", and "abc" becomes "sk-abc". Null becomes "sk-", which ImportAsync
        /// never passes in because it has already skipped blank keys.
        /// </summary>
        private static string NormalizeApiKey(string value) {
            value = (value ?? "").Trim();
            if (value.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)) return value;
            if (value.StartsWith("sk", StringComparison.OrdinalIgnoreCase))
                return "sk-" + value.Substring(2).TrimStart('-');
            return "sk-" + value;
        }

        /// <summary>
        /// JavaScriptSerializer gives JSON arrays as object[], and an ArrayList is accepted as
        /// well. Non-object elements are dropped, and any other input gives an empty list.
        /// </summary>
        private static List<Dictionary<string, object>> ToDictList(object itemsObj) {
            var list = new List<Dictionary<string, object>>();
            if (itemsObj == null) return list;
            object[] arr = itemsObj as object[];
            if (arr == null && itemsObj is ArrayList) arr = ((ArrayList)itemsObj).ToArray();
            if (arr == null) return list;
            foreach (object o in arr) {
                var d = o as Dictionary<string, object>;
                if (d != null) list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Returns 0 when the key is missing, its value is null, or the value cannot be converted.
        /// </summary>
        private static long GetLong(Dictionary<string, object> d, string key) {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return 0;
            try { return Convert.ToInt64(d[key]); } catch { return 0; }
        }

        /// <summary>
        /// Returns false when the key is missing, its value is null, or the value cannot be
        /// converted.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> d, string key) {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return false;
            try { return Convert.ToBoolean(d[key]); } catch { return false; }
        }

        // ===== Validate user can use configured groups =====
        private async Task ValidateGroupsAsync() {
            Dictionary<string, object> groups = await _account.RequestJsonAsync("GET", "/api/user/self/groups").ConfigureAwait(false);
            // Each target group must appear as a top-level key of the groups response. Every
            // missing group is collected, so one error lists them all.
            string[] missing = TokenTargets.Where(t => !groups.ContainsKey(t[1])).Select(t => t[1]).ToArray();
            if (missing.Length > 0) throw new InvalidOperationException("账号无法使用以下中转站分组，请确认分组已开通：" + string.Join("、", missing));
        }

        // ===== Fetch /v1/models with group API key =====
        private async Task<string[]> FetchModelsAsync(string endpoint, string key, string name) {
            // Redirects are not followed, so a 3xx response fails the success check and the bearer
            // key is never sent to another host. A new client is made per call with a 45-second
            // timeout.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) }) {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
                using (HttpResponseMessage resp = await http.GetAsync(endpoint + "/models").ConfigureAwait(false)) {
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException(name + " 模型列表读取失败（HTTP " + (int)resp.StatusCode + "），未写入 ZCode。");
                    var ser = new JavaScriptSerializer();
                    string rawJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A JSON root that is not an object gives null, which ParseModelIds turns into
                    // an empty array, and the next check then throws.
                    var root = ser.DeserializeObject(rawJson) as Dictionary<string, object>;
                    string[] ids = ParseModelIds(root);
                    if (ids.Length == 0) throw new InvalidOperationException(name + " 没有返回可用模型，未写入 ZCode。");
                    _log(name + "：已读取 " + ids.Length + " 个模型", "ok");
                    return ids;
                }
            }
        }

        /// <summary>
        /// Keeps the non-blank string ids from the "data" array, removes duplicates and keeps the
        /// order they first appear in. For example, [{"id":"a"},{"id":"a"},{"id":" "},{"id":5}]
        /// gives ["a"]. A missing or non-array "data" gives an empty array.
        /// </summary>
        internal static string[] ParseModelIds(Dictionary<string, object> data) {
            if (data == null || !data.ContainsKey("data")) return new string[0];
            object[] arr = data["data"] as object[];
            if (arr == null && data["data"] is ArrayList) arr = ((ArrayList)data["data"]).ToArray();
            if (arr == null) return new string[0];
            return arr.OfType<Dictionary<string, object>>()
                      .Where(m => m.ContainsKey("id") && m["id"] is string && !string.IsNullOrWhiteSpace((string)m["id"]))
                      .Select(m => (string)m["id"])
                      .Distinct(StringComparer.Ordinal)
                      .ToArray();
        }
    }
}
