/*
 * Runs a single-instance WinForms launcher. Main builds a per-profile name for a named mutex and
 * an auto-reset event. A second launch sets the event and exits, while the first runs MainForm and
 * polls the event on a UI timer to bring the form back from the tray. AppPaths resolves the
 * profile folder, which the ZCODELINK_TEST_APPDATA variable can redirect, holding settings.json
 * and session.dat. LauncherSettings reads and writes settings.json through JavaScriptSerializer,
 * DpapiStore converts strings to and from base64 DPAPI ciphertext for the current user, and
 * PaymentCheckoutView opens a checkout page in WebView2 with a form-encoded POST.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZCodeLink
{
    internal static class Program
    {
        public const string AppName = "ZCodeLink";
        public const string AppVersion = "1.0.2";

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        [STAThread]
        private static void Main()
        {
            // Both switches lift the legacy MAX_PATH handling in System.IO, so profile paths
            // longer than 260 characters still work.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            string activationName = @"Local\ZCodeLink";
            // With a test root set, the names get a suffix of 64 hex characters from SHA-256.
            // Launches against different test folders then neither block nor wake each other.
            // Uppercasing the full path makes "c:\t" and "C:\T\" (after GetFullPath normalisation)
            // yield the same names.
            string testProfileRoot = Environment.GetEnvironmentVariable("ZCODELINK_TEST_APPDATA");
            if (!string.IsNullOrWhiteSpace(testProfileRoot))
            {
                using (SHA256 sha = SHA256.Create())
                {
                    string fullRoot = Path.GetFullPath(testProfileRoot).ToUpperInvariant();
                    byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(fullRoot));
                    activationName += "." + BitConverter.ToString(digest).Replace("-", "");
                }
            }

            // Auto-reset means each Set from a later launch is consumed by exactly one successful
            // WaitOne(0). Each extra launch therefore triggers one ShowFromTray.
            using (EventWaitHandle activationSignal = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                activationName + ".ShowMainWindow"))
            {
                bool createdNew;
                // With initiallyOwned true, this thread owns the mutex only when createdNew is
                // true. Otherwise another process already holds the name.
                Mutex singleInstance = new Mutex(true, activationName + ".MainWindow", out createdNew);
                try
                {
                    if (!createdNew)
                    {
                        // Passing -1 (ASFW_ANY) lets the running instance take the foreground when
                        // it reacts to the signal, instead of only flashing in the taskbar.
                        AllowSetForegroundWindow(-1);
                        activationSignal.Set();
                        return;
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Pins HTTP calls made through ServicePointManager to TLS 1.2 for the whole
                    // process.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    try
                    {
                        using (MainForm form = new MainForm())
                        using (System.Windows.Forms.Timer activationTimer = new System.Windows.Forms.Timer())
                        {
                            // The WinForms timer ticks on the UI thread, so ShowFromTray needs no
                            // marshalling. WaitOne(0) only tests the event and never blocks the
                            // message loop.
                            activationTimer.Interval = 120;
                            activationTimer.Tick += delegate
                            {
                                if (activationSignal.WaitOne(0)) form.ShowFromTray();
                            };
                            activationTimer.Start();
                            Application.Run(form);
                        }
                    }
                    finally
                    {
                        // Errors from ReleaseMutex are swallowed so the outer finally still
                        // disposes the handle.
                        try { singleInstance.ReleaseMutex(); } catch { }
                    }
                }
                finally { singleInstance.Dispose(); }
            }
        }
    }

    internal static class AppPaths
    {
        public static string Root
        {
            // Each read re-checks the environment variable and calls CreateDirectory, which does
            // nothing if the folder already exists. Callers always get an existing directory.
            get
            {
                string testProfileRoot = Environment.GetEnvironmentVariable("ZCODELINK_TEST_APPDATA");
                string root = string.IsNullOrWhiteSpace(testProfileRoot)
                    ? AILink.Paths.ProfileRoot("zcode", Program.AppName)
                    : Path.Combine(Path.GetFullPath(testProfileRoot), Program.AppName);
                Directory.CreateDirectory(root);
                return root;
            }
        }

        public static string SettingsPath { get { return Path.Combine(Root, "settings.json"); } }
        public static string SessionPath { get { return Path.Combine(Root, "session.dat"); } }
    }

    internal static class DpapiStore
    {
        /// <summary>
        /// A null input is encrypted as the empty string, so Protect never returns null. The base64
        /// result can only be decrypted under the same Windows user.
        /// </summary>
        public static string Protect(string plain)
        {
            if (plain == null) plain = "";
            byte[] bytes = Encoding.UTF8.GetBytes(plain);
            byte[] protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        public static string Unprotect(string encoded)
        {
            // Blank input returns "" without touching DPAPI. Malformed base64 throws
            // FormatException and foreign ciphertext throws CryptographicException, and neither is
            // caught here.
            if (string.IsNullOrWhiteSpace(encoded)) return "";
            byte[] bytes = Convert.FromBase64String(encoded);
            byte[] unprotected = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotected);
        }
    }

    /// <summary>
    /// The public fields are what JavaScriptSerializer reads and writes. Keys missing from the JSON
    /// keep these initializer values, so an old file gains new defaults.
    /// </summary>
    internal sealed class LauncherSettings
    {
        public string BaseUrl = "https://api.relay.example";
        public string Username = "";
        public string PasswordProtected = "";
        public int DebugPort = 9230;
        public bool RememberPassword = true;
        public double QuotaPerUnit = 500000;

        /// <summary>
        /// Reads one profile's settings.json; a missing or unreadable file gives the defaults.
        /// </summary>
        public static LauncherSettings Load(string path)
        {
            try
            {
                // A file containing just "null" deserializes to null and falls back to defaults.
                // Parse and IO errors land in the empty catch.
                if (File.Exists(path)) return new JavaScriptSerializer().Deserialize<LauncherSettings>(File.ReadAllText(path, Encoding.UTF8)) ?? new LauncherSettings();
            }
            catch { }
            return new LauncherSettings();
        }

        public void Save(string path)
        {
            // Overwrites the whole file with every field serialized. The target directory must
            // already exist.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }
    }

    internal sealed class AccountService : CodexLauncher.AccountService
    {
        public AccountService() : base(AppPaths.SessionPath, false) { }
    }

    internal sealed class PaymentCheckoutView : UserControl
    {
        private readonly Microsoft.Web.WebView2.Core.CoreWebView2Environment _environment;
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView;
        /// <summary>
        /// Kept until navigation completes because WebView2 reads the POST body from this stream.
        /// </summary>
        private Stream _postData;

        public event EventHandler CloseRequested;

        public PaymentCheckoutView(Microsoft.Web.WebView2.Core.CoreWebView2Environment environment)
        {
            if (environment == null) throw new ArgumentNullException("environment");
            _environment = environment;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            var top = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor = Color.FromArgb(244, 242, 248),
                Padding = new Padding(16, 0, 0, 0)
            };
            var title = new Label
            {
                Dock = DockStyle.Fill,
                Text = "安全支付",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(25, 39, 60)
            };
            var close = new Button
            {
                Dock = DockStyle.Right,
                Width = 48,
                Text = "×",
                AccessibleName = "关闭支付",
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 14F),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(72, 86, 104),
                TabStop = true
            };
            close.FlatAppearance.BorderSize = 0;
            // Copying the delegate to a local first means an unsubscribe between the null check
            // and the call cannot cause a NullReferenceException.
            close.Click += delegate
            {
                EventHandler handler = CloseRequested;
                if (handler != null) handler(this, EventArgs.Empty);
            };
            // Dock layout handles the last-added control first. The close button therefore claims
            // the right edge before the title fills the rest, and the top panel claims its 48
            // pixels before the web view fills below.
            top.Controls.Add(title);
            top.Controls.Add(close);
            _webView = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
            Controls.Add(top);
        }

        public async Task NavigatePostAsync(string checkoutUrl, string formBody)
        {
            // CoreWebView2 stays null until this initialisation finishes, so every settings and
            // event line must come after the await.
            await _webView.EnsureCoreWebView2Async(_environment);
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
            // Frees the POST body once navigation ends, whether it succeeded or failed.
            _webView.CoreWebView2.NavigationCompleted += delegate
            {
                DisposePostData();
            };
            // Popup requests for http or https open in this same view. Other schemes and malformed
            // URIs stay unhandled and get WebView2's default behaviour.
            _webView.CoreWebView2.NewWindowRequested += delegate(object s, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
            {
                Uri target;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target) &&
                    (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp))
                {
                    e.Handled = true;
                    _webView.CoreWebView2.Navigate(target.AbsoluteUri);
                }
            };
            // A null body becomes an empty POST. The stream is read-only over the encoded bytes.
            byte[] body = Encoding.UTF8.GetBytes(formBody ?? "");
            _postData = new MemoryStream(body, false);
            var request = _environment.CreateWebResourceRequest(
                checkoutUrl,
                "POST",
                _postData,
                "Content-Type: application/x-www-form-urlencoded\r\n");
            _webView.CoreWebView2.NavigateWithWebResourceRequest(request);
        }

        private void DisposePostData()
        {
            // Interlocked.Exchange hands the stream to exactly one caller, so NavigationCompleted
            // and Dispose racing each other never dispose it twice.
            Stream stream = Interlocked.Exchange(ref _postData, null);
            if (stream != null) try { stream.Dispose(); } catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposePostData();
                try { _webView.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
