/*
 * Imports a fixed set of route tokens from the logged-in relay account into the local vault.
 * ImportAsync first confirms that every target group exists on the account. It then finds each
 * route's token by its current or legacy name, creating it with POST or repairing it with PUT, and
 * re-reads and validates the saved tokens. Next it fetches their keys in one batch call, falling
 * back to one call per id, and reads each key's model list. Profiles are written to the vault only
 * after every route has a key and a non-empty model list. ResetAndImportAsync clears the vault
 * first and then imports with replaceAll set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CodexLauncher;

namespace ClaudeLauncher
{
    internal sealed class TokenImportService
    {
        private const string DefaultModel = "claude-sonnet-5";
        /// <summary>
        /// Number of route/group pairs in TokenTargets, six as declared.
        /// </summary>
        internal static int RouteCount { get { return TokenTargets.Length; } }
        private readonly CodexLauncher.AccountService _account;
        /// <summary>
        /// Receives a message and a level; this class passes "info", "ok" or "error".
        /// </summary>
        private readonly Action<string, string> _log;
        private readonly TokenVaultService _vault;
        // Fixed route/group pairs.
        private static readonly string[][] TokenTargets = new string[][] { new[] { "D丨Cluade",      "D丨Claude" }, new[] { "D丨Cluade-2",   "D丨Claude-2" }, new[] { "D丨Cluade-3",   "D丨Claude-3" }, new[] { "D丨Cluade-4",   "D丨Claude-4" }, new[] { "D丨Claude-MAX-1", "D丨Claude-MAX-1" }, new[] { "D丨Claude-MAX-2", "D丨Claude-MAX-2" } };
        /// <summary>
        /// Index-aligned with TokenTargets: when no token carries the current route name, these
        /// names are tried in order for the same index. A token found this way fails the name
        /// comparison in ImportAsync and is renamed by PUT.
        /// </summary>
        private static readonly string[][] LegacyTokenTargetNames = new string[][] { new[] { "D丨Claude", "D 丨 Claude" }, new[] { "D丨Claude-2", "D 丨 Claude-2" }, new[] { "D丨Claude-3", "D 丨 Claude-3" }, new[] { "D丨Claude-4", "D 丨 Claude-4" }, new[] { "D丨Cluade-MAX-1", "D 丨 Claude-MAX-1" }, new[] { "D丨Cluade-MAX-2", "D 丨 Claude-MAX-2" } };

        public TokenImportService(CodexLauncher.AccountService account, Action<string, string> log, TokenVaultService vault)
        {
            _account = account; _log = log; _vault = vault;
        }

        /// <summary>Clears the saved API configuration, then imports fresh tokens.</summary>
        public async Task ResetAndImportAsync(IEnumerable<string> oneMillionModelNames = null, IEnumerable<string> preferOneMillionModelNames = null)
        {
            // Login is checked before clearing, so a logged-out call leaves the vault untouched.
            if (!_account.State.LoggedIn) throw new InvalidOperationException("请先登录后再删除并导入 API。");
            // The vault is cleared before any remote call, so a later failure leaves no local
            // configuration behind.
            _vault.ClearApiConfiguration();
            _log("原有 API 配置已清除，正在重新导入。", "info");
            // Failures from FetchModelsAsync claim the local configuration was kept, which is no
            // longer true after the clear, so that phrase is swapped for a retry hint while the
            // inner exception stays attached.
            try { await ImportAsync(true, oneMillionModelNames, preferOneMillionModelNames).ConfigureAwait(false); }
            catch (Exception ex) { throw new InvalidOperationException("旧 API 配置已清除，重新导入失败：" + ex.Message.Replace("原有本地配置已保留", "请再次点击导入 API"), ex); }
        }

        public async Task ImportAsync(bool replaceAll = false, IEnumerable<string> oneMillionModelNames = null, IEnumerable<string> preferOneMillionModelNames = null)
        {
            if (!_account.State.LoggedIn) throw new InvalidOperationException("请先登录后再导入 API。");
            // Trailing slashes are trimmed so appended paths never get a doubled slash; a missing
            // BaseUrl falls back to a fixed endpoint.
            string endpoint = (_account.State.BaseUrl ?? "https://api.relay.example").TrimEnd('/');
            // Groups are verified before any token is touched, so a missing group aborts with no
            // remote changes.
            await EnsureTargetGroupsAsync().ConfigureAwait(false);

            _log("开始创建/复用 " + TokenTargets.Length + " 条 Claude 路线（无模型限制）…", "info");
            var tokens = await ListAllTokensAsync().ConfigureAwait(false);
            var routeResults = new List<string>();

            for (int index = 0; index < TokenTargets.Length; index++)
            {
                var target = TokenTargets[index];
                string tokenName = target[0];
                string tokenGroup = target[1];
                // The current name wins; otherwise the first legacy name for this index that
                // matches a token is used.
                var existing = FindByName(tokens, tokenName) ?? LegacyTokenTargetNames[index].Select(item => FindByName(tokens, item)).FirstOrDefault(item => item != null);
                // One body serves both create and update: the token never expires (-1), has
                // unlimited quota, has no model or IP restrictions and is bound to the target
                // group.
                var req = new Dictionary<string, object>
                {
                    { "name", tokenName }, { "expired_time", -1 }, { "remain_quota", 0 }, { "unlimited_quota", true },
                    { "model_limits_enabled", false }, { "model_limits", "" }, { "allow_ips", "" },
                    { "group", tokenGroup }, { "cross_group_retry", false }
                };

                if (existing != null)
                {
                    // Adding the matched token's id turns the same body into an update of that
                    // token.
                    req["id"] = GetLong(existing, "id");
                    bool needsRename = !string.Equals(Convert.ToString(existing.ContainsKey("name") ? existing["name"] : ""), tokenName, StringComparison.Ordinal);
                    // Repair is needed when any stored field differs from what req sets. Missing
                    // fields read as empty, false or 0, so a token without expired_time reads 0,
                    // not -1, and gets updated.
                    bool needsScopeRepair =
                        !string.Equals(Convert.ToString(existing.ContainsKey("group") ? existing["group"] : ""), tokenGroup, StringComparison.Ordinal)
                        || !GetBool(existing, "unlimited_quota")
                        || GetLong(existing, "expired_time") != -1
                        || GetBool(existing, "model_limits_enabled")
                        || !string.IsNullOrWhiteSpace(Convert.ToString(existing.ContainsKey("model_limits") ? existing["model_limits"] : ""));
                    if (needsRename || needsScopeRepair)
                    {
                        await _account.RequestJsonAsync("PUT", "/api/token/", req).ConfigureAwait(false);
                        routeResults.Add(tokenName + ":updated");
                    }
                    else
                    {
                        routeResults.Add(tokenName + ":reused");
                    }
                }
                else
                {
                    await _account.RequestJsonAsync("POST", "/api/token/", req).ConfigureAwait(false);
                    routeResults.Add(tokenName + ":created");
                    // The list is refreshed after each creation so later iterations search the
                    // current remote state.
                    tokens = await ListAllTokensAsync().ConfigureAwait(false);
                }
            }

            // A final re-read after all writes makes the ids and fields below reflect what the
            // server actually stored.
            tokens = await ListAllTokensAsync().ConfigureAwait(false);
            var items = new List<Dictionary<string, object>>();
            var ids = new List<object>();
            foreach (string[] target in TokenTargets)
            {
                var t = FindByName(tokens, target[0]);
                if (t == null) throw new InvalidOperationException("创建后未找到令牌: " + target[0]);
                // The server's copy must match name and group and carry no model limits; a
                // mismatch throws instead of saving a wrong route.
                ValidateRemoteToken(t, target);
                long id = GetLong(t, "id");
                ids.Add(id);
                // Each item holds id, name and group; key and model fields are added to the same
                // dictionary later and it becomes the saved profile.
                items.Add(new Dictionary<string, object> { { "id", id }, { "name", target[0] }, { "group", target[1] } });
            }

            _log("正在批量获取密钥…", "info");
            var batchReq = new Dictionary<string, object> { { "ids", ids.ToArray() } };
            Dictionary<string, object> batch = null;
            Exception batchError = null;
            // A batch failure is captured rather than thrown so the per-id fallback can run.
            try { batch = await _account.RequestJsonAsync("POST", "/api/token/batch/keys", batchReq).ConfigureAwait(false); }
            catch (Exception ex) { batchError = ex; }

            // The fallback reads "key", else "token", from each response and stores it under the
            // invariant id string that PickKey tries first. Blank keys are left out, so that route
            // later gets "" and is skipped.
            if (batch == null)
            {
                _log("批量获取密钥失败，改用逐个获取：" + PublicMessageSanitizer.ToChinese(batchError == null ? "未知错误" : batchError.Message), "info");
                var keys = new Dictionary<string, object>();
                foreach (object idObj in ids)
                {
                    long id = Convert.ToInt64(idObj, CultureInfo.InvariantCulture);
                    var one = await _account.RequestJsonAsync("POST", "/api/token/" + id + "/key", null).ConfigureAwait(false);
                    string val = one.ContainsKey("key") ? Convert.ToString(one["key"]) : (one.ContainsKey("token") ? Convert.ToString(one["token"]) : "");
                    if (!string.IsNullOrWhiteSpace(val)) keys[id.ToString(CultureInfo.InvariantCulture)] = val;
                }
                batch = new Dictionary<string, object> { { "keys", keys } };
            }

            // Keys come from "keys", else "value", else the whole response is treated as the key
            // map or list.
            object keysObj = batch.ContainsKey("keys") ? batch["keys"] : (batch.ContainsKey("value") ? batch["value"] : batch);
            var profiles = new List<Dictionary<string, object>>();
            foreach (var item in items)
            {
                string key = PickKey(keysObj, item);
                // Blank keys and bare "sk"/"sk-" prefixes are skipped; any skip makes the count
                // check below fail.
                if (string.IsNullOrWhiteSpace(key) || key == "sk" || key == "sk-") { _log("跳过空密钥: " + item["name"], "error"); continue; }
                item["key"] = NormalizeApiKey(key);
                profiles.Add(item);
            }
            // All-or-nothing: nothing is saved unless every route produced a key.
            if (profiles.Count != TokenTargets.Length)
                throw new InvalidOperationException("没有拿到完整的 " + TokenTargets.Length + " 个 API 密钥，未保存令牌。");
            foreach (var profile in profiles)
            {
                // Any route whose model list cannot be read throws here, before the vault is
                // written.
                var modelNames = await FetchModelsAsync(endpoint, Convert.ToString(profile["key"]), Convert.ToString(profile["group"])).ConfigureAwait(false);
                // Both lists are intersections. For example, requested one-million models {A,B}
                // against returned [B,C] gives [B]; a prefer list {A,B} is then intersected with
                // [B], giving [B].
                List<string> visibleOneMillionModels = FilterModelNames(oneMillionModelNames, modelNames);
                List<string> preferOneMillionModels = FilterModelNames(preferOneMillionModelNames, visibleOneMillionModels);
                profile["model"] = SelectDefaultModel(modelNames);
                profile["models"] = modelNames.ToArray();
                profile["oneMillionModels"] = visibleOneMillionModels.ToArray();
                profile["preferOneMillionModels"] = preferOneMillionModels.ToArray();
            }
            foreach (var s in routeResults) _log(s, "info");
            // replaceAll swaps the vault's managed profiles for this set; otherwise they are
            // upserted alongside the existing ones.
            if (replaceAll) _vault.ReplaceWithManagedProfiles(profiles, endpoint);
            else _vault.UpsertManagedProfiles(profiles, endpoint);
            _log(replaceAll ? "API 令牌已清空并重新加密保存。" : "API 令牌已加密保存。", "ok");
        }

        private async Task EnsureTargetGroupsAsync()
        {
            // The response is a map from group name to that group's details.
            var pricing = await _account.RequestJsonAsync("GET", "/api/user/self/groups", null).ConfigureAwait(false);
            var missing = new List<string>();
            var ratios = new List<string>();
            foreach (var target in TokenTargets)
            {
                string group = target[1];
                object value;
                // Missing or null groups are collected rather than thrown one at a time, so a
                // single error lists them all.
                if (!pricing.TryGetValue(group, out value) || value == null)
                {
                    missing.Add(group);
                    continue;
                }
                var details = value as Dictionary<string, object>;
                object r;
                // A group without a readable ratio is still accepted and logged as "?x".
                string ratio = details != null && details.TryGetValue("ratio", out r) && r != null
                    ? Convert.ToString(r, CultureInfo.InvariantCulture) : "?";
                ratios.Add(group + "=" + ratio + "x");
            }
            if (missing.Count > 0)
                throw new InvalidOperationException("后台尚未配置所需倍率分组：" + string.Join("、", missing) + "。请联系管理员在 GroupRatio 中创建后重试。");
            _log("已确认后台倍率分组：" + string.Join("，", ratios), "ok");
        }

        /// <summary>
        /// Checks only name, group and model limits on the server's copy of a token; quota and
        /// expiry are not re-checked here.
        /// </summary>
        private static void ValidateRemoteToken(Dictionary<string, object> token, string[] target)
        {
            string name = token != null && token.ContainsKey("name") ? Convert.ToString(token["name"]) : "";
            string group = token != null && token.ContainsKey("group") ? Convert.ToString(token["group"]) : "";
            bool limited = token != null && GetBool(token, "model_limits_enabled");
            string patterns = token != null && token.ContainsKey("model_limits") ? Convert.ToString(token["model_limits"]) : "";
            if (!string.Equals(name, target[0], StringComparison.Ordinal)
                || !string.Equals(group, target[1], StringComparison.Ordinal)
                || limited
                || !string.IsNullOrWhiteSpace(patterns))
            {
                throw new InvalidOperationException("后台未正确保存路线 " + target[0] + "。期望分组 " + target[1] + "，实际分组 " + (string.IsNullOrWhiteSpace(group) ? "（空）" : group) + "。");
            }
        }

        private async Task<List<string>> FetchModelsAsync(string endpoint, string key, string group)
        {
            // Ensures exactly one "/v1" before "/models": "host" and "host/v1/" both become
            // "host/v1/models".
            string url = endpoint.TrimEnd('/');
            if (!url.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) url += "/v1";
            url += "/models";
            _log("正在读取 " + group + " 支持的模型…", "info");
            // With redirects off, a 3xx reply is not followed and fails the success check below.
            // Each call builds and disposes its own client, and the 45-second timeout surfaces as
            // TaskCanceledException.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) })
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
                try
                {
                    using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        // These messages say local configuration was kept, which holds in
                        // ImportAsync because the vault is written only after all fetches succeed.
                        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(group + " 模型列表读取失败（HTTP " + (int)response.StatusCode + "）。原有本地配置已保留，请稍后重新导入 API。");
                        Dictionary<string, object> data;
                        try
                        {
                            var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // A JSON body whose top level is not an object yields null, which
                            // ParseModelIds turns into an empty list and hence the "no models"
                            // error. Malformed JSON raises ArgumentException, handled just below.
                            data = serializer.DeserializeObject(json) as Dictionary<string, object>;
                        }
                        catch (ArgumentException) { throw new InvalidOperationException(group + " 模型列表格式异常。原有本地配置已保留，请稍后重新导入 API。"); }
                        var models = ParseModelIds(data);
                        if (models.Count == 0) throw new InvalidOperationException(group + " 没有返回可用模型。原有本地配置已保留，请确认分组可用后重新导入 API。");
                        _log(group + "：已自动读取 " + models.Count + " 个可用模型", "ok");
                        return models;
                    }
                }
                catch (TaskCanceledException) { throw new InvalidOperationException(group + " 模型列表读取超时。原有本地配置已保留，请检查网络后重新导入 API。"); }
                catch (HttpRequestException) { throw new InvalidOperationException(group + " 模型列表读取失败。原有本地配置已保留，请检查网络后重新导入 API。"); }
            }
        }

        /// <summary>
        /// Reads the "data" array and keeps rows that are objects with a string "id". A string
        /// value is rejected explicitly because a string is itself enumerable. Results are trimmed
        /// and de-duplicated.
        /// </summary>
        internal static List<string> ParseModelIds(Dictionary<string, object> data)
        {
            object itemsObj;
            if (data == null || !data.TryGetValue("data", out itemsObj) || itemsObj is string) return new List<string>();
            var items = itemsObj as IEnumerable;
            if (items == null) return new List<string>();
            var names = new List<string>();
            foreach (object item in items)
            {
                var row = item as Dictionary<string, object>;
                object id;
                if (row != null && row.TryGetValue("id", out id) && id is string) names.Add((string)id);
            }
            return NormalizeModelNames(names);
        }

        /// <summary>
        /// Picks an exact DefaultModel match ignoring case, else the first name containing
        /// "sonnet", else the first entry. For example, ["opus-x","Sonnet-4"] gives "Sonnet-4". The
        /// list must be non-empty; FetchModelsAsync guarantees this.
        /// </summary>
        internal static string SelectDefaultModel(List<string> models)
        {
            foreach (string model in models)
                if (string.Equals(model, DefaultModel, StringComparison.OrdinalIgnoreCase)) return model;
            foreach (string model in models)
                if (model.IndexOf("sonnet", StringComparison.OrdinalIgnoreCase) >= 0) return model;
            return models[0];
        }

        /// <summary>
        /// Keeps the order and spelling of allowed, matching membership case-insensitively; a null
        /// requested list yields an empty result.
        /// </summary>
        private static List<string> FilterModelNames(IEnumerable<string> requested, IEnumerable<string> allowed)
        {
            var requestedSet = new HashSet<string>(NormalizeModelNames(requested), StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (string model in NormalizeModelNames(allowed))
                if (requestedSet.Contains(model)) result.Add(model);
            return result;
        }

        /// <summary>
        /// Trims each value and drops empties, values over 160 characters and case-insensitive
        /// duplicates, keeping the first spelling seen.
        /// </summary>
        private static List<string> NormalizeModelNames(IEnumerable<string> values)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (values == null) return result;
            foreach (string raw in values)
            {
                string value = (raw ?? "").Trim();
                if (value.Length > 0 && value.Length <= 160 && seen.Add(value)) result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Reads pages of 100, up to page 99, taking rows from "items", "data" or "value". It stops
        /// on a short page or once the reported total is covered. With total 250, pages 1 and 2
        /// return 100 rows each and page 3 returns 50 and stops. An unreadable total counts as 0,
        /// so only a short page ends the loop.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> ListAllTokensAsync()
        {
            var all = new List<Dictionary<string, object>>();
            for (int p = 1; p < 100; p++)
            {
                var page = await _account.RequestJsonAsync("GET", "/api/token/?p=" + p + "&page_size=100", null).ConfigureAwait(false);
                object itemsObj = page.ContainsKey("items") ? page["items"] : (page.ContainsKey("data") ? page["data"] : (page.ContainsKey("value") ? page["value"] : null));
                var chunk = ToDictList(itemsObj);
                all.AddRange(chunk);
                long total = 0;
                try { if (page.ContainsKey("total")) total = Convert.ToInt64(page["total"]); } catch { }
                if (chunk.Count < 100 || (total > 0 && p * 100L >= total)) break;
            }
            return all;
        }

        /// <summary>
        /// Returns the first token whose name matches exactly with ordinal comparison, or null.
        /// </summary>
        private static Dictionary<string, object> FindByName(List<Dictionary<string, object>> items, string name)
        {
            foreach (var t in items)
            {
                string n = t.ContainsKey("name") ? Convert.ToString(t["name"]) : "";
                if (string.Equals(n, name, StringComparison.Ordinal)) return t;
            }
            return null;
        }

        /// <summary>
        /// Handles both response shapes. A map is tried by id string first, then scanned for an
        /// entry keyed by the route name or an object value with the same id. A list is scanned for
        /// rows matching id or name, returning their "key", else "value". Returns "" when nothing
        /// matches.
        /// </summary>
        private static string PickKey(object keysObj, Dictionary<string, object> token)
        {
            long id = GetLong(token, "id");
            string name = Convert.ToString(token["name"]);
            var dict = keysObj as Dictionary<string, object>;
            if (dict != null)
            {
                string idKey = id.ToString(CultureInfo.InvariantCulture);
                if (dict.ContainsKey(idKey)) return Convert.ToString(dict[idKey]);
                if (dict.ContainsKey(Convert.ToString(id))) return Convert.ToString(dict[Convert.ToString(id)]);
                foreach (var kvp in dict)
                {
                    if (kvp.Key == idKey || kvp.Key == name) return Convert.ToString(kvp.Value);
                    var row = kvp.Value as Dictionary<string, object>;
                    if (row != null && GetLong(row, "id") == id) return Convert.ToString(row.ContainsKey("key") ? row["key"] : "");
                }
            }
            var arr = keysObj as object[];
            if (arr == null && keysObj is System.Collections.ArrayList) arr = ((System.Collections.ArrayList)keysObj).ToArray();
            if (arr != null)
            {
                foreach (var o in arr)
                {
                    var row = o as Dictionary<string, object>;
                    if (row == null) continue;
                    if (GetLong(row, "id") == id || string.Equals(Convert.ToString(row.ContainsKey("name") ? row["name"] : ""), name, StringComparison.Ordinal))
                        return Convert.ToString(row.ContainsKey("key") ? row["key"] : (row.ContainsKey("value") ? row["value"] : ""));
                }
            }
            return "";
        }

        /// <summary>
        /// "sk-abc" is kept as is, "skabc" and "sk--abc"-style forms become "sk-abc", and "abc"
        /// becomes "sk-abc".
        /// </summary>
        private static string NormalizeApiKey(string value)
        {
            value = (value ?? "").Trim();
            if (value.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)) return value;
            if (value.StartsWith("sk", StringComparison.OrdinalIgnoreCase)) return "sk-" + value.Substring(2).TrimStart('-');
            return "sk-" + value;
        }

        /// <summary>
        /// Accepts either an object[] or an ArrayList, the array forms JavaScriptSerializer
        /// produces, and silently drops elements that are not objects.
        /// </summary>
        private static List<Dictionary<string, object>> ToDictList(object itemsObj)
        {
            var list = new List<Dictionary<string, object>>();
            if (itemsObj == null) return list;
            object[] arr = itemsObj as object[];
            if (arr == null && itemsObj is System.Collections.ArrayList) arr = ((System.Collections.ArrayList)itemsObj).ToArray();
            if (arr == null) return list;
            foreach (object x in arr)
            {
                var d = x as Dictionary<string, object>;
                if (d != null) list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// A missing, null or unconvertible value reads as 0.
        /// </summary>
        private static long GetLong(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return 0;
            try { return Convert.ToInt64(d[key]); } catch { return 0; }
        }

        /// <summary>
        /// Convert.ToBoolean accepts bools, numbers (non-zero is true) and "true"/"false" strings;
        /// a missing, null or unconvertible value reads as false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return false;
            try { return Convert.ToBoolean(d[key]); } catch { return false; }
        }
    }
}
