using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CodexLauncher {
    internal sealed partial class CdpInjectorService {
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
                var history = new ConversationHistoryService(codexHome, "1.0.2");
                var deletion = new ConversationDeletionService(codexHome);
                ConversationOperationLease lease = null;
                try {
                    lease = await Task.Run(() => deletion.TryAcquireOperation()).ConfigureAwait(false);
                    step = "读取本地记录";
                    var paths = await Task.Run(() => history.SnapshotThreadFiles(threadId)).ConfigureAwait(false);
                    step = "停止对话写入";
                    var prepare = await RequestNativeThreadDeletionAsync(client, contextId, threadId, "prepare", false).ConfigureAwait(false);
                    step = "收集关联文件";
                    await Task.Run(() => deletion.PrepareActiveFiles(threadId, paths)).ConfigureAwait(false);
                    // Replaces the snapshot list with a fresh collection taken after the page
                    // stopped writing, so files created meanwhile are included.
                    paths = await Task.Run(() => deletion.CollectArtifacts(threadId)).ConfigureAwait(false);
                    await Task.Run(() => paths.AddRange(deletion.CollectPathsFromDatabase(threadId, paths))).ConfigureAwait(false);
                    var absent = prepare.ContainsKey("absent") && Convert.ToBoolean(prepare["absent"]);

                    step = "删除 Codex 对话";
                    var nativeResult = await RequestNativeThreadDeletionAsync(client, contextId, threadId, "finish", absent).ConfigureAwait(false);
                    // Set only after the "finish" request returns, so a later cleanup failure
                    // reports nativeDeleted as true.
                    nativeDeleted = true;
                    step = "清理本地记录和备份";
                    await Task.Run(() => deletion.DeleteFiles(paths)).ConfigureAwait(false);
                    var cleanupOk = false;
                    step = "核验清理结果";
                    // Checks up to three times, 250 ms apart (about 750 ms in total), and counts
                    // database paths plus artifacts not already in the deleted list; any nonzero
                    // count after the last try fails the step.
                    for (var attempt = 0; attempt < 3; attempt += 1) {
                        await Task.Delay(250).ConfigureAwait(false);
                        var remaining = await Task.Run(() => deletion.CollectPathsFromDatabase(threadId, paths).Count +
                            deletion.CollectArtifacts(threadId).Count((p) => !paths.Contains(p))).ConfigureAwait(false);
                        if (remaining == 0) { cleanupOk = true; break; }
                    }
                    if (!cleanupOk) throw new IOException("记录仍在写入，请稍后重试清理。");
                    await Task.Run(() => deletion.Checkpoint()).ConfigureAwait(false);
                } finally { if (lease != null) lease.Dispose(); }
                var markJs = "window.__codexLauncherThreadDeleteV2 && window.__codexLauncherThreadDeleteV2.markDeleted(" + _json.Serialize(threadId) + ");";
                var clients = AdditionalPageClients().Concat(new[] { _client }).Where((p) => p != null).Distinct();
                // Marking is best effort; an unreachable page must not turn a completed deletion
                // into a failure.
                foreach (var client2 in clients) { try { await client2.EvaluateAsync(markJs).ConfigureAwait(false); } catch { } }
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
    }
}
