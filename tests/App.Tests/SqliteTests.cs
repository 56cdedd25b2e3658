using System;
using System.IO;
using CodexLauncher;
using Xunit;

namespace App.Tests
{
    public class SqliteTests
    {
        [Fact]
        public void CopyScrubAndMergeRestoreOnlyTheMissingThreads()
        {
            string dir = Path.Combine(Path.GetTempPath(), "codexlink-sqlite-" + Guid.NewGuid().ToString("N"));
            string live = Path.Combine(dir, "state_5.sqlite"), backup = Path.Combine(dir, "backup", "state_5.sqlite");
            Directory.CreateDirectory(dir);
            try
            {
                // WAL mode leaves committed rows in a -wal file. The copy must still carry them,
                // and no -wal may sit beside the backup.
                SqliteNative.Exec(live, "PRAGMA journal_mode=WAL;" +
                    "CREATE TABLE threads(id TEXT PRIMARY KEY, rollout_path TEXT NOT NULL, title TEXT);" +
                    "CREATE TABLE thread_dynamic_tools(thread_id TEXT NOT NULL, position INTEGER NOT NULL, name TEXT, PRIMARY KEY(thread_id, position));" +
                    "CREATE TABLE thread_spawn_edges(parent_thread_id TEXT NOT NULL, child_thread_id TEXT PRIMARY KEY);" +
                    "CREATE TABLE logs(message TEXT);" +
                    "INSERT INTO threads VALUES('t1','r1','one'),('t2','r2','two'),('t3','','no rollout');" +
                    "INSERT INTO thread_dynamic_tools VALUES('t2',0,'tool');" +
                    "INSERT INTO thread_spawn_edges VALUES('t1','t2');" +
                    "INSERT INTO logs VALUES('secret');");

                SqliteNative.CreateConsistentCopy(live, backup);
                SqliteNative.ScrubToConversationOnly(backup);
                Assert.Empty(SqliteNative.QueryStrings(backup, "SELECT message FROM logs;"));
                Assert.Equal(new[] { "t1", "t2", "t3" }, SqliteNative.QueryStrings(backup, "SELECT id FROM threads ORDER BY id;"));
                Assert.False(File.Exists(backup + "-wal"));

                // Only t1 is left, under a new title, so the merge must add the missing threads
                // without overwriting existing ones.
                SqliteNative.Exec(live, "DELETE FROM thread_spawn_edges; DELETE FROM thread_dynamic_tools;" +
                    "DELETE FROM threads WHERE id<>'t1'; UPDATE threads SET title='renamed' WHERE id='t1';");
                // 1 = t2 only: t1 already exists and t3 has no rollout. t2's tool and spawn-edge
                // rows come back with it.
                Assert.Equal(1, SqliteNative.MergeMissingThreads(live, backup));
                Assert.Equal(new[] { "renamed", "two" }, SqliteNative.QueryStrings(live, "SELECT title FROM threads ORDER BY id;"));
                Assert.Equal(new[] { "tool" }, SqliteNative.QueryStrings(live, "SELECT name FROM thread_dynamic_tools;"));
                Assert.Equal(new[] { "t1" }, SqliteNative.QueryStrings(live, "SELECT parent_thread_id FROM thread_spawn_edges;"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
