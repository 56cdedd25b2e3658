using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexLauncher
{
    internal sealed partial class CdpInjectorService
    {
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
                    object logIdObj = log.ContainsKey("id") ? log["id"] : "";
                    string logId = Convert.ToString(logIdObj);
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
                    try{object lcObj=log.ContainsKey("created_at")?log["created_at"]:(object)0;logCreated=Convert.ToInt64(lcObj);}catch{}
                    long nowSec = (long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
                    // Logs created more than 300 seconds ago are marked as seen without being
                    // shown. For example, a log created at 1000 is skipped once the current time
                    // is past 1300. A missing or unparseable created_at leaves the value at 0, so
                    // that log is still pushed.
                    if (logCreated>0 && nowSec-logCreated>300){_pushedLogIds.Add(logId);continue;}

                    long inputTokens = 0, outputTokens = 0, totalTokens = 0;
                    try { object ituObj = log.ContainsKey("inputTokens") ? log["inputTokens"] : (object)0; inputTokens = Convert.ToInt64(ituObj); } catch {}
                    try { object otuObj = log.ContainsKey("outputTokens") ? log["outputTokens"] : (object)0; outputTokens = Convert.ToInt64(otuObj); } catch {}
                    try { object tuObj = log.ContainsKey("totalTokens") ? log["totalTokens"] : (object)0; totalTokens = Convert.ToInt64(tuObj); } catch {}
                    // A total of 0 or less is rebuilt from its parts. For example, 120 input and
                    // 30 output give a total of 150.
                    if (totalTokens <= 0) totalTokens = inputTokens + outputTokens;

                    object modelObj = log.ContainsKey("model") ? log["model"] : "";
                    var model = Convert.ToString(modelObj);
                    object costObj = log.ContainsKey("costText") ? log["costText"] : "结算中…";
                    var pendingCostText = Convert.ToString(costObj);
                    object balObj = log.ContainsKey("balanceText") ? log["balanceText"] : (_account.State.BalanceText ?? "$--");
                    var balText = Convert.ToString(balObj);
                    // 显式等待推送口令：花费虽仍「结算中…」但 Token 已解析时依然要推送，让卡片先亮起来。
                    bool tokensReady = totalTokens > 0 || inputTokens > 0 || outputTokens > 0;
                    // A log with no token counts and a cost that is still pending or empty is not
                    // marked as seen, so a later poll can push it once it is settled.
                    if (!tokensReady && (pendingCostText == "结算中…" || string.IsNullOrEmpty(pendingCostText))) continue;
                    _pushedLogIds.Add(logId);

                    // Once more than 200 ids are tracked, 50 are dropped so the set stays bounded.
                    // A dropped id that returns within the 300-second window can be shown again.
                    if (_pushedLogIds.Count > 200)
                    {
                        var arr = new List<string>(_pushedLogIds);
                        for (int k = 0; k < 50 && k < arr.Count; k++) _pushedLogIds.Remove(arr[k]);
                    }

                    var usageObj = new Dictionary<string, object>();
                    usageObj.Add("input_tokens", inputTokens);
                    usageObj.Add("output_tokens", outputTokens);
                    usageObj.Add("total_tokens", totalTokens > 0 ? totalTokens : inputTokens + outputTokens);
                    var normalized = usageObj;
                    var display = new Dictionary<string, object>();
                    display.Add("costText", pendingCostText);
                    display.Add("balanceText", balText);
                    display.Add("costReady", true);
                    display.Add("logId", logId);

                    var expr = "(function(){try{if(typeof window.__codexLauncherShowUsage==='function'){window.__codexLauncherShowUsage(" +
                        _json.Serialize(normalized) + "," + _json.Serialize(model) + "," + _json.Serialize(display) + ");return 'shown';}return 'no-fn';}catch(e){return 'err:'+String(e);}})();";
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

        // CDP 删除在 launcher 进程内只保留一条完整事务：重复传入同一 id 时共享同一任务，
        // 不会发起第二次 Codex 原生删除。
        async Task<Dictionary<string, object>> DeleteCodexThreadAsync(CdpClient client, int contextId, string rawId)
        {
            string id;
            // If normalization throws, the raw id is used as the key, with null mapped to an empty
            // string.
            try { id = ConversationDeletionService.NormalizeId(rawId); }
            catch { id = rawId ?? ""; }
            bool entered = false;
            object gate = _deleteJobGate;
            Task<Dictionary<string, object>> job;
            try
            {
                Monitor.Enter(gate, ref entered);
                // Callers passing the same normalized id while a job is pending share that one
                // task, so only one page-side delete runs per conversation.
                if (!_deleteJobs.TryGetValue(id, out job))
                {
                    // The job is created inside the lock but awaited outside it, so the lock is
                    // never held across an await.
                    job = DeleteCodexThreadCoreAsync(client, contextId, id);
                    _deleteJobs[id] = job;
                }
            }
            finally
            {
                if (entered) Monitor.Exit(gate);
            }
            try
            {
                return await job.ConfigureAwait(false);
            }
            finally
            {
                bool removeEntered = false;
                object removeGate = _deleteJobGate;
                try
                {
                    Monitor.Enter(removeGate, ref removeEntered);
                    Task<Dictionary<string, object>> current;
                    // Only the entry this call awaited is removed, so a newer job started for the
                    // same id after this one finished stays in place.
                    if (_deleteJobs.TryGetValue(id, out current) && object.ReferenceEquals(current, job))
                        _deleteJobs.Remove(id);
                }
                finally
                {
                    if (removeEntered) Monitor.Exit(removeGate);
                }
            }
        }
    }
}
