/*
 * Wraps the native SQLite library through P/Invoke so callers can run statements, read query
 * results, take consistent online copies, empty every table outside a kept set, and merge missing
 * thread rows from a backup into a live database. Each public operation first calls
 * EnsureInitialized, so the DLL search directory is set before any native call resolves. Each
 * helper opens its own connection by path and passes SQL and paths as NUL-terminated UTF-8 in
 * unmanaged memory. It closes that connection in finally blocks, so no connection or statement
 * outlives a call. The larger operations (scrub, copy, merge) are built from Exec, QueryStrings,
 * QueryRows and QueryLong, with integrity checks before and after. The only shared state is the
 * one-time initialization flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CodexLauncher
{
    /// <summary>
    /// Static, so every caller shares the single initialization flag; every method runs
    /// synchronously on the calling thread, including the backup retry loop that sleeps between
    /// attempts.
    /// </summary>
    internal static class SqliteNative
    {
        /// <summary>
        /// Result codes and open flags carry the SQLite C API values; open flags combine with
        /// bitwise OR, for example READWRITE | CREATE gives 0x6.
        /// </summary>
        const int SQLITE_OK = 0;
        const int SQLITE_BUSY = 5;
        const int SQLITE_LOCKED = 6;
        const int SQLITE_ROW = 100;
        const int SQLITE_DONE = 101;
        const int SQLITE_OPEN_READONLY = 0x00000001;
        const int SQLITE_OPEN_READWRITE = 0x00000002;
        const int SQLITE_OPEN_CREATE = 0x00000004;
        /// <summary>
        /// InitGate serializes Init so concurrent first calls set the DLL directory only once;
        /// _inited is read and written only under that lock.
        /// </summary>
        static readonly object InitGate = new object();
        static bool _inited;

        /// <summary>
        /// SetDllDirectory changes the process-wide DLL search path, so the e_sqlite3 imports below
        /// resolve from the directory passed to Init; it has to run before the first SQLite call
        /// because P/Invoke loads the library on first use.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);
        /// <summary>
        /// Text arguments are passed as IntPtr so the code controls the encoding itself; SQLite
        /// expects UTF-8, which default string marshaling does not produce.
        /// </summary>
        [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_open_v2(IntPtr filename, out IntPtr db, int flags, IntPtr zVfs);
        [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_exec(IntPtr db, IntPtr sql, IntPtr callback, IntPtr arg, out IntPtr errMsg);
        [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_close(IntPtr db);
        [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)] static extern void sqlite3_free(IntPtr ptr);
        [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_prepare_v2(IntPtr db, IntPtr zSql, int nByte, out IntPtr ppStmt, IntPtr pzTail);
        [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_step(IntPtr pStmt);
        /// <summary>
        /// The returned pointer belongs to the statement and is only valid until the next step or
        /// finalize, so PtrToUtf8 copies it at once.
        /// </summary>
        [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr sqlite3_column_text(IntPtr pStmt, int iCol);
        [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_finalize(IntPtr pStmt);
        [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_column_count(IntPtr pStmt);
        [DllImport("e_sqlite3.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr sqlite3_column_name(IntPtr pStmt, int iCol);
        [DllImport("e_sqlite3.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr sqlite3_errmsg(IntPtr db);
        [DllImport("e_sqlite3.dll", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_busy_timeout(IntPtr db, int milliseconds);
        [DllImport("e_sqlite3.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr sqlite3_backup_init(IntPtr destinationDb, IntPtr destinationName, IntPtr sourceDb, IntPtr sourceName);
        [DllImport("e_sqlite3.dll", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_backup_step(IntPtr backup, int pageCount);
        [DllImport("e_sqlite3.dll", CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_backup_finish(IntPtr backup);

        /// <summary>
        /// Idempotent: after the first success, later calls return at once even with a different
        /// directory. If validation or SetDllDirectory fails, _inited stays false and a later call
        /// can try again.
        /// </summary>
        public static void Init(string dllDirectory)
        {
            lock (InitGate)
            {
                if (_inited) return;
                if (string.IsNullOrWhiteSpace(dllDirectory) || !Directory.Exists(dllDirectory))
                    throw new DirectoryNotFoundException("SQLite runtime directory not found: " + dllDirectory);
                if (!SetDllDirectory(dllDirectory))
                    throw new InvalidOperationException("无法加载 SQLite 运行库目录。");
                _inited = true;
            }
        }

        /// <summary>
        /// Looks for the native library in the application base directory and fails early with
        /// FileNotFoundException naming the expected path, rather than letting the first P/Invoke
        /// fail on its own. Returns that full DLL path.
        /// </summary>
        public static string EnsureInitialized()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string dll = Path.Combine(dir, "e_sqlite3.dll");
            if (!File.Exists(dll))
                throw new FileNotFoundException("请完整安装 AI Link Pro，缺少 SQLite 运行组件。", dll);
            Init(dir);
            return dll;
        }
        /// <summary>
        /// Copies the string as UTF-8 into unmanaged memory and adds one zero byte; the caller owns
        /// the block and must free it with FreeHGlobal. Null becomes an empty string. Example:
        /// "main" is 4 bytes, so 5 bytes are allocated with the terminator at offset 4.
        /// </summary>
        static IntPtr AllocUtf8z(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? string.Empty);
            IntPtr p = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            Marshal.WriteByte(p, bytes.Length, 0);
            return p;
        }
        /// <summary>
        /// Scans for the first zero byte to get the length, then decodes that many bytes as UTF-8.
        /// A null pointer, which column_text returns for SQL NULL, yields an empty string, so
        /// callers see NULL and '' the same way.
        /// </summary>
        static string PtrToUtf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return string.Empty;
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            byte[] b = new byte[len];
            Marshal.Copy(p, b, 0, len);
            return Encoding.UTF8.GetString(b);
        }
        /// <summary>
        /// Opens read-write, creating the file if it is absent, and hands the whole text to
        /// sqlite3_exec. That call runs each semicolon-separated statement in order and stops at
        /// the first failure, which lets callers send a multi-statement script such as a
        /// BEGIN...COMMIT batch over one connection.
        /// </summary>
        public static void Exec(string dbPath, string sql)
        {
            EnsureInitialized();
            IntPtr db; IntPtr msg; IntPtr pPath = AllocUtf8z(dbPath);
            int rc;
            try
            {
                rc = sqlite3_open_v2(pPath, out db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, IntPtr.Zero);
            }
            finally
            {
                // Freed in finally so the path buffer is released even if the open call throws.
                Marshal.FreeHGlobal(pPath);
            }
            // A failed open still hands back a connection, which must be closed.
            if (rc != SQLITE_OK) { sqlite3_close(db); throw new Exception("sqlite open failed, rc=" + rc); }
            try
            {
                // Makes SQLite retry for up to 15 seconds while another connection holds a lock,
                // instead of returning SQLITE_BUSY at once.
                sqlite3_busy_timeout(db, 15000);
                IntPtr pSql = AllocUtf8z(sql);
                try
                {
                    rc = sqlite3_exec(db, pSql, IntPtr.Zero, IntPtr.Zero, out msg);
                }
                finally
                {
                    Marshal.FreeHGlobal(pSql);
                }
                if (rc != SQLITE_OK)
                {
                    // The error text is copied into a managed string before sqlite3_free releases
                    // it; on success msg is never read.
                    string message = PtrToUtf8(msg);
                    if (msg != IntPtr.Zero) sqlite3_free(msg);
                    throw new Exception("sqlite exec failed, rc=" + rc + ", " + message);
                }
            }
            finally { sqlite3_close(db); }
        }
        /// <summary>
        /// Opens the file read-only and collects only the first column of each result row as text,
        /// so any further columns are ignored. Used for single-column lookups and, through
        /// QueryLong, for counts.
        /// </summary>
        public static List<string> QueryStrings(string dbPath, string sql)
        {
            EnsureInitialized();
            List<string> rows = new List<string>();
            IntPtr db; IntPtr pPath = AllocUtf8z(dbPath);
            int rc;
            try
            {
                rc = sqlite3_open_v2(pPath, out db, SQLITE_OPEN_READONLY, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(pPath);
            }
            if (rc != SQLITE_OK) { sqlite3_close(db); throw new Exception("sqlite open failed, rc=" + rc); }
            try
            {
            sqlite3_busy_timeout(db, 15000);
                IntPtr stmt;
                IntPtr pSql = AllocUtf8z(sql);
                try
                {
                    rc = sqlite3_prepare_v2(db, pSql, -1, out stmt, IntPtr.Zero);
                }
                finally
                {
                    Marshal.FreeHGlobal(pSql);
                }
                // The statement's try/finally begins only after a successful prepare, so finalize
                // runs only on a statement that was created.
                if (rc != SQLITE_OK) throw new Exception("sqlite prepare failed, rc=" + rc);
                try
                {
                    // Step returns ROW for each row and DONE at the end. Any other code, such as
                    // BUSY after the timeout runs out, ends the loop and is reported with the
                    // connection's error text.
                    while ((rc = sqlite3_step(stmt)) == SQLITE_ROW)
                    {
                        rows.Add(PtrToUtf8(sqlite3_column_text(stmt, 0)));
                    }
                    if (rc != SQLITE_DONE) throw new Exception("sqlite query failed, rc=" + rc + ", " + PtrToUtf8(sqlite3_errmsg(db)));
                }
                finally { sqlite3_finalize(stmt); }
            }
            finally { sqlite3_close(db); }
            return rows;
        }

        /// <summary>
        /// Like QueryStrings but returns every column, keyed by column name without regard to case.
        /// readWrite opens read-write without CREATE, so a missing file still fails to open. If two
        /// result columns share a name, the later value overwrites the earlier one in that row.
        /// </summary>
        public static List<Dictionary<string, string>> QueryRows(string dbPath, string sql, bool readWrite = false)
        {
            EnsureInitialized();
            var rows = new List<Dictionary<string, string>>();
            IntPtr db; IntPtr pPath = AllocUtf8z(dbPath);
            int rc;
            try
            {
                rc = sqlite3_open_v2(pPath, out db, readWrite ? SQLITE_OPEN_READWRITE : SQLITE_OPEN_READONLY, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(pPath);
            }
            if (rc != SQLITE_OK) { sqlite3_close(db); throw new Exception("sqlite open failed, rc=" + rc); }
            try
            {
                sqlite3_busy_timeout(db, 15000);
                IntPtr stmt;
                IntPtr pSql = AllocUtf8z(sql);
                try
                {
                    rc = sqlite3_prepare_v2(db, pSql, -1, out stmt, IntPtr.Zero);
                }
                finally
                {
                    Marshal.FreeHGlobal(pSql);
                }
                if (rc != SQLITE_OK) throw new Exception("sqlite prepare failed, rc=" + rc + ", " + PtrToUtf8(sqlite3_errmsg(db)));
                try
                {
                    int cols = sqlite3_column_count(stmt);
                    string[] names = new string[cols];
                    // Names are read once from the prepared statement before stepping, since they
                    // are the same for every row.
                    for (int i = 0; i < cols; i++) names[i] = PtrToUtf8(sqlite3_column_name(stmt, i));
                    while ((rc = sqlite3_step(stmt)) == SQLITE_ROW)
                    {
                        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < cols; i++) row[names[i]] = PtrToUtf8(sqlite3_column_text(stmt, i));
                        rows.Add(row);
                    }
                    if (rc != SQLITE_DONE) throw new Exception("sqlite query failed, rc=" + rc + ", " + PtrToUtf8(sqlite3_errmsg(db)));
                }
                finally { sqlite3_finalize(stmt); }
            }
            finally { sqlite3_close(db); }
            return rows;
        }

        public static bool IntegrityCheck(string dbPath)
        {
            if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                return false;
            var results = QueryStrings(dbPath, "PRAGMA integrity_check;");
            return results.Count == 1 && string.Equals(results[0], "ok", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 把快照中的 SQLite 事实源剥离到“只读对话记录”范围。
        /// </summary>
        public static void ScrubToConversationOnly(string dbPath)
        {
            // Empties every user table outside the kept set in one transaction and checks that
            // each one is now empty. It then folds the WAL into the main file and vacuums, so
            // freed pages do not stay in the file or its side files. Integrity is checked both
            // before and after.
            EnsureInitialized();
            if (!IntegrityCheck(dbPath)) throw new InvalidDataException("会话数据库清理前完整性校验失败。");
            if (!TableExists(dbPath, "threads")) throw new InvalidDataException("会话数据库缺少 threads 表。");

            // Tables named here keep their rows; the set ignores case because SQLite table names
            // are not case-sensitive.
            var preserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "threads", "thread_dynamic_tools", "thread_spawn_edges",
                "_sqlx_migrations", "sqlite_sequence"
            };
            // Names are read on a separate read-only connection before the delete script is built.
            var tables = QueryStrings(dbPath, "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;");
            // secure_delete makes SQLite overwrite deleted content. foreign_keys=OFF turns off key
            // enforcement for this connection, so references neither block nor cascade the
            // deletes. BEGIN IMMEDIATE takes the write lock up front; if any DELETE fails, exec
            // stops before COMMIT and closing the connection rolls the batch back.
            var sql = new StringBuilder("PRAGMA secure_delete=ON;PRAGMA foreign_keys=OFF;BEGIN IMMEDIATE;");
            var scrubbed = new List<string>();
            foreach (string tableName in tables)
            {
                // Names starting with sqlite_ belong to SQLite's internal tables and are never
                // emptied here.
                if (string.IsNullOrWhiteSpace(tableName) || preserved.Contains(tableName) ||
                    tableName.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase))
                    continue;
                sql.Append("DELETE FROM ").Append(QuoteIdentifier(tableName)).Append(';');
                scrubbed.Add(tableName);
            }
            sql.Append("COMMIT;");
            Exec(dbPath, sql.ToString());
            // Each emptied table is counted again on a new connection, and any remaining row
            // aborts the scrub.
            foreach (string tableName in scrubbed)
            {
                if (QueryLong(dbPath, "SELECT COUNT(*) FROM " + QuoteIdentifier(tableName) + ";") != 0)
                    throw new InvalidDataException("备份数据库中的非对话状态未能完全清理。");
            }
            // TRUNCATE checkpointing moves WAL content into the main file. Switching journal_mode
            // to DELETE ends WAL use, and VACUUM then rebuilds the file without the freed pages.
            // VACUUM runs outside any transaction here, which SQLite requires.
            Exec(dbPath, "PRAGMA wal_checkpoint(TRUNCATE);PRAGMA journal_mode=DELETE;VACUUM;");
            // Side files still present after the connection closed are treated as failure.
            if (File.Exists(dbPath + "-wal") || File.Exists(dbPath + "-shm"))
                throw new InvalidDataException("会话数据库清理后仍存在 SQLite 旁车文件。");
            if (!IntegrityCheck(dbPath)) throw new InvalidDataException("会话数据库清理后完整性校验失败。");
        }

        /// <summary>使用 SQLite 在线备份生成源数据库的一致性副本，不依赖外部程序。</summary>
        public static void CreateConsistentCopy(string sourcePath, string destinationPath)
        {
            // Uses SQLite's online backup API to copy pages from a read-only source connection
            // into a freshly created destination. Any existing destination file is deleted first,
            // and the parent directory is created when the path names one.
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new FileNotFoundException("Codex 会话数据库不存在。", sourcePath);
            string destDir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destDir)) Directory.CreateDirectory(destDir);
            if (File.Exists(destinationPath)) File.Delete(destinationPath);

            // Handles start at zero so the outer finally closes only connections that were
            // actually opened.
            IntPtr sourceDb = IntPtr.Zero;
            IntPtr destDb = IntPtr.Zero;
            IntPtr sourcePathPtr = AllocUtf8z(sourcePath);
            int rc;
            try
            {
                rc = sqlite3_open_v2(sourcePathPtr, out sourceDb, SQLITE_OPEN_READONLY, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(sourcePathPtr);
            }
            if (rc != SQLITE_OK) { sqlite3_close(sourceDb); throw new Exception("sqlite source open failed, rc=" + rc); }
            try
            {
                IntPtr destPathPtr = AllocUtf8z(destinationPath);
                try
                {
                    rc = sqlite3_open_v2(destPathPtr, out destDb, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, IntPtr.Zero);
                }
                finally
                {
                    Marshal.FreeHGlobal(destPathPtr);
                }
                // If this open fails, destDb may still be nonzero, and the outer finally closes it
                // along with the source.
                if (rc != SQLITE_OK) throw new Exception("sqlite destination open failed, rc=" + rc);

                sqlite3_busy_timeout(sourceDb, 30000);
                sqlite3_busy_timeout(destDb, 30000);
                // Both sides use the "main" schema, so one buffer serves as both destination and
                // source name; it is freed after the backup finishes.
                IntPtr mainName = AllocUtf8z("main");
                IntPtr backup = IntPtr.Zero;
                try
                {
                    backup = sqlite3_backup_init(destDb, mainName, sourceDb, mainName);
                    if (backup == IntPtr.Zero) throw new Exception("sqlite backup init failed: " + PtrToUtf8(sqlite3_errmsg(destDb)));
                    // The deadline limits only time spent waiting on BUSY or LOCKED. OK steps loop
                    // straight back without checking it, so a large copy that keeps progressing is
                    // not cut off. Example: a source locked for 35 seconds throws on the first
                    // BUSY after about 30 seconds of 100 ms sleeps.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                    while (true)
                    {
                        // Each step copies up to 256 pages; DONE means every page has been copied.
                        rc = sqlite3_backup_step(backup, 256);
                        if (rc == SQLITE_DONE) break;
                        if (rc != SQLITE_OK && rc != SQLITE_BUSY && rc != SQLITE_LOCKED)
                            throw new Exception("sqlite backup failed, rc=" + rc + ", " + PtrToUtf8(sqlite3_errmsg(destDb)));
                        if (rc == SQLITE_OK) continue;
                        if (DateTime.UtcNow >= deadline)
                            throw new Exception("sqlite backup failed, rc=" + rc + ", " + PtrToUtf8(sqlite3_errmsg(destDb)));
                        Thread.Sleep(100);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(mainName);
                    if (backup != IntPtr.Zero)
                    {
                        // Finish releases the backup object and reports its error code. Its
                        // failure is thrown only when the loop reached DONE, so an exception
                        // already raised by the loop is not replaced.
                        int finishRc = sqlite3_backup_finish(backup);
                        if (finishRc != SQLITE_OK && rc == SQLITE_DONE)
                            throw new Exception("sqlite backup finish failed, rc=" + finishRc);
                    }
                }
            }
            finally
            {
                if (destDb != IntPtr.Zero) sqlite3_close(destDb);
                if (sourceDb != IntPtr.Zero) sqlite3_close(sourceDb);
            }
            // Checked after both connections are closed, through a new connection to the copy.
            if (!IntegrityCheck(destinationPath)) throw new InvalidDataException("会话数据库备份完整性校验失败。");
        }

        /// <summary>仅导入当前数据库缺失的线程及相关只读记录，保留任何已存在的线程副本。</summary>
        public static int MergeMissingThreads(string liveDbPath, string backupDbPath)
        {
            // Copies backup threads whose id is absent from the live database, then their tool and
            // spawn-edge rows, in one transaction on the live file with the backup attached.
            // Returns how much the threads row count grew, clamped to 0..int.MaxValue.
            EnsureInitialized();
            if (!IntegrityCheck(liveDbPath)) throw new InvalidDataException("当前会话数据库完整性校验失败。");
            if (!IntegrityCheck(backupDbPath)) throw new InvalidDataException("备份会话数据库完整性校验失败。");
            if (!TableExists(liveDbPath, "threads") || !TableExists(backupDbPath, "threads"))
                throw new InvalidDataException("当前或备份数据库缺少 threads 表。");

            // Only columns present in both schemas are copied. Live-only columns get their
            // defaults or NULL, and GetCompatibleInsertColumns aborts if a required live column is
            // missing from the backup.
            List<string> threadColumns = GetCompatibleInsertColumns(liveDbPath, backupDbPath, "threads");
            RequireColumns(threadColumns, "threads", "id", "rollout_path");
            // Counted before the merge and again after it to get the return value; rows written by
            // other connections in between are included in the difference.
            long beforeCount = QueryLong(liveDbPath, "SELECT COUNT(*) FROM threads;");

            // Single quotes are doubled so the path fits inside a SQL string literal. ATTACH comes
            // before BEGIN because SQLite cannot attach a database inside a transaction.
            string escapedBackup = backupDbPath.Replace("'", "''");
            var sql = new StringBuilder();
            // foreign_keys=ON makes the inserted rows obey any declared foreign keys; the
            // dependent inserts also filter on existing thread ids themselves.
            sql.Append("PRAGMA foreign_keys=ON;")
               .Append("ATTACH DATABASE '").Append(escapedBackup).Append("' AS codexlink_backup;")
               .Append("BEGIN IMMEDIATE;");
            // Threads are inserted first so the EXISTS filters in the later inserts also see the
            // threads just merged.
            AppendThreadMerge(sql, threadColumns);

            // A dependent table is merged only when both databases have it; if either lacks it, it
            // is skipped without error.
            if (TableExists(liveDbPath, "thread_dynamic_tools") && TableExists(backupDbPath, "thread_dynamic_tools"))
            {
                List<string> toolColumns = GetCompatibleInsertColumns(liveDbPath, backupDbPath, "thread_dynamic_tools");
                RequireColumns(toolColumns, "thread_dynamic_tools", "thread_id", "position");
                AppendDynamicToolMerge(sql, toolColumns);
            }

            if (TableExists(liveDbPath, "thread_spawn_edges") && TableExists(backupDbPath, "thread_spawn_edges"))
            {
                List<string> edgeColumns = GetCompatibleInsertColumns(liveDbPath, backupDbPath, "thread_spawn_edges");
                RequireColumns(edgeColumns, "thread_spawn_edges", "parent_thread_id", "child_thread_id");
                AppendSpawnEdgeMerge(sql, edgeColumns);
            }

            sql.Append("COMMIT;");
            Exec(liveDbPath, sql.ToString());
            long afterCount = QueryLong(liveDbPath, "SELECT COUNT(*) FROM threads;");
            if (!IntegrityCheck(liveDbPath)) throw new InvalidDataException("合并后的会话数据库完整性校验失败。");
            // Example: 120 threads before and 125 after returns 5; Max turns a smaller count, as
            // after rows were removed meanwhile, into 0.
            long added = Math.Max(0, afterCount - beforeCount);
            return added > int.MaxValue ? int.MaxValue : (int)added;
        }

        /// <summary>
        /// Looks in sqlite_master for a table, not a view or index, with this name. Quotes are
        /// doubled to keep the name inside the literal, and the = match follows SQLite's default
        /// case-sensitive collation.
        /// </summary>
        static bool TableExists(string dbPath, string tableName)
        {
            string escaped = (tableName ?? string.Empty).Replace("'", "''");
            return QueryStrings(dbPath, "SELECT name FROM sqlite_master WHERE type='table' AND name='" + escaped + "' LIMIT 1;").Count > 0;
        }

        /// <summary>
        /// Walks the live table's columns in declared order and keeps those the backup also has,
        /// matched without regard to case. A live column missing from the backup is allowed only if
        /// it can be left out of the insert: nullable, with a default, or part of the primary key.
        /// Example: live NOT NULL column archived with no default and absent from the backup
        /// throws; with DEFAULT 0 it is simply left out.
        /// </summary>
        static List<string> GetCompatibleInsertColumns(string liveDbPath, string backupDbPath, string tableName)
        {
            string escaped = (tableName ?? string.Empty).Replace("'", "''");
            List<Dictionary<string, string>> liveColumns = QueryRows(liveDbPath, "PRAGMA table_info('" + escaped + "');");
            List<string> backupColumns = QueryStrings(backupDbPath, "SELECT name FROM pragma_table_info('" + escaped + "') ORDER BY cid;");
            var backupSet = new HashSet<string>(backupColumns, StringComparer.OrdinalIgnoreCase);
            var compatible = new List<string>();
            foreach (var column in liveColumns)
            {
                string name;
                if (!column.TryGetValue("name", out name) || string.IsNullOrWhiteSpace(name)) continue;
                if (backupSet.Contains(name)) { compatible.Add(name); continue; }
                string notNull;
                column.TryGetValue("notnull", out notNull);
                string defaultValue;
                column.TryGetValue("dflt_value", out defaultValue);
                string primaryKey;
                column.TryGetValue("pk", out primaryKey);
                if (string.Equals(notNull, "1", StringComparison.Ordinal) &&
                    string.Equals(primaryKey, "0", StringComparison.Ordinal) &&
                    string.IsNullOrEmpty(defaultValue))
                {
                    throw new InvalidDataException("备份数据库与当前 Codex schema 不兼容：" + tableName + "." + name + " 是必填字段且备份中不存在。");
                }
            }
            return compatible;
        }

        /// <summary>
        /// Throws on the first required name missing from the column list; the merge SQL filters
        /// and matches on these columns, so they must be copied.
        /// </summary>
        static void RequireColumns(List<string> columns, string tableName, params string[] required)
        {
            var set = new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
            foreach (string item in required)
            {
                if (!set.Contains(item)) throw new InvalidDataException("备份数据库 " + tableName + " 表缺少 " + item + " 字段。");
            }
        }

        /// <summary>
        /// Example: id and title give "id","title"; the list order is kept so it lines up with
        /// AliasedColumns built from the same list.
        /// </summary>
        static string QuotedColumns(IEnumerable<string> columns)
        {
            var values = new List<string>();
            foreach (string column in columns) values.Add(QuoteIdentifier(column));
            return string.Join(",", values.ToArray());
        }

        /// <summary>
        /// Example: alias b with id and title gives b."id",b."title", matching QuotedColumns
        /// position by position in the INSERT.
        /// </summary>
        static string AliasedColumns(string alias, IEnumerable<string> columns)
        {
            var values = new List<string>();
            foreach (string column in columns) values.Add(alias + "." + QuoteIdentifier(column));
            return string.Join(",", values.ToArray());
        }

        /// <summary>
        /// Skips backup rows whose id or rollout_path is NULL or empty after trimming spaces, and
        /// rows whose id already exists live, so existing threads are never overwritten.
        /// </summary>
        static void AppendThreadMerge(StringBuilder sql, List<string> columns)
        {
            sql.Append("INSERT INTO main.threads (").Append(QuotedColumns(columns)).Append(") ")
               .Append("SELECT ").Append(AliasedColumns("b", columns))
               .Append(" FROM codexlink_backup.threads AS b ")
               .Append("WHERE b.id IS NOT NULL AND trim(b.id)<>'' ")
               .Append("AND b.rollout_path IS NOT NULL AND trim(b.rollout_path)<>'' ")
               .Append("AND NOT EXISTS (SELECT 1 FROM main.threads AS l WHERE l.id=b.id);");
        }

        /// <summary>
        /// Copies tool rows only for threads now present live, and skips any (thread_id, position)
        /// pair the live table already holds.
        /// </summary>
        static void AppendDynamicToolMerge(StringBuilder sql, List<string> columns)
        {
            sql.Append("INSERT INTO main.thread_dynamic_tools (").Append(QuotedColumns(columns)).Append(") ")
               .Append("SELECT ").Append(AliasedColumns("b", columns))
               .Append(" FROM codexlink_backup.thread_dynamic_tools AS b ")
               .Append("WHERE b.thread_id IS NOT NULL AND trim(b.thread_id)<>'' ")
               .Append("AND EXISTS (SELECT 1 FROM main.threads AS t WHERE t.id=b.thread_id) ")
               .Append("AND NOT EXISTS (SELECT 1 FROM main.thread_dynamic_tools AS l ")
               .Append("WHERE l.thread_id=b.thread_id AND l.position=b.position);");
        }

        /// <summary>
        /// Needs both endpoints present live, and skips an edge when the live table already has an
        /// edge for the same child, whatever its parent.
        /// </summary>
        static void AppendSpawnEdgeMerge(StringBuilder sql, List<string> columns)
        {
            sql.Append("INSERT INTO main.thread_spawn_edges (").Append(QuotedColumns(columns)).Append(") ")
               .Append("SELECT ").Append(AliasedColumns("b", columns))
               .Append(" FROM codexlink_backup.thread_spawn_edges AS b ")
               .Append("WHERE b.parent_thread_id IS NOT NULL AND trim(b.parent_thread_id)<>'' ")
               .Append("AND b.child_thread_id IS NOT NULL AND trim(b.child_thread_id)<>'' ")
               .Append("AND EXISTS (SELECT 1 FROM main.threads AS p WHERE p.id=b.parent_thread_id) ")
               .Append("AND EXISTS (SELECT 1 FROM main.threads AS c WHERE c.id=b.child_thread_id) ")
               .Append("AND NOT EXISTS (SELECT 1 FROM main.thread_spawn_edges AS l ")
               .Append("WHERE l.child_thread_id=b.child_thread_id);");
        }

        /// <summary>
        /// Parses the first column of the first row as an invariant-culture integer; no rows or a
        /// non-integer value gives 0.
        /// </summary>
        static long QueryLong(string dbPath, string sql)
        {
            List<string> rows = QueryStrings(dbPath, sql);
            long value;
            return rows.Count > 0 && long.TryParse(rows[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any embedded quote, so a"b becomes "a""b";
        /// null gives an empty quoted identifier.
        /// </summary>
        static string QuoteIdentifier(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }
    }
}
