/*
 * Resolves where the app keeps its data and starts one Windows Forms shell per data root. Paths
 * builds every folder from either the test-data environment variable or the user's profile
 * folders, so setting that variable moves all storage at once. Main uses a named mutex to detect a
 * running copy. A second launch signals the first copy through named events, waits briefly for an
 * acknowledgement, and exits. The owning process installs error hooks and runs the shell, with a
 * timer polling those events on the UI thread.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AILink {
    // Runtime profiles and global settings stay separate to preserve shared behavior.
    internal static class Paths {
        /// <summary>
        /// The variable is read again on every access, so changing it while running changes every
        /// path below.
        /// </summary>
        internal static bool IsTest { get { return !String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("AILINK_TEST_APPDATA")); } }
        /// <summary>
        /// Callers check IsTest first, because with the variable unset Path.GetFullPath would
        /// receive null and throw.
        /// </summary>
        internal static string TestRoot { get { return Path.GetFullPath(Environment.GetEnvironmentVariable("AILINK_TEST_APPDATA")); } }
        internal static string Root { get { return IsTest ? TestRoot : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AILinkPro"); } }
        internal static string ProfileRoot(string profile, string legacy) {
            // Profile data goes under roaming ApplicationData, while Root uses
            // LocalApplicationData.
            string root = Path.Combine(IsTest ? TestRoot : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AILinkPro", profile);
            // Migration runs only when the profile folder is first created. Copies never
            // overwrite, and a failed copy just leaves that file absent.
            if (!Directory.Exists(root)) {
                Directory.CreateDirectory(root);
                if (!IsTest) {
                    string legacyRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), legacy);
                    foreach (string name in new[] { "settings.json", "session.dat", "token-vault.dat" }) {
                        string source = Path.Combine(legacyRoot, name);
                        try { if (File.Exists(source)) File.Copy(source, Path.Combine(root, name), false); } catch {}
                    }
                }
            }
            // Recovery runs on every call, not only when the folder is first created.
            if (!IsTest) SessionRecovery.Recover(root, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), legacy));
            return root;
        }
        internal static string ProfileLocal(string profile) { return Path.Combine(Root, "profiles", profile); }
        /// <summary>
        /// For example, profile "codex" maps to ".codex" under the user profile folder outside test
        /// mode.
        /// </summary>
        internal static string ConfigHome(string profile) { return IsTest ? Path.Combine(TestRoot, "homes", profile) : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "." + profile); }
        internal static string CcSwitchPath { get { return IsTest ? Path.Combine(TestRoot, "cc-switch", "cc-switch.db") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cc-switch", "cc-switch.db"); } }
        internal static Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions WebOptions(string profile) {
            int basePort;
            string args = String.Empty;
            // The bounds keep basePort + 2 at most 65533, within the valid port range.
            if (IsTest && Int32.TryParse(Environment.GetEnvironmentVariable("AILINK_TEST_UI_PORT"), out basePort) && basePort > 1024 && basePort < 65532) {
                // "codex" gets offset 0, "zcode" gets 1, and any other profile gets 2, so a base
                // of 9222 gives zcode port 9223.
                int offset = profile == "codex" ? 0 : (profile == "zcode" ? 1 : 2);
                args += " --remote-debugging-port=" + (basePort + offset);
            }
            return new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(args);
        }
    }
    internal static class Entry {
        [STAThread]
        static void Main(string[] args) {
            // These switches are set first, before any path handling in this process.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            string mutexName = "Local\\AILinkPro";
            if (Paths.IsTest) using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create()) {
                // Hashing the upper-cased test root gives each test folder its own mutex and event
                // names. Roots that differ only in letter case therefore share one instance.
                mutexName += "." + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Paths.TestRoot.ToUpperInvariant()))).Replace("-", "");
                foreach (string key in new[] { "CODEXLINK_TEST_APPDATA", "CLAUDELINK_TEST_APPDATA", "ZCODELINK_TEST_APPDATA" }) Environment.SetEnvironmentVariable(key, Paths.TestRoot);
                Environment.SetEnvironmentVariable("CODEXLINK_TEST_CODEX_HOME", Paths.ConfigHome("codex"));
            }
            // Show and Exit auto-reset, so one timer tick consumes each request. Restored is
            // manual-reset so the waiting launcher sees it.
            using (EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.AutoReset, mutexName + ".Show")) using (EventWaitHandle restored = new EventWaitHandle(false, EventResetMode.ManualReset, mutexName + ".Restored")) using (EventWaitHandle shutdown = new EventWaitHandle(false, EventResetMode.AutoReset, mutexName + ".Exit")) {
                using (Mutex instance = new Mutex(false, mutexName + ".Main")) {
                    bool owns;
                    // An abandoned mutex means the previous owner died without releasing it, and
                    // the wait still grants ownership.
                    try { owns = instance.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
                    if (!owns) {
                        Native.AllowSetForegroundWindow(-1);
                        // Restored is reset before Show is set, so a stale acknowledgement from an
                        // earlier launch is not mistaken for this one. The wait gives up after
                        // five seconds either way.
                        restored.Reset();
                        signal.Set();
                        restored.WaitOne(TimeSpan.FromSeconds(5));
                        return;
                    }
                    try {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs error) { ReportError(error.Exception); };
                        AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs error) { Diagnostics.Record("unhandled", error.ExceptionObject as Exception ?? new Exception("进程异常退出")); };
                        TaskScheduler.UnobservedTaskException += delegate(object sender, UnobservedTaskExceptionEventArgs error) { Diagnostics.Record("background-task", error.Exception); error.SetObserved(); };
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs error) {
                            Diagnostics.Record("wpf-dispatcher", error.Exception);
                            string stack = error.Exception.StackTrace ?? "";
                            // Only WebView2-related InvalidOperationException or COMException is
                            // marked handled; every other dispatcher exception is recorded and
                            // left unhandled.
                            if (stack.Contains("Microsoft.Web.WebView2") && (error.Exception is InvalidOperationException || error.Exception is System.Runtime.InteropServices.COMException)) error.Handled = true;
                        };
                        using (Shell shell = new Shell(args)) using (System.Windows.Forms.Timer bridge = new System.Windows.Forms.Timer { Interval = 150 }) {
                        bridge.Tick += delegate {
                            // Exit is checked before Show, so an exit request wins when both
                            // arrive in the same 150 ms tick.
                            if (shutdown.WaitOne(0)) { shell.ExitApplication(); return; }
                            // Restored is set only after Restore returns, which releases the
                            // waiting second launch.
                            if (signal.WaitOne(0)) { shell.Restore(); restored.Set(); }
                        };
                        bridge.Start();
                        Application.Run(shell);
                        }
                    } catch (Exception error) { ReportError(error); } finally { instance.ReleaseMutex(); }
                }
            }
        }
        // Persist a copy so unattended failures remain diagnosable after the process exits.
        static void ReportError(Exception error) {
            // A failed log write is ignored so the dialog below still appears.
            try { Directory.CreateDirectory(Paths.Root); File.AppendAllText(Path.Combine(Paths.Root, "运行记录.log"), DateTime.Now.ToString("s") + " " + error + Environment.NewLine, Encoding.UTF8); } catch {}
            GlassDialog.Show("打开界面失败：" + error.Message + "\n请确认已安装 Microsoft Edge WebView2 Runtime。", "AI Link Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
