using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodexLauncher;
using Xunit;

namespace App.Tests
{
    /// <summary>A Codex home in a temp folder with a real state_5.sqlite; the test folders point there.</summary>
    public class ConversationDeletionTests : IDisposable
    {
        /// <summary>
        /// The constructor overrides each of these variables, so their earlier values are saved
        /// first and Dispose puts them back for the other test classes that read the same names.
        /// </summary>
        private static readonly string[] Variables = { "CODEXLINK_TEST_CODEX_HOME", "CODEXLINK_TEST_APPDATA", "AILINK_TEST_APPDATA" };
        private readonly Dictionary<string, string> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        /// <summary>
        /// Each test instance gets its own folder under a fresh GUID, so no two runs share a Codex
        /// home or a database.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "codexlink-del-" + Guid.NewGuid().ToString("N"));
        private string Home => Path.Combine(_root, "codex");
        private string Db => Path.Combine(Home, "state_5.sqlite");

        public ConversationDeletionTests()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("CODEXLINK_TEST_CODEX_HOME", Home);
            Environment.SetEnvironmentVariable("CODEXLINK_TEST_APPDATA", Path.Combine(_root, "app"));
            Environment.SetEnvironmentVariable("AILINK_TEST_APPDATA", Path.Combine(_root, "app"));
            // thread_dynamic_tools repeats the thread id with no foreign key, so the deletion has
            // to clear it separately from threads.
            SqliteNative.Exec(Db, "CREATE TABLE threads(id TEXT PRIMARY KEY, rollout_path TEXT NOT NULL, title TEXT);" +
                "CREATE TABLE thread_dynamic_tools(thread_id TEXT NOT NULL, position INTEGER NOT NULL, name TEXT);");
        }

