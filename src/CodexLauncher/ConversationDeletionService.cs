/*
 * Removes every local trace of chosen conversation threads from a Codex home directory: rollout
 * files, attachment and image assets, rows in SQLite databases, entries in JSONL indexes and
 * global-state JSON, and optionally the same data inside loose backup folders. A JSON ledger in
 * the home ties the steps together. MarkDeleted records a thread's captured paths with a pending
 * flag, StoredPaths and PurgeLive read those paths back, and MarkCompleted clears the flag. Assets
 * that any other thread's rollout, live or in a backup zip, still references are treated as shared
 * and kept. Nearly every file or directory access first passes EnsureSafe, which confines the path
 * to a root and rejects reparse points on the way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CodexLauncher {
    /// <summary>
    /// Stored and compared paths are relative to the resolved home, use forward slashes, and are
    /// matched case-insensitively.
    /// </summary>
    internal sealed class ConversationDeletionService {
        /// <summary>
        /// Ledger file holding a JSON object keyed by normalized thread id; each value carries a
        /// "paths" array of relative paths and a "pending" boolean.
        /// </summary>
        private const string LedgerName = ".codexlink-deleted-threads.json";
        /// <summary>
        /// Lock file that ConversationOperationLease keeps open for the duration of one deletion.
        /// </summary>
        private const string LeaseName = ".codexlink-operation.lock";
        /// <summary>
        /// Roots swept by PurgeLive, and the only places IsDataPath accepts for paths that come
        /// from databases or the ledger; forward slashes are swapped for the platform separator
        /// wherever these are combined.
        /// </summary>
        private static readonly string[] DataDirectories = new[] { "sessions", "archived_sessions", "attachments", "generated_images", "browser/sessions", "thread-writer-locks", "computer-use-turn-ended" };
        /// <summary>
        /// Folders scanned only when PurgeLive is asked to include loose backups.
        /// </summary>
        private static readonly string[] BackupDirectories = new[] { "backups", "history_sync_backups", "manual_repair_backups", "backups_state", "backups-hi-codex-manager", "backups-provider-unify", "rollout-migrations" };
        private readonly CodexHomePath _homePath;
        private readonly string _home;
        /// <summary>
        /// The unlimited length lets large ledgers and long rollout lines deserialize.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal ConversationDeletionService(string codexHome) : this(new CodexHomePath(codexHome)) {}

        /// <summary>
        /// Checking the home against itself tests only the home directory for being a reparse
        /// point, because the EnsureSafe walk stops at the root.
        /// </summary>
        internal ConversationDeletionService(CodexHomePath homePath) {
            _homePath = homePath;
            _home = homePath.Resolved;
            EnsureSafe(_home, _home);
        }

        /// <summary>
        /// Strips one known prefix, then requires the canonical 8-4-4-4-12 hex form, so braced or
        /// compact GUIDs and null or blank input throw ArgumentException. The result is lowercase
        /// "D" form; for example "Thread:ABCDEF01-2345-6789-ABCD-EF0123456789" becomes
        /// "abcdef01-2345-6789-abcd-ef0123456789".
        /// </summary>
        internal static string NormalizeId(string raw) {
            string value = (raw ?? "").Trim();
            // The "local:/?thread:" alternative comes first, so "local:/thread:x" and
            // "local:thread:x" lose the whole prefix rather than only "local:".
            value = Regex.Replace(value, @"^(?:local:/?thread:|local:|thread:|conversation:|session:)", "", RegexOptions.IgnoreCase);
            Guid id;
            if (!Regex.IsMatch(value, @"^[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}$") || !Guid.TryParse(value, out id))
                throw new ArgumentException("只能删除本机有效的对话记录。");
            return id.ToString("D");
        }

        /// <summary>
        /// Includes every ledger entry, whether pending or completed.
        /// </summary>
        internal HashSet<string> DeletedIds() {
            return new HashSet<string>(ReadLedger().Keys, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Entries whose value is not an object or lacks "pending" are excluded.
        /// </summary>
        internal string[] PendingIds() {
            return ReadLedger().Where(pair => {
                var value = pair.Value as Dictionary<string, object>;
                object pending;
                return value != null && value.TryGetValue("pending", out pending) && Convert.ToBoolean(pending);
            }).Select(pair => pair.Key).ToArray();
        }

        /// <summary>
        /// Builds the relative paths to delete for one thread. It merges rollout paths recorded in
        /// databases, any paths already in the ledger, and rollout files whose names carry the id.
        /// When assets are wanted, it adds asset files those rollouts reference plus everything
        /// under the id's own asset folders, minus shared ones.
        /// </summary>
        internal List<string> CapturePaths(string id, bool includeAssets = true) {
            id = NormalizeId(id);
            // An empty known list keeps every database path.
            var paths = new HashSet<string>(CollectPathsFromDatabase(id, new List<string>()), StringComparer.OrdinalIgnoreCase);
            var ledger = ReadLedger();
            object item;
            if (ledger.TryGetValue(id, out item)) {
                var entry = item as Dictionary<string, object>;
                object raw;
                var values = entry != null && entry.TryGetValue("paths", out raw) ? raw as IEnumerable : null;
                if (values != null) foreach (var value in values) paths.Add(Convert.ToString(value));
            }
            // Previously deleted ids are included only for FilesUnder, so that links belonging to
            // any deleted thread still halt the walk.
            var ids = new HashSet<string>(DeletedIds(), StringComparer.OrdinalIgnoreCase);
            ids.Add(id);
            var candidateAssets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var directory in new[] { "sessions", "archived_sessions" }) {
                foreach (var file in FilesUnder(Path.Combine(_home, directory), ids)) {
                    // Name matching uses only the current id. ValidateRolloutOwner then throws
                    // unless the file's session_meta names this id, so a filename match alone
                    // never captures another thread's rollout.
                    if (HasIdInName(Path.GetFileName(file), new HashSet<string>(new[] { id }, StringComparer.OrdinalIgnoreCase))) {
                        ValidateRolloutOwner(file, new HashSet<string>(new[] { id }, StringComparer.OrdinalIgnoreCase), _home);
                        paths.Add(Relative(file));
                    }
                }
            }
            // Without assets, no rollout content is read.
            if (!includeAssets) return paths.ToList();
            // Asset paths already present become candidates directly, and existing rollout files
            // are scanned for the asset paths they mention.
            foreach (var existing in paths.ToList()) {
                string full = Path.GetFullPath(Path.Combine(_home, existing));
                if (IsAssetPath(full)) candidateAssets.Add(Relative(full));
                else if (IsRolloutFile(full) && File.Exists(full)) {
                    using (var reader = OpenRecordReader(full)) ReadAssetReferences(reader, candidateAssets);
                }
            }
            // The asset folders named after the id are taken whole, even when no rollout mentions
            // their files.
            foreach (var directory in new[] { "attachments", "generated_images" }) {
                foreach (var file in FilesUnder(Path.Combine(_home, directory, id), ids)) {
                    candidateAssets.Add(Relative(file));
                }
            }
            // Shared candidates are neither added nor kept. The RemoveWhere also drops shared
            // assets that arrived from the database or the ledger.
            var shared = SharedAssets(candidateAssets, ids);
            foreach (var relative in candidateAssets) if (!shared.Contains(relative)) paths.Add(relative);
            paths.RemoveWhere(path => shared.Contains(path));
            return paths.ToList();
        }

        /// <summary>
        /// The thread's rollout paths that the live databases record, as paths relative to the
        /// home, less those already in known.
        /// </summary>
        internal List<string> CollectPathsFromDatabase(string id, List<string> known) {
            id = NormalizeId(id);
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var db in LiveDatabases()) {
                var tables = SqliteNative.QueryStrings(db, "SELECT name FROM sqlite_master WHERE type='table';");
                // Only a table named exactly "threads" is consulted.
                foreach (var table in tables.Where(t => t == "threads")) {
                    var columns = Columns(db, table);
                    // Schemas without both columns are skipped rather than treated as errors.
                    if (!columns.Contains("rollout_path") || !columns.Contains("id")) continue;
                    foreach (var path in SqliteNative.QueryStrings(db, "SELECT rollout_path FROM threads WHERE id=" + Literal(id) + ";")) {
                        if (string.IsNullOrWhiteSpace(path)) continue;
                        string full = _homePath.ResolveStoredPath(path);
                        // A stored path that resolves outside every data directory aborts the
                        // whole collection instead of being skipped.
                        if (!IsDataPath(full)) throw new InvalidDataException("会话文件路径不在 Codex 管理的记录目录内。");
                        EnsureSafe(full, _home);
                        ValidateRolloutOwner(full, new HashSet<string>(new[] { id }, StringComparer.OrdinalIgnoreCase), _home);
                        paths.Add(Relative(full));
                    }
                }
            }
            paths.ExceptWith(known);
            return paths.ToList();
        }

        /// <summary>
        /// Every path is checked to lie inside the home before the ledger is written. An existing
        /// entry for the id is replaced, and its pending flag is set to true again.
        /// </summary>
        internal void MarkDeleted(string id, IList<string> paths) {
            var ledger = ReadLedger();
            foreach (var path in paths) EnsureSafe(Path.Combine(_home, path), _home);
            ledger[NormalizeId(id)] = new Dictionary<string, object> { { "paths", paths.ToArray() }, { "pending", true } };
            AtomicWrite(Path.Combine(_home, LedgerName), _json.Serialize(ledger), _home);
        }

        /// <summary>
        /// An unknown id or a non-object entry leaves the contents unchanged, but the ledger is
        /// still rewritten. The entry keeps its paths.
        /// </summary>
        internal void MarkCompleted(string id) {
            var ledger = ReadLedger();
            object entry;
            if (ledger.TryGetValue(NormalizeId(id), out entry)) { var value = entry as Dictionary<string, object>; if (value != null) value["pending"] = false; }
            AtomicWrite(Path.Combine(_home, LedgerName), _json.Serialize(ledger), _home);
        }

        /// <summary>
        /// Deletes everything owned by ids and returns a combined count: deleted files, database
        /// rows found, and one for each rewritten text file. ids are expected in the ledger's
        /// normalized form.
        /// </summary>
        internal int PurgeLive(HashSet<string> ids, bool includeLooseBackups, bool compactPending = true) {
            // An empty set returns before anything is read.
            if (ids.Count == 0) return 0;
            var markerPaths = StoredPaths(ids);
            // Only asset paths from the ledger that still exist can be judged shared; shared ones
            // are dropped from markerPaths so that neither sweep below deletes them.
            var candidateAssets = new HashSet<string>(markerPaths.Where(path => IsAssetPath(Path.Combine(_home, path)) && File.Exists(Path.Combine(_home, path))), StringComparer.OrdinalIgnoreCase);
            markerPaths.ExceptWith(SharedAssets(candidateAssets, ids));
            var ledger = ReadLedger();
            // Compaction is requested when any id is still pending, so PurgeDatabase vacuums even
            // databases with no matching rows left.
            bool compact = compactPending && ids.Any(id => ledger.ContainsKey(id) && Convert.ToBoolean(((Dictionary<string, object>)ledger[id])["pending"]));
            int removed = 0;
            // Name-based sweep: a file goes when OwnsRelativePath says an id owns it, and an asset
            // file goes only when the ledger lists it explicitly.
            foreach (var directoryName in DataDirectories) {
                var root = Path.Combine(_home, directoryName.Replace('/', Path.DirectorySeparatorChar));
                foreach (var file in FilesUnder(root, ids)) {
                    if (IsAssetPath(file) && !markerPaths.Contains(Relative(file))) continue;
                    if (!OwnsRelativePath(Relative(file), ids, markerPaths)) continue;
                    EnsureSafe(file, root);
                    // Rollouts are confirmed to belong to one of the ids before deletion, so a
                    // misleading filename stops the purge.
                    if (directoryName == "sessions" || directoryName == "archived_sessions") ValidateRolloutOwner(file, ids, root);
                    File.Delete(file); if (IsAssetPath(file)) RemoveEmptyAssetParents(file);
                    // A file that still exists after deletion stops the purge with IOException
                    // instead of being counted.
                    if (File.Exists(file)) throw new IOException("会话记录仍被占用，请稍后重试。");
                    removed++;
                }
                // Afterwards, empty directories named after an id are removed under this root.
                RemoveEmptyOwnedDirectories(root, ids);
            }
            // Second pass over the ledger paths covers files the name-based sweep would not claim.
            // Already deleted files fail the File.Exists test and are not counted twice.
            foreach (var relative in markerPaths) {
                var file = Path.GetFullPath(Path.Combine(_home, relative));
                if (!IsDataPath(file)) throw new InvalidDataException("删除标记中的会话路径无效。");
                EnsureSafe(file, _home);
                // Ledger paths under the session folders are re-validated for ownership just like
                // swept rollouts.
                if (relative.StartsWith("sessions/", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("archived_sessions/", StringComparison.OrdinalIgnoreCase)) ValidateRolloutOwner(file, ids, _home);
                if (File.Exists(file)) { File.Delete(file); removed++; }
                if (IsAssetPath(file)) RemoveEmptyAssetParents(file);
            }
            foreach (var db in LiveDatabases()) removed += PurgeDatabase(db, ids, _home, compact);
            // The JSONL indexes are pruned line by line, while each global-state file (any name
            // starting ".codex-global-state.json") is pruned as one JSON document.
            removed += PruneTextFile(Path.Combine(_home, "session_index.jsonl"), ids, _home, true);
            removed += PruneTextFile(Path.Combine(_home, "history.jsonl"), ids, _home, true);
            foreach (var state in Directory.GetFiles(_home, ".codex-global-state.json*", SearchOption.TopDirectoryOnly)) removed += PruneTextFile(state, ids, _home, false);
            // Each backup file is classified in a fixed order. Id-named rollouts are deleted after
            // validation; SQLite files are purged only if a byte scan finds an id; state and index
            // copies are pruned; anything else is deleted only when OwnsRelativePath claims it.
            if (includeLooseBackups) {
                foreach (var directoryName in BackupDirectories) {
                    foreach (var file in FilesUnder(Path.Combine(_home, directoryName), ids)) {
                        string relative = Relative(file);
                        if (HasIdInName(Path.GetFileName(file), ids) && IsRolloutFile(file)) {
                            ValidateRolloutOwner(file, ids, _home); File.Delete(file); removed++;
                        } else if (IsDatabaseFile(file)) {
                            if (MayContainThreadId(file, ids, _home)) removed += PurgeDatabase(file, ids, _home);
                        } else if (Path.GetFileName(file).StartsWith(".codex-global-state.json", StringComparison.OrdinalIgnoreCase)) {
                            removed += PruneTextFile(file, ids, _home, false);
                        } else if (Path.GetFileName(file).StartsWith("session_index", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).StartsWith("history.jsonl", StringComparison.OrdinalIgnoreCase)) {
                            removed += PruneTextFile(file, ids, _home, true);
                        } else if (OwnsRelativePath(relative, ids, markerPaths)) { File.Delete(file); removed++; }
                    }
                }
            }
            return removed;
        }

        /// <summary>
        /// Cheap byte scan deciding whether a backup database, its -wal or its -journal might hold
        /// an id. Each id is searched as ASCII and as UTF-16LE and UTF-16BE bytes decoded as ASCII,
        /// so one ASCII decoding of the file finds all three encodings.
        /// </summary>
        private static bool MayContainThreadId(string file, HashSet<string> ids, string root) {
            var patterns = ids.SelectMany(id => new[] { id,
                Encoding.ASCII.GetString(Encoding.Unicode.GetBytes(id)),
                Encoding.ASCII.GetString(Encoding.BigEndianUnicode.GetBytes(id)) }).ToArray();
            // The last overlap characters carry over between 64 KiB chunks so a match split across
            // a boundary is still found. A 36-character id gives a 72-character UTF-16 pattern, so
            // 71 characters carry.
            int overlap = patterns.Max(pattern => pattern.Length) - 1;
            var buffer = new byte[64 * 1024];
            foreach (var path in new[] { file, file + "-wal", file + "-journal" }) {
                EnsureSafe(path, root);
                if (!File.Exists(path)) continue;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    string carried = "";
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
                        var current = carried + Encoding.ASCII.GetString(buffer, 0, count);
                        // Ignoring case lets uppercase stored ids match the lowercase normalized
                        // ones.
                        if (patterns.Any(pattern => current.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
                        carried = current.Substring(Math.Max(0, current.Length - overlap));
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Strictly inside attachments or generated_images; the two folders themselves do not
        /// count.
        /// </summary>
        private bool IsAssetPath(string path) {
            return new[] { "attachments", "generated_images" }.Any(directory => IsInside(path, Path.Combine(_home, directory), false));
        }

        /// <summary>
        /// Turns a string from a rollout record into a home-relative asset path, or null. file:
        /// URIs become local paths. Relative values must start with attachments/ or
        /// generated_images/ (either separator), and any result outside the asset folders is null.
        /// </summary>
        private string AssetReference(string raw) {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            try {
                string value = raw;
                Uri link;
                if (Uri.TryCreate(raw, UriKind.Absolute, out link) && link.IsFile) value = link.LocalPath;
                if (!Path.IsPathRooted(value) && !value.StartsWith("attachments/", StringComparison.OrdinalIgnoreCase) && !value.StartsWith("attachments\\", StringComparison.OrdinalIgnoreCase) && !value.StartsWith("generated_images/", StringComparison.OrdinalIgnoreCase) && !value.StartsWith("generated_images\\", StringComparison.OrdinalIgnoreCase)) return null;
                string full = _homePath.ResolveStoredPath(value);
                if (!IsAssetPath(full)) return null;
                EnsureSafe(full, _home);
                return Relative(full);
            } catch (ArgumentException) { return null; } catch (NotSupportedException) { return null; }
        }

        /// <summary>
        /// Walks a deserialized record. Dictionary entries pass their own key down and array
        /// elements inherit the parent's key, so every string in "images": [...] is checked as an
        /// image reference. Only strings under the listed keys are considered.
        /// </summary>
        private void CollectAssetReferences(object value, string key, HashSet<string> assets) {
            var item = value as Dictionary<string, object>;
            if (item != null) { foreach (var pair in item) CollectAssetReferences(pair.Value, pair.Key, assets); return; }
            var items = value as object[];
            if (items != null) { foreach (var child in items) CollectAssetReferences(child, key, assets); return; }
            if (value is string && new[] { "path", "file_path", "filePath", "local_path", "local_image_path", "localImagePath", "image_url", "url", "local_images", "images" }.Contains(key)) {
                var reference = AssetReference((string)value);
                if (reference != null) assets.Add(reference);
            }
        }

        private void ReadAssetReferences(TextReader reader, HashSet<string> assets) {
            string line;
            while ((line = reader.ReadLine()) != null) {
                // Lines mentioning neither asset folder are skipped unparsed. A line that mentions
                // one but is not valid JSON, such as a half-written line, throws
                // InvalidDataException.
                if (line.IndexOf("attachments", StringComparison.OrdinalIgnoreCase) < 0 && line.IndexOf("generated_images", StringComparison.OrdinalIgnoreCase) < 0) continue;
                object record;
                try { record = _json.DeserializeObject(line); }
                catch (ArgumentException) { throw new InvalidDataException("附件引用尚未写完整，请稍后重试。"); }
                CollectAssetReferences(record, "", assets);
            }
        }

        /// <summary>
        /// Returns the candidates that some other thread still references. Every rollout in the
        /// session folders and every session rollout entry inside the zips under
        /// backups/codexlink-conversations is read. An empty candidate set returns at once, without
        /// reading anything.
        /// </summary>
        private HashSet<string> SharedAssets(HashSet<string> candidates, HashSet<string> ids) {
            var shared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (candidates.Count == 0) return shared;
            foreach (var directory in new[] { "sessions", "archived_sessions" }) {
                foreach (var file in FilesUnder(Path.Combine(_home, directory), ids)) {
                    if (!IsRolloutFile(file)) continue;
                    using (var reader = OpenRecordReader(file)) ReadSharedAssetReferences(reader, candidates, ids, shared);
                }
            }
            string backupRoot = Path.Combine(_home, "backups", "codexlink-conversations");
            EnsureSafe(backupRoot, _home);
            if (Directory.Exists(backupRoot)) foreach (var archivePath in Directory.GetFiles(backupRoot, "*.zip", SearchOption.TopDirectoryOnly)) {
                EnsureSafe(archivePath, backupRoot);
                using (var stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    foreach (var entry in archive.Entries.Where(entry => IsRolloutFile(entry.FullName) && (entry.FullName.StartsWith("sessions/", StringComparison.OrdinalIgnoreCase) || entry.FullName.StartsWith("archived_sessions/", StringComparison.OrdinalIgnoreCase))))
                        using (var reader = new StreamReader(entry.Open(), Encoding.UTF8)) ReadSharedAssetReferences(reader, candidates, ids, shared);
            }
            return shared;
        }

        private void ReadSharedAssetReferences(TextReader reader, HashSet<string> candidates, HashSet<string> ids, HashSet<string> shared) {
            // The first record identifies the owning thread, and the rest of the file is searched
            // only when that owner is not being deleted.
            string firstLine = reader.ReadLine();
            if (firstLine == null) return;
            try {
                var first = _json.DeserializeObject(firstLine) as Dictionary<string, object>;
                var meta = first != null && first.ContainsKey("payload") ? first["payload"] as Dictionary<string, object> : null;
                // When the owner cannot be determined, every candidate is treated as shared so
                // nothing possibly in use is removed.
                if (meta == null || !meta.ContainsKey("id")) { shared.UnionWith(candidates); return; }
                if (ids.Contains(Convert.ToString(meta["id"]))) return;
                var remaining = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                ReadAssetReferences(reader, remaining);
                shared.UnionWith(remaining.Where(candidates.Contains));
            } catch (ArgumentException) { shared.UnionWith(candidates); } catch (InvalidDataException) { shared.UnionWith(candidates); }
        }

        /// <summary>
        /// Sharing read, write and delete lets files that are open elsewhere for writing still be
        /// read.
        /// </summary>
        private static StreamReader OpenRecordReader(string file) {
            return new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8);
        }

        /// <summary>
        /// Climbs from a deleted asset's folder and removes each empty directory until one is
        /// non-empty or the asset root is reached. For attachments/&lt;id&gt;/a/b.png it removes a,
        /// then &lt;id&gt; if empty, but never attachments itself.
        /// </summary>
        private void RemoveEmptyAssetParents(string file) {
            var directory = Path.GetDirectoryName(file);
            while (IsAssetPath(directory) && Directory.Exists(directory)) {
                EnsureSafe(directory, _home);
                if (Directory.GetFileSystemEntries(directory).Length != 0) return;
                Directory.Delete(directory);
                directory = Path.GetDirectoryName(directory);
            }
        }

        /// <summary>
        /// Union of the ledger paths for the given ids, with ids absent from the ledger skipped.
        /// GetFullPath collapses "." and ".." segments before the data-directory check, so a stored
        /// path cannot step outside.
        /// </summary>
        internal HashSet<string> StoredPaths(HashSet<string> ids) {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ledger = ReadLedger();
            foreach (var id in ids) {
                object item;
                if (!ledger.TryGetValue(id, out item)) continue;
                var entry = item as Dictionary<string, object>;
                object raw;
                var values = entry != null && entry.TryGetValue("paths", out raw) ? raw as System.Collections.IEnumerable : null;
                if (values == null) continue;
                foreach (var value in values) {
                    string relative = Convert.ToString(value).Replace('\\', '/');
                    string full = Path.GetFullPath(Path.Combine(_home, relative));
                    if (!IsDataPath(full)) throw new InvalidDataException("删除标记中的会话路径无效。");
                    EnsureSafe(full, _home);
                    paths.Add(Relative(full));
                }
            }
            return paths;
        }

        /// <summary>
        /// A missing ledger reads as empty, and a ledger that is not a JSON object throws. Keys are
        /// re-normalized, so an invalid key throws ArgumentException, and keys that differ only by
        /// case or prefix collapse with the later one winning.
        /// </summary>
        private Dictionary<string, object> ReadLedger() {
            string file = Path.Combine(_home, LedgerName);
            EnsureSafe(file, _home);
            if (!File.Exists(file)) return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var value = _json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
            if (value == null) throw new InvalidDataException("无法读取永久删除标记。");
            var normalized = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in value) normalized[NormalizeId(pair.Key)] = pair.Value;
            return normalized;
        }

        /// <summary>
        /// Finds rows tied to ids in every user table of one SQLite file, deletes them in one
        /// transaction, compacts, and checks they are gone. It returns the number of rows counted
        /// before the delete.
        /// </summary>
        internal static int PurgeDatabase(string path, HashSet<string> ids, string root, bool compactEmpty = false) {
            EnsureSafe(path, root);
            if (!File.Exists(path) || ids.Count == 0) return 0;
            var clauses = new Dictionary<string, string>();
            // Each id is matched bare and with the "local:" and "local:/thread:" prefixes, all as
            // quoted literals.
            var values = string.Join(",", ids.SelectMany(id => new[] { id, "local:" + id, "local:/thread:" + id }).Select(Literal));
            int rows = 0;
            bool sawOwnerColumn = false;
            foreach (var table in SqliteNative.QueryStrings(path, "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';")) {
                var columns = Columns(path, table);
                // Owner columns are the generic thread or conversation id columns, plus id only in
                // threads and job_key only in jobs.
                var ownerColumns = columns.Where(c => c == "thread_id" || c == "conversation_id" || c == "parent_thread_id" || c == "child_thread_id" || c == "target_thread_id" || (c == "id" && table == "threads") || (c == "job_key" && table == "jobs")).ToList();
                if (ownerColumns.Count == 0) continue;
                sawOwnerColumn = true;
                string predicate = "(" + string.Join(" OR ", ownerColumns.Select(c => Identifier(c) + " COLLATE NOCASE IN (" + values + ")")) + ")";
                // Host columns restrict the match to local rows so records of other hosts sharing
                // an id survive.
                if (columns.Contains("host_id")) predicate += " AND host_id='local'";
                if (columns.Contains("host_key")) predicate += " AND (host_key='local' OR host_key LIKE 'local:%')";
                int count = int.Parse(SqliteNative.QueryStrings(path, "SELECT COUNT(*) FROM " + Identifier(table) + " WHERE " + predicate + ";")[0]);
                if (count > 0) { rows += count; clauses.Add(table, predicate); }
            }
            // Returns 0 without writing when no table has an owner column, or when nothing matched
            // and no compaction was asked for.
            if (!sawOwnerColumn || (rows == 0 && !compactEmpty)) return 0;
            // Rows in threads are deleted last. BEGIN IMMEDIATE takes the write lock before any
            // delete, and secure_delete makes SQLite overwrite freed content.
            string sql = "PRAGMA foreign_keys=ON; PRAGMA secure_delete=ON; BEGIN IMMEDIATE;" + string.Concat(clauses.OrderBy(p => p.Key == "threads" ? 1 : 0).Select(p => "DELETE FROM " + Identifier(p.Key) + " WHERE " + p.Value + ";")) + "COMMIT;";
            SqliteNative.Exec(path, sql);
            SqliteNative.Exec(path, "PRAGMA secure_delete=ON; VACUUM;");
            // VACUUM rebuilds the file and a TRUNCATE checkpoint folds the WAL back in. A nonzero
            // busy result means readers blocked it, so the purge fails with IOException rather
            // than reporting success.
            var checkpoint = SqliteNative.QueryRows(path, "PRAGMA wal_checkpoint(TRUNCATE);", true);
            if (checkpoint.Count > 0 && checkpoint[0].ContainsKey("busy") && checkpoint[0]["busy"] != "0") throw new IOException("数据库清理仍在等待占用结束，请稍后重试。");
            // Each matching predicate is re-run afterwards, and any surviving row throws.
            foreach (var pair in clauses) { if (SqliteNative.QueryStrings(path, "SELECT 1 FROM " + Identifier(pair.Key) + " WHERE " + pair.Value + " LIMIT 1;").Count != 0) throw new IOException("数据库仍包含该对话的记录。"); }
            return rows;
        }

        /// <summary>
        /// Removes records owned by ids from a text file and returns 1 if it was rewritten, else 0.
        /// A file that never mentions an id by substring returns 0 unparsed.
        /// </summary>
        internal static int PruneTextFile(string path, HashSet<string> ids, string root, bool jsonl) {
            EnsureSafe(path, root);
            if (!File.Exists(path) || ids.Count == 0) return 0;
            string raw = File.ReadAllText(path, Encoding.UTF8);
            if (!ids.Any(id => raw.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0)) return 0;
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            bool changed = false;
            string next;
            if (jsonl) {
                var lines = new List<string>();
                using (var reader = new StringReader(raw)) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        // In JSONL mode, lines not mentioning an id are kept verbatim. A
                        // mentioning line is parsed and dropped only if its top-level object is
                        // owned, and a mentioning line that is not valid JSON makes the
                        // deserializer throw.
                        if (string.IsNullOrWhiteSpace(line) || !ids.Any(id => line.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0)) { lines.Add(line); continue; }
                        object value = serializer.DeserializeObject(line);
                        if (IsOwnedObject(value, ids)) changed = true; else lines.Add(line);
                    }
                }
                // Output lines are joined with "\n" and end with one newline when any remain.
                next = string.Join("\n", lines) + (lines.Count > 0 ? "\n" : "");
            } else {
                // In plain JSON mode the whole document is pruned and re-serialized, so its
                // original formatting is not preserved.
                object value = PruneJson(serializer.DeserializeObject(raw), ids, ref changed);
                next = serializer.Serialize(value);
            }
            if (!changed) return 0;
            // Passing the original text makes AtomicWrite abort if the file changed since it was
            // read.
            AtomicWrite(path, next, root, raw); return 1;
        }

        /// <summary>
        /// Throws unless the rollout's first line is a session_meta record whose payload id is in
        /// ids. A missing file or a non-rollout name passes without checks.
        /// </summary>
        private static void ValidateRolloutOwner(string path, HashSet<string> ids, string root) {
            EnsureSafe(path, root);
            if (!File.Exists(path) || !IsRolloutFile(path)) return;
            var builder = new StringBuilder();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                int code;
                // The first line is read character by character up to LF and capped at 1,048,576
                // characters, so a huge first line is never loaded whole.
                while ((code = reader.Read()) >= 0 && code != 10) {
                    if (builder.Length >= 1048576) throw new InvalidDataException("会话元数据过大，无法确认记录归属。");
                    builder.Append((char)code);
                }
            }
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
            var first = serializer.DeserializeObject(builder.ToString()) as Dictionary<string, object>;
            object type; object payloadValue; object id;
            var payload = first != null && first.TryGetValue("payload", out payloadValue) ? payloadValue as Dictionary<string, object> : null;
            if (first == null || !first.TryGetValue("type", out type) || Convert.ToString(type) != "session_meta" || payload == null || !payload.TryGetValue("id", out id) || !ids.Contains(Convert.ToString(id))) throw new InvalidDataException("会话文件与选中的对话不匹配，已停止删除。");
        }

        /// <summary>
        /// Recursively removes id references from parsed JSON and sets changed when anything goes.
        /// An object with a non-local host is returned untouched. Keys equal to an id are removed
        /// along with their values, and so are values that are owned objects.
        /// </summary>
        private static object PruneJson(object value, HashSet<string> ids, ref bool changed) {
            var dict = value as Dictionary<string, object>;
            if (dict != null) {
                object host;
                if (dict.TryGetValue("hostId", out host) || dict.TryGetValue("host_id", out host)) {
                    if (Convert.ToString(host) != "local") return dict;
                }
                foreach (var key in dict.Keys.ToList()) {
                    if (MatchesId(key, ids) || IsOwnedObject(dict[key], ids)) { dict.Remove(key); changed = true; } else dict[key] = PruneJson(dict[key], ids, ref changed);
                }
                return dict;
            }
            var items = value as object[];
            if (items != null) {
                var kept = new List<object>();
                foreach (var child in items) {
                    // Array elements that are matching strings or owned objects are dropped; for
                    // example {"pinned":["<id>","x"]} becomes {"pinned":["x"]}.
                    if ((child is string && MatchesId((string)child, ids)) || IsOwnedObject(child, ids)) { changed = true; }
                    else kept.Add(PruneJson(child, ids, ref changed));
                }
                return kept.ToArray();
            }
            // A matching bare string under a kept key becomes null rather than removing the key.
            if (value is string && MatchesId((string)value, ids)) { changed = true; return null; }
            return value;
        }

        /// <summary>
        /// True only for a dictionary on the local host, or with no host field, whose id-like keys
        /// hold a string that MatchesId accepts.
        /// </summary>
        private static bool IsOwnedObject(object value, HashSet<string> ids) {
            var dict = value as Dictionary<string, object>;
            if (dict == null) return false;
            object host;
            if (dict.TryGetValue("hostId", out host) || dict.TryGetValue("host_id", out host)) if (Convert.ToString(host) != "local") return false;
            foreach (var key in new[] { "id", "threadId", "thread_id", "conversationId", "conversation_id", "session_id" }) {
                object item;
                if (dict.TryGetValue(key, out item) && item is string && MatchesId((string)item, ids)) return true;
            }
            return false;
        }

        /// <summary>
        /// Exact membership uses the set's own comparer. Otherwise the value must end with ":" and
        /// an id and begin with one of the listed prefixes; for example "local:/thread:&lt;id&gt;"
        /// matches through the "local:" prefix.
        /// </summary>
        private static bool MatchesId(string value, HashSet<string> ids) {
            if (value == null) return false;
            if (ids.Contains(value)) return true;
            foreach (var id in ids)
                if (value.EndsWith(":" + id, StringComparison.OrdinalIgnoreCase) && (value.StartsWith("local:", StringComparison.OrdinalIgnoreCase) || value.StartsWith("thread", StringComparison.OrdinalIgnoreCase) || value.StartsWith("conversation:", StringComparison.OrdinalIgnoreCase))) return true;
            return false;
        }

        /// <summary>
        /// Decides whether a home-relative path belongs to ids. Explicit paths win. A path with an
        /// asset segment is owned only when the part from that segment on is explicit, so an
        /// id-named asset folder alone is not enough. Single-segment paths never match; otherwise
        /// any segment equal to an id, or an id in the file name under the listed roots, claims it.
        /// </summary>
        internal static bool OwnsRelativePath(string relative, HashSet<string> ids, HashSet<string> explicitPaths) {
            string value = relative.Replace('\\', '/');
            if (explicitPaths != null && explicitPaths.Contains(value)) return true;
            var parts = value.Split('/');
            int assetIndex = Array.FindIndex(parts, part => part.Equals("attachments", StringComparison.OrdinalIgnoreCase) || part.Equals("generated_images", StringComparison.OrdinalIgnoreCase));
            if (assetIndex >= 0) return explicitPaths != null && explicitPaths.Contains(string.Join("/", parts.Skip(assetIndex)));
            if (parts.Length < 2) return false;
            if (parts.Any(part => ids.Contains(part))) return true;
            return HasIdInName(parts[parts.Length - 1], ids) &&
                (value.StartsWith("sessions/", StringComparison.OrdinalIgnoreCase) ||
                 value.StartsWith("archived_sessions/", StringComparison.OrdinalIgnoreCase) ||
                 value.StartsWith("browser/sessions/", StringComparison.OrdinalIgnoreCase) ||
                 value.StartsWith("thread-writer-locks/", StringComparison.OrdinalIgnoreCase) ||
                 value.StartsWith("computer-use-turn-ended/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The id must not touch a letter or digit on either side, so "rollout-x-&lt;id&gt;.jsonl"
        /// matches but a longer hex run containing the id does not.
        /// </summary>
        private static bool HasIdInName(string name, HashSet<string> ids) { return ids.Any(id => Regex.IsMatch(name, @"(?<![a-zA-Z0-9])" + Regex.Escape(id) + @"(?![a-zA-Z0-9])", RegexOptions.IgnoreCase)); }

        /// <summary>
        /// Lazily yields SQLite files from the home's top level and its sqlite folder only, without
        /// recursion.
        /// </summary>
        private IEnumerable<string> LiveDatabases() {
            foreach (var directory in new[] { _home, Path.Combine(_home, "sqlite") }) {
                EnsureSafe(directory, _home);
                if (!Directory.Exists(directory)) continue;
                foreach (var file in Directory.GetFiles(directory, "*", SearchOption.TopDirectoryOnly))
                    if (IsDatabaseFile(file)) { EnsureSafe(file, _home); yield return file; }
            }
        }

        private static bool IsDatabaseFile(string file) {
            string name = Path.GetFileName(file);
            // WAL, shared-memory, journal and lock sidecars are excluded by name before any file
            // is opened.
            if (name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase) || name.EndsWith("-wal", StringComparison.OrdinalIgnoreCase) || name.EndsWith("-shm", StringComparison.OrdinalIgnoreCase) || name.EndsWith("-journal", StringComparison.OrdinalIgnoreCase)) return false;
            if (name.IndexOf(".sqlite", StringComparison.OrdinalIgnoreCase) < 0 && !name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) && name.IndexOf(".db.", StringComparison.OrdinalIgnoreCase) < 0) return false;
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                // A file also needs the 16-byte SQLite header, so a misnamed file is rejected; a
                // file shorter than 16 bytes fails too.
                var header = new byte[16]; return stream.Read(header, 0, header.Length) == 16 && Encoding.ASCII.GetString(header) == "SQLite format 3\0";
            }
        }
        /// <summary>
        /// Accepts .jsonl and names with a further suffix after ".jsonl.".
        /// </summary>
        private static bool IsRolloutFile(string path) { return Path.GetFileName(path).EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).IndexOf(".jsonl.", StringComparison.OrdinalIgnoreCase) >= 0; }
        private bool IsDataPath(string path) { return DataDirectories.Any(directory => IsInside(path, Path.Combine(_home, directory.Replace('/', Path.DirectorySeparatorChar)), false)); }
        /// <summary>
        /// Assumes the path is a full path under the home and strips the home plus one separator.
        /// </summary>
        private string Relative(string path) { return path.Substring(_home.Length + 1).Replace('\\', '/'); }
        private static HashSet<string> Columns(string database, string table) { return new HashSet<string>(SqliteNative.QueryStrings(database, "SELECT name FROM pragma_table_info(" + Literal(table) + ");"), StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// SQL string literal with single quotes doubled, used for every value built into queries.
        /// </summary>
        private static string Literal(string value) { return "'" + value.Replace("'", "''") + "'"; }
        /// <summary>
        /// SQL identifier with double quotes doubled, used for table and column names.
        /// </summary>
        private static string Identifier(string value) { return "\"" + value.Replace("\"", "\"\"") + "\""; }

        /// <summary>
        /// Writes text to a randomly named temp file in the same directory, created with CreateNew,
        /// encoded as UTF-8 without BOM and flushed to disk. When expectedText is given and the
        /// current content differs, it throws and the target stays unchanged. Otherwise it replaces
        /// or moves the temp file into place, and the finally block removes any temp file left
        /// over.
        /// </summary>
        internal static void AtomicWrite(string path, string text, string root, string expectedText = null) {
            EnsureSafe(path, root);
            string directory = Path.GetDirectoryName(path);
            string temp = Path.Combine(directory, ".w-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            EnsureSafe(temp, root);
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) { writer.Write(text); writer.Flush(); stream.Flush(true); }
                EnsureSafe(path, root);
                if (expectedText != null && File.ReadAllText(path, Encoding.UTF8) != expectedText) throw new IOException("记录索引正在更新，请稍后重试。");
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// The separator appended to the boundary keeps a sibling such as "home2" from counting as
        /// inside "home", and allowRoot decides whether the root itself qualifies.
        /// </summary>
        internal static bool IsInside(string path, string root, bool allowRoot) {
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string boundary = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return (allowRoot && full.Equals(boundary, StringComparison.OrdinalIgnoreCase)) || full.StartsWith(boundary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Throws InvalidDataException when the path lies outside root or when any existing
        /// component from the path up to root is a reparse point. Components that do not exist are
        /// skipped, and directories above root are not examined.
        /// </summary>
        internal static void EnsureSafe(string path, string root) {
            string full = Path.GetFullPath(path);
            if (!IsInside(full, root, true)) throw new InvalidDataException("记录路径超出指定目录。");
            for (string current = full; current != null; current = Path.GetDirectoryName(current)) {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("记录路径包含链接，已停止清理。");
                string trimmed = current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (trimmed.Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        /// <summary>
        /// Iterative depth-first walk with an explicit stack that lazily yields regular files under
        /// root. Each entry is re-checked with EnsureSafe before use.
        /// </summary>
        private IEnumerable<string> FilesUnder(string root, HashSet<string> ids) {
            EnsureSafe(root, _home);
            if (!Directory.Exists(root)) yield break;
            var directories = new Stack<string>();
            directories.Push(root);
            while (directories.Count > 0) {
                string current = directories.Pop();
                EnsureSafe(current, root);
                foreach (var item in Directory.GetFileSystemEntries(current)) {
                    if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) {
                        // Links not owned by ids are skipped silently. For an owned link,
                        // EnsureSafe throws, so a link tied to a thread being deleted halts the
                        // purge rather than being followed or left behind.
                        if (!OwnsRelativePath(Relative(item), ids, null)) continue;
                        EnsureSafe(item, root);
                        continue;
                    }
                    EnsureSafe(item, root);
                    if (Directory.Exists(item)) { directories.Push(item); continue; }
                    yield return item;
                }
            }
        }
        /// <summary>
        /// Only directories named exactly after an id directly under root are considered.
        /// </summary>
        private void RemoveEmptyOwnedDirectories(string root, HashSet<string> ids) {
            if (!Directory.Exists(root)) return;
            foreach (var id in ids) {
                var directory = Path.Combine(root, id);
                EnsureSafe(directory, root);
                if (Directory.Exists(directory)) RemoveEmptyTree(directory, root);
            }
        }
        /// <summary>
        /// Post-order removal: children are emptied first, and any directory still holding files
        /// survives.
        /// </summary>
        private static void RemoveEmptyTree(string directory, string root) {
            EnsureSafe(directory, root);
            foreach (var child in Directory.GetDirectories(directory)) RemoveEmptyTree(child, root);
            if (Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory);
        }

        /// <summary>
        /// Only one deletion runs on a Codex home at a time, across processes. A second attempt
        /// fails with the sharing or lock violation while the lease is held.
        /// </summary>
        internal ConversationOperationLease AcquireOperation() {
            // The lock file sits in the home and is left in place after the lease ends.
            string file = Path.Combine(_home, LeaseName);
            EnsureSafe(file, _home);
            return new ConversationOperationLease(file);
        }
    }

    /// <summary>
    /// Holds the home's lock file open without sharing until disposed. Windows refuses any other
    /// open of it; the one-byte lock does the same for other processes under Mono, whose share
    /// modes hold only within one process.
    /// </summary>
    internal sealed class ConversationOperationLease : IDisposable {
        private readonly FileStream _stream;

        internal ConversationOperationLease(string path) {
            _stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // If the byte lock fails, the stream is disposed before rethrowing so a failed attempt
            // does not keep the file open.
            try { _stream.Lock(0, 1); } catch { _stream.Dispose(); throw; }
        }

        /// <summary>
        /// Closing the stream releases both the open-without-sharing and the byte lock.
        /// </summary>
        public void Dispose() { _stream.Dispose(); }
    }
}
