/*
 * Reports how much of a model context window a thread has used, taken from that thread's JSONL
 * session log under a home folder. Read canonicalises the thread id and calls FindSession to
 * locate the log, first by file name and then through state databases. ReadSession then scans the
 * log from its end through ReadLinesBackwards, so the newest matching event decides the answer.
 * Results are cached per home folder and thread, and are reused while the log's length and
 * last-write time are unchanged. Every outcome is a string-keyed dictionary: either a ready usage
 * snapshot or a Pending record that names a reason.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CodexLauncher
{
    internal static class ContextUsageReader
    {
        /// <summary>
        /// Guards only Cache lookups and writes; ReadSession runs outside the lock, so two
        /// concurrent callers may both parse the same log and the last write wins.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, CachedSnapshot> Cache = new Dictionary<string, CachedSnapshot>();
        private sealed class CachedSnapshot { public string Path; public long Length; public long Modified; public Dictionary<string, object> Snapshot; }
        internal static Dictionary<string, object> Read(string codexHome, string threadId)
        {
            // Any non-GUID id stops here with an empty threadId, before the file system is
            // touched.
            Guid requested; if (!Guid.TryParse(threadId, out requested)) return Pending("", "task_unidentified");
            string canonicalId = requested.ToString("D");
            try
            {
                string root = Path.GetFullPath(codexHome);
                string key = root + "|" + canonicalId;
                CachedSnapshot cached; lock (Gate) Cache.TryGetValue(key, out cached);
                string path = cached != null && File.Exists(cached.Path) ? cached.Path : FindSession(root, canonicalId);
                if (path == null) return Pending(canonicalId, "session_pending");
                FileInfo info = new FileInfo(path); long length = info.Length; long modified = info.LastWriteTimeUtc.Ticks;
                // A cache hit needs the same path, byte length and write ticks; a fresh copy is
                // returned so callers cannot alter the cached snapshot.
                if (cached != null && cached.Path == path && cached.Length == length && cached.Modified == modified) return new Dictionary<string, object>(cached.Snapshot);
                Dictionary<string, object> snapshot = ReadSession(path, canonicalId);
                lock (Gate)
                {
                    // Caps the cache at 128 entries by dropping whichever key the dictionary
                    // enumerates first.
                    if (Cache.Count >= 128 && !Cache.ContainsKey(key)) Cache.Remove(Cache.Keys.First());
                    Cache[key] = new CachedSnapshot { Path = path, Length = length, Modified = modified, Snapshot = snapshot };
                }
                return new Dictionary<string, object>(snapshot);
            }
            catch { return Pending(canonicalId, "read_pending"); }
        }
        private static string FindSession(string root, string threadId)
        {
            // Live sessions are searched before archived ones; within a folder, the most recently
            // written file whose name ends in the id plus .jsonl wins.
            foreach (string directoryName in new[] { "sessions", "archived_sessions" })
            {
                string folder = Path.Combine(root, directoryName);
                if (!Directory.Exists(folder)) continue;
                string match = Directory.EnumerateFiles(folder, "*" + threadId + ".jsonl", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (match != null) return match;
            }
            // Fallback: newer state_*.sqlite files are tried first, and each database that fails
            // or has no row is skipped.
            foreach (string state in Directory.Exists(root) ? Directory.EnumerateFiles(root, "state_*.sqlite", SearchOption.TopDirectoryOnly).OrderByDescending(File.GetLastWriteTimeUtc) : Enumerable.Empty<string>())
            {
                try
                {
                    string path = SqliteNative.QueryStrings(state, "SELECT rollout_path FROM threads WHERE id='" + threadId + "' LIMIT 1;").FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    // A relative rollout_path is resolved against the home folder.
                    path = Path.IsPathRooted(path) ? path : Path.Combine(root, path);
                    if (path.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase) && File.Exists(path)) return path;
                }
                catch { }
            }
            return null;
        }
        private static Dictionary<string, object> ReadSession(string path, string threadId)
        {
            bool active = false;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            foreach (string line in ReadLinesBackwards(stream))
            {
                // This cheap substring filter skips JSON parsing for lines that cannot hold a
                // relevant event.
                if (line.IndexOf("token_count", StringComparison.Ordinal) < 0 && line.IndexOf("tokenUsage", StringComparison.Ordinal) < 0
                    && line.IndexOf("compacted", StringComparison.Ordinal) < 0 && line.IndexOf("user_message", StringComparison.Ordinal) < 0
                    && line.IndexOf("task_started", StringComparison.Ordinal) < 0 && line.IndexOf("agent_message", StringComparison.Ordinal) < 0) continue;
                Dictionary<string, object> row; try { row = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(line) as Dictionary<string, object>; } catch { continue; }
                if (row == null) continue;
                string rowType = Text(row, "type");
                // A compaction newer than any token count means the old figures no longer apply.
                if (rowType == "compacted") return Pending(threadId, "compaction_pending");
                if (rowType != "event_msg") continue;
                Dictionary<string, object> payload = Map(row, "payload"); if (payload == null) continue;
                string type = Text(payload, "type");
                // Lines are read newest first, so this flag only affects the result when no usable
                // token_count row exists.
                if (type == "task_started" || type == "user_message" || type == "agent_message") active = true;
                if (type != "token_count") continue;
                Dictionary<string, object> info = Map(payload, "info"); if (info == null) continue;
                Dictionary<string, object> usage = Map(info, "last_token_usage") ?? Map(info, "last");
                long used, window;
                // A row without a usable non-negative total is skipped, and the scan moves on to
                // an older row.
                if (usage == null || !Number(usage, "total_tokens", "totalTokens", out used) || used < 0) continue;
                if (!Number(info, "model_context_window", "modelContextWindow", out window) || window <= 0) return Pending(threadId, "window_pending");
                // Clamping keeps remainingTokens from going negative. Example: used 30000 of a
                // 128000 window gives 23.4375 percent, which rounds to 23, so remainingPercent is
                // 77; 1 of 200 is 0.5, which rounds away from zero to 1, giving 99.
                used = Math.Min(used, window);
                return new Dictionary<string, object> { { "available", true }, { "threadId", threadId }, { "state", "ready" }, { "source", "session" }, { "usedTokens", used }, { "contextWindow", window }, { "remainingTokens", window - used }, { "remainingPercent", 100 - (int)Math.Round(used * 100d / window, MidpointRounding.AwayFromZero) } };
            }
            // With no activity events at all, the record's state is overridden from syncing to
            // empty.
            Dictionary<string, object> pending = Pending(threadId, active ? "usage_pending" : "empty"); if (!active) pending["state"] = "empty";
            return pending;
        }
        private static IEnumerable<string> ReadLinesBackwards(FileStream stream)
        {
            // Bytes are collected in reverse and flipped when a line ends, so multi-byte UTF-8
            // characters split across 64 KiB chunks decode correctly.
            byte[] buffer = new byte[65536]; List<byte> line = new List<byte>(); long position = stream.Length; bool oversized = false;
            while (position > 0)
            {
                int count = (int)Math.Min(buffer.Length, position), read = 0;
                position -= count; stream.Position = position; while (read < count) { int step = stream.Read(buffer, read, count - read); if (step == 0) break; read += step; }
                for (int index = read - 1; index >= 0; index--)
                {
                    byte value = buffer[index];
                    if (value == 10)
                    {
                        if (!oversized && line.Count > 0) { byte[] bytes = line.ToArray(); Array.Reverse(bytes); yield return Encoding.UTF8.GetString(bytes).TrimEnd('\r'); }
                        line.Clear(); oversized = false;
                    }
                    else if (!oversized)
                    {
                        // Once a line passes 262144 bytes, it is discarded up to its next newline
                        // and never yielded.
                        if (line.Count >= 262144) { line.Clear(); oversized = true; } else line.Add(value);
                    }
                }
            }
            // Emits the file's first line, which has no preceding newline.
            if (!oversized && line.Count > 0) { byte[] bytes = line.ToArray(); Array.Reverse(bytes); yield return Encoding.UTF8.GetString(bytes).TrimEnd('\r'); }
        }
        private static Dictionary<string, object> Pending(string threadId, string reason) => new Dictionary<string, object> { { "available", false }, { "threadId", threadId }, { "state", "syncing" }, { "reason", reason } };
        private static Dictionary<string, object> Map(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? value as Dictionary<string, object> : null; }
        /// <summary>
        /// A missing key gives an empty string, so type comparisons need no null checks.
        /// </summary>
        private static string Text(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : ""; }
        /// <summary>
        /// The value is read under either spelling and parsed as an integer through its invariant
        /// string form, so a fractional value fails.
        /// </summary>
        private static bool Number(Dictionary<string, object> data, string key, string alternate, out long number)
        {
            number = 0; object value; if ((!data.TryGetValue(key, out value) && !data.TryGetValue(alternate, out value)) || value == null) return false;
            return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }
    }
}