        public void Dispose()
        {
            foreach (var pair in _saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            // Cleanup is best effort: an IOException, such as a file still held open, leaves the
            // folder behind instead of failing the test.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private string Write(string relative, params string[] lines)
        {
            string full = Path.Combine(Home, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, string.Join("\n", lines) + "\n");
            return full;
        }

        /// <summary>
        /// Every rollout opens with a session_meta line carrying the id, and that line is what ties
        /// the file to its conversation.
        /// </summary>
        private string Rollout(string id, string name, params string[] lines) =>
            Write("sessions/2025/01/02/" + name, new[] { "{\"type\":\"session_meta\",\"payload\":{\"id\":\"" + id + "\",\"cwd\":\"/w\"}}" }.Concat(lines).ToArray());

        /// <summary>
        /// The path's single quotes are doubled for SQL; ids are GUIDs and need no escaping. Each
        /// thread also gets one dynamic-tools row, so the purge of that table can be checked.
        /// </summary>
        private void Thread(string id, string rolloutPath) =>
            SqliteNative.Exec(Db, "INSERT INTO threads VALUES('" + id + "','" + rolloutPath.Replace("'", "''") + "','t');" +
                "INSERT INTO thread_dynamic_tools VALUES('" + id + "',0,'tool');");

        [Fact]
        public void DeletionSequencePurgesOneConversationAndKeepsTheSharedAttachment()
        {
            string a = Guid.NewGuid().ToString("D"), b = Guid.NewGuid().ToString("D");
            const string image = "{\"type\":\"response_item\",\"payload\":{\"content\":[{\"type\":\"input_image\",\"image_url\":\"attachments/shared.png\"}]}}";
            string ra = Rollout(a, "rollout-2025-01-02T10-00-00-" + a + ".jsonl", image);
            string rb = Rollout(b, "rollout-2025-01-02T11-00-00-" + b + ".jsonl", image);
            string shared = Write("attachments/shared.png", "png");
            string own = Write("attachments/" + a + "/own.png", "png");
            Thread(a, ra);
            // b is stored with a path relative to the home and a with an absolute one, so both
            // forms have to resolve.
            Thread(b, "sessions/2025/01/02/" + Path.GetFileName(rb));
            string index = Write("session_index.jsonl", "{\"id\":\"" + a + "\",\"thread_name\":\"A\"}", "{\"id\":\"" + b + "\",\"thread_name\":\"B\"}");
            string state = Write(".codex-global-state.json", "{\"titles\":{\"" + a + "\":\"A\",\"" + b + "\":\"B\"},\"pinned\":[\"" + a + "\",\"" + b + "\"]}");

            // The steps CdpInjectorService.DeleteNativeThreadAsync runs around the page's own delete.
            var deletion = new ConversationDeletionService(Home);
            // Even before the lock is taken, the database lookup returns a's rollout relative to
            // the home, with forward slashes.
            Assert.Equal(new[] { "sessions/2025/01/02/" + Path.GetFileName(ra) }, deletion.CollectPathsFromDatabase(a, new List<string>()));
            using (deletion.AcquireOperation())
            {
                // A second acquire while one is held throws at once instead of waiting, so two
                // deletions cannot overlap.
                Assert.ThrowsAny<IOException>(() => deletion.AcquireOperation());
                var paths = deletion.CapturePaths(a);
                deletion.MarkDeleted(a, paths);
                paths = deletion.CapturePaths(a);
                paths.AddRange(deletion.CollectPathsFromDatabase(a, paths));
                // The merged set holds a's own attachment and its rollout, never the shared image
                // that both rollouts point to.
                Assert.Equal(new[] { "attachments/" + a + "/own.png", "sessions/2025/01/02/" + Path.GetFileName(ra) }, paths.OrderBy(p => p));
                deletion.MarkDeleted(a, paths);
                Assert.True(deletion.PurgeLive(new HashSet<string>(new[] { a }, StringComparer.OrdinalIgnoreCase), true) > 0);
                Assert.Empty(deletion.CollectPathsFromDatabase(a, paths));
                // A capture after the purge may only return paths that were already marked.
                Assert.DoesNotContain(deletion.CapturePaths(a), p => !paths.Contains(p));
                deletion.MarkCompleted(a);
            }
            // Acquiring and disposing again shows that leaving the using block released the lock.
            deletion.AcquireOperation().Dispose();

            // The per-conversation attachment folder is removed together with its last file.
            Assert.False(File.Exists(ra) || File.Exists(own) || Directory.Exists(Path.GetDirectoryName(own)));
            Assert.True(File.Exists(rb) && File.Exists(shared));
            Assert.Equal(new[] { b }, SqliteNative.QueryStrings(Db, "SELECT id FROM threads;"));
            Assert.Equal(new[] { b }, SqliteNative.QueryStrings(Db, "SELECT thread_id FROM thread_dynamic_tools;"));
            foreach (var file in new[] { index, state })
            {
                Assert.DoesNotContain(a, File.ReadAllText(file));
                Assert.Contains(b, File.ReadAllText(file));
            }
            Assert.Empty(deletion.PendingIds());
            Assert.Contains(a, deletion.DeletedIds());
        }

        [Theory]
        [InlineData("owned by another conversation")]
        [InlineData("outside the record folders")]
        public void DatabaseRolloutPathThatIsNotTheConversationsStopsTheDeletion(string kind)
        {
            string a = Guid.NewGuid().ToString("D"), b = Guid.NewGuid().ToString("D");
            string target = kind == "outside the record folders"
                ? Write("notes/rollout-" + a + ".jsonl", "{\"type\":\"session_meta\",\"payload\":{\"id\":\"" + a + "\"}}")
                : Rollout(b, "rollout-2025-01-02T11-00-00-" + b + ".jsonl");
            Thread(a, target);

            var deletion = new ConversationDeletionService(Home);
            // Either kind of foreign rollout path makes both lookups throw before any file is
            // touched.
            Assert.Throws<InvalidDataException>(() => deletion.CapturePaths(a));
            Assert.Throws<InvalidDataException>(() => deletion.CollectPathsFromDatabase(a, new List<string>()));
            Assert.True(File.Exists(target));
        }

        [Fact]
        public void ContextIsReadThroughTheDatabaseWhenTheRolloutNameLacksTheId()
        {
            string id = Guid.NewGuid().ToString("D");
            string rollout = Rollout(id, "rollout-renamed.jsonl",
                "{\"type\":\"event_msg\",\"payload\":{\"type\":\"token_count\",\"info\":{\"last_token_usage\":{\"total_tokens\":30000},\"model_context_window\":200000}}}");
            Thread(id, rollout);

            // The upper-cased id shows that the lookup ignores case. The file name carries no id,
            // so only the threads row can lead to the file.
            var snapshot = CdpInjectorService.ReadContextSnapshot(Home, id.ToUpperInvariant());
            Assert.Equal(true, snapshot["available"]);
            Assert.Equal(30000L, snapshot["usedTokens"]);
            // 30000 of 200000 tokens is 15% used, which leaves 85%.
            Assert.Equal(85, snapshot["remainingPercent"]);
        }
    }
}
