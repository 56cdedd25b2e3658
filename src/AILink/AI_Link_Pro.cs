/*
 * Hosts three profile modules (codex, zcode, claude) inside one GlassHost display, switches
 * between them, restarts their web views after failures, and owns the tray icon and the
 * application's shutdown. The Shell form itself stays invisible. The constructor picks the
 * starting profile from window.json or a --profile argument, and the Shown handler then hides the
 * shell, shows the display and switches to that profile. SwitchAsync creates each module form on
 * first use and embeds it as a child control, waits for it to become Ready, and then selects the
 * web view that Attach registered for that form. The shared state is _modules, keyed by profile,
 * and _views, keyed by the module's form; closing only tears things down once _exit is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AILink
{
    internal sealed class Shell : Form
    {
        /// <summary>
        /// Set by the constructor and cleared during closing, so HandleWindowAction returns false
        /// once the shell is gone.
        /// </summary>
        internal static Shell Current;
        private readonly NotifyIcon _tray;
        private readonly System.Windows.Forms.Timer _runtimeTimer;
        private readonly GlassHost _display;
        private readonly Dictionary<string, ILinkModule> _modules = new Dictionary<string, ILinkModule>();
        /// <summary>
        /// Filled by Attach, which keys each web view by the form that contains it; SwitchAsync and
        /// RecoverView look views up by the module's View form.
        /// </summary>
        private readonly Dictionary<Form, ComposedWebView> _views = new Dictionary<Form, ComposedWebView>();
        /// <summary>
        /// Holds the forms currently being recovered, so a second failure report for the same form
        /// is ignored.
        /// </summary>
        private readonly HashSet<Form> _recovering = new HashSet<Form>();
        /// <summary>
        /// Time of the last recovery per form, used to space recoveries at least 10 seconds apart.
        /// </summary>
        private readonly Dictionary<Form, DateTime> _recoveredAt = new Dictionary<Form, DateTime>();
        private readonly string _statePath;
        private Form _checkout;
        private bool _exit;
        /// <summary>
        /// Incremented on every switch so that a switch resuming after its wait can tell whether a
        /// newer one superseded it.
        /// </summary>
        private int _switchRequest;
        private string _selected;

        /// <summary>
        /// Wraps the display's native handle so that WinForms windows and dialogs can be owned by
        /// the WPF display window.
        /// </summary>
        internal System.Windows.Forms.IWin32Window DialogOwner { get { return new HandleOwner(_display.NativeHandle); } }

        internal Shell(string[] args)
        {
            SharedAccount.Service.Changed += AccountChanged;
            Current = this;
            Text = "AI Link Pro dispatcher";
            ShowInTaskbar = false;
            // The dispatcher form is never meant to be seen; the visible UI is _display.
            Opacity = 0;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(460, 640);
            _display = new GlassHost();
            // Lets keyboard input reach the WPF window when it is shown modelessly from the
            // WinForms message loop.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(_display);
            if (Paths.IsTest && Environment.GetEnvironmentVariable("AILINK_TEST_PREVIEW") == "1")
            {
                _display.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                _display.Left = 32;
                _display.Top = 32;
            }
            using (Stream icon = Resources.ForProfile("", "brand.ico")) if (icon != null) Icon = new Icon(icon);
            _statePath = Path.Combine(Paths.Root, "window.json");
            // Falls back to codex. A saved value is used only if IsProfile accepts it, and
            // unreadable or malformed JSON is silently ignored.
            string initial = "codex";
            try
            {
                if (File.Exists(_statePath))
                {
                    Dictionary<string, object> state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(_statePath));
                    object software;
                    if (state != null && state.TryGetValue("software", out software) && IsProfile(Convert.ToString(software))) initial = Convert.ToString(software);
                }
            }
            catch { }
            // A command-line argument overrides the saved state. For "--profile=zcode",
            // Substring(10) gives "zcode". Unknown keys are skipped, and the last valid argument
            // wins.
            foreach (string arg in args) if (arg.StartsWith("--profile=") && IsProfile(arg.Substring(10))) initial = arg.Substring(10);
            _tray = new NotifyIcon
            {
                Text = "AI Link Pro 1.0.2",
                Icon = Icon ?? SystemIcons.Application,
                Visible = true
            };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("打开 AI Link Pro", null, delegate { Restore(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Codex Link", null, delegate { Restore(); Switch("codex"); });
            menu.Items.Add("ZCode Link", null, delegate { Restore(); Switch("zcode"); });
            menu.Items.Add("Claude Link", null, delegate { Restore(); Switch("claude"); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, delegate { _exit = true; Close(); });
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate { Restore(); };
            _runtimeTimer = new System.Windows.Forms.Timer { Interval = 900 };
            _runtimeTimer.Tick += delegate { UpdateRuntime(false); };
            _runtimeTimer.Start();
            // Switching is deferred until the form is shown, so the module forms it adds are
            // created on a live UI thread.
            Shown += delegate { Hide(); _display.Show(); Switch(initial); };
        }

        internal static bool IsProfile(string key) { return key == "codex" || key == "zcode" || key == "claude"; }
        /// <summary>
        /// The view must already sit inside its module form, because FindForm supplies the
        /// dictionary key.
        /// </summary>
        internal void Attach(ComposedWebView view) { Form form = view.FindForm(); _views[form] = view; _display.Add(view); }
        internal void Detach(ComposedWebView view) { _display.Remove(view); }

        internal async void Switch(string key)
        {
            try { await SwitchAsync(key); }
            catch (Exception error) { Diagnostics.Record("switch-view", error); }
        }

        /// <summary>
        /// Returns null for an unknown key, when the switch was superseded, during exit, or if the
        /// module never became ready.
        /// </summary>
        private async Task<ILinkModule> SwitchAsync(string key)
        {
            if (!IsProfile(key)) return null;
            // Example: switching to codex and then to claude quickly gives requests 1 and 2; when
            // the codex switch resumes, 1 != 2 and it returns null without selecting.
            int request = ++_switchRequest;
            ILinkModule module;
            if (!_modules.TryGetValue(key, out module))
            {
                module = key == "codex" ? (ILinkModule)new CodexLauncher.MainForm() : key == "zcode" ? new ZCodeLink.MainForm() : new ClaudeLauncher.MainForm();
                _modules.Add(key, module);
                Form form = module.View;
                // Turns the module's top-level form into a borderless, docked child of the hidden
                // shell.
                form.TopLevel = false;
                form.FormBorderStyle = FormBorderStyle.None;
                form.MinimumSize = Size.Empty;
                form.MaximumSize = Size.Empty;
                form.Dock = DockStyle.Fill;
                Controls.Add(form);
                form.Show();
                if (!module.Ready) module.InitializeView();
            }
            // Polls every 50 ms for up to 30 seconds, and stops early if the module's form has
            // been disposed.
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!module.Ready && !module.View.IsDisposed && DateTime.UtcNow < deadline)
                await Task.Delay(50);
            if (IsDisposed || _exit || request != _switchRequest) return null;
            if (!module.Ready) { GlassDialog.Show("界面加载未完成，请关闭后重试。", "AI Link Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
            module.AccountChanged();
            _selected = key;
            CloseCheckout();
            // Requires that Attach has already registered a view for this module's form; otherwise
            // the lookup throws and Switch records the error.
            _display.Select(_views[module.View]);
            UpdateRuntime(true);
            try
            {
                Directory.CreateDirectory(Paths.Root);
                // Persists the choice so the next start opens the same profile; write failures are
                // ignored.
                File.WriteAllText(_statePath, new JavaScriptSerializer().Serialize(new { software = key }), System.Text.Encoding.UTF8);
            }
            catch { }
            return module;
        }

        internal Task OpenTopupAsync()
        {
            // Continuations run asynchronously, so callers awaiting this task do not resume inside
            // the UI callback that completes it.
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (IsDisposed || _exit) { completion.SetException(new InvalidOperationException("AI Link Pro 正在退出。")); return completion.Task; }
            try
            {
                // Marshals onto the UI thread. BeginInvoke throws InvalidOperationException when
                // no window handle exists, which the outer catch turns into a faulted task.
                BeginInvoke(new MethodInvoker(async delegate
                {
                    try
                    {
                        Restore();
                        ILinkModule module = await SwitchAsync("codex");
                        if (module == null) throw new InvalidOperationException("充值页面尚未就绪。");
                        module.AccountChanged();
                        // Tells the codex page to navigate to its top-up view; the restore is
                        // repeated afterwards so the window is in front once the switch has
                        // finished.
                        _views[module.View].CoreWebView2.PostWebMessageAsJson("{\"type\":\"navigate-topup\"}");
                        Restore();
                        completion.TrySetResult(true);
                    }
                    catch (Exception error) { completion.TrySetException(error); }
                }));
            }
            catch (InvalidOperationException error) { completion.TrySetException(error); }
            return completion.Task;
        }

        private void AccountChanged()
        {
            Diagnostics.Dispatch(this, delegate
            {
                if (_exit) return;
                // Iterates over a copy so the loop is unaffected if a module's handler changes
                // _modules.
                foreach (ILinkModule module in _modules.Values.ToArray()) module.AccountChanged();
                // Logging out also closes any open payment window.
                if (!SharedAccount.Service.State.LoggedIn) CloseCheckout();
            });
        }

        internal void RecoverView(ComposedWebView failed, string reason)
        {
            Diagnostics.Dispatch(this, async delegate
            {
                if (_exit) return;
                // Finds the module whose registered view is the failed instance, compared by
                // reference.
                KeyValuePair<string, ILinkModule> item = _modules.FirstOrDefault(candidate => _views.ContainsKey(candidate.Value.View) && object.ReferenceEquals(_views[candidate.Value.View], failed));
                // HashSet.Add returns false when this form is already being recovered, so
                // overlapping reports do not start a second recovery.
                if (item.Value == null || !_recovering.Add(item.Value.View)) return;
                Form form = item.Value.View;
                try
                {
                    Diagnostics.Record("webview-process", new InvalidOperationException(item.Key + ": " + reason));
                    DateTime last;
                    // Example: if the last recovery was 4 seconds ago, this waits the remaining 6
                    // seconds before trying again.
                    if (_recoveredAt.TryGetValue(form, out last) && DateTime.UtcNow - last < TimeSpan.FromSeconds(10)) await Task.Delay(TimeSpan.FromSeconds(10) - (DateTime.UtcNow - last));
                    if (_exit) return;
                    _recoveredAt[form] = DateTime.UtcNow;
                    item.Value.RecoverView();
                    DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                    while (!item.Value.Ready && !_exit && DateTime.UtcNow < deadline) await Task.Delay(100);
                    if (!_exit && item.Value.Ready)
                    {
                        item.Value.AccountChanged();
                        // Re-selects the view only if its profile is still the one on screen.
                        if (_selected == item.Key) _display.Select(_views[form]);
                    }
                }
                catch (Exception error) { Diagnostics.Record("webview-recovery", error); }
                finally { _recovering.Remove(form); }
            });
        }

        internal void UpdateRuntime(bool completed)
        {
            if (IsDisposed || _exit) return;
            // The timer and callers on other threads funnel through here, and the call is
            // re-posted to the UI thread; posting fails quietly once the handle is gone.
            if (InvokeRequired)
            {
                try { BeginInvoke(new MethodInvoker(delegate { UpdateRuntime(completed); })); }
                catch (InvalidOperationException) { }
                return;
            }
            foreach (KeyValuePair<string, ILinkModule> item in _modules)
                if (item.Value.Ready) item.Value.Runtime(Targets.IsRunning(item.Key), completed);
        }

        internal static bool HandleWindowAction(string action, Dictionary<string, object> payload)
        {
            if (Current == null) return false;
            if (action == "switch-software") { object software; if (payload != null && payload.TryGetValue("software", out software)) Current.Switch(Convert.ToString(software)); return true; }
            // Releases mouse capture and sends WM_NCLBUTTONDOWN with HTCAPTION, so Windows starts
            // a native drag of the display window.
            if (action == "drag-window") { Native.ReleaseCapture(); Native.SendMessage(Current._display.NativeHandle, 0x00A1, 2, 0); return true; }
            if (action == "window-minimize") { Current._display.WindowState = System.Windows.WindowState.Minimized; return true; }
            if (action == "window-maximize") { Current._display.WindowState = Current._display.WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized; return true; }
            // Closing from the page only hides the display; the tray icon keeps the application
            // alive.
            if (action == "window-close") { Current._display.Hide(); return true; }
            // Exiting from the page is honoured only in test mode.
            if (action == "exit-application" && Paths.IsTest) { Current._exit = true; Current.Close(); return true; }
            return false;
        }

        internal void Restore()
        {
            _display.Show();
            if (_display.WindowState == System.Windows.WindowState.Minimized) _display.WindowState = System.Windows.WindowState.Normal;
            IntPtr target = Native.GetLastActivePopup(_display.NativeHandle);
            // Falls back to the display itself when there is no popup, the popup is hidden, or it
            // has the WS_EX_NOACTIVATE extended style, read through GWL_EXSTYLE (-20).
            if (target == IntPtr.Zero || !Native.IsWindowVisible(target) || (Native.GetWindowLongPtr(target, -20).ToInt64() & 0x08000000L) != 0)
                target = _display.NativeHandle;
            _display.Activate();
            Native.BringWindowToTop(target);
            Native.SetForegroundWindow(target);
        }

        internal void ExitApplication() { _exit = true; Close(); }

        internal void ShowCheckout(Control control)
        {
            // Only one payment window exists at a time; any previous one is closed and disposed
            // first.
            CloseCheckout();
            _checkout = new Form { Text = "AI Link Pro · 付款页面", ClientSize = new Size(460, 640), StartPosition = FormStartPosition.CenterScreen, Icon = Icon, MinimumSize = new Size(320, 440) };
            control.Dock = DockStyle.Fill;
            _checkout.Controls.Add(control);
            _checkout.Show(DialogOwner);
        }

        internal void CloseCheckout()
        {
            if (_checkout == null) return;
            // The field is cleared before Close so that a re-entrant CloseCheckout sees null and
            // returns.
            Form form = _checkout; _checkout = null; form.Close(); form.Dispose();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close without _exit only hides the display; tray Exit, ExitApplication and
            // test-mode exit set _exit first so that the real teardown runs.
            if (!_exit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; _display.Hide(); return; }
            // Teardown unsubscribes from account changes and stops the timer before the modules
            // prepare to exit, so no further callbacks reach the modules during shutdown.
            SharedAccount.Service.Changed -= AccountChanged;
            _exit = true;
            _runtimeTimer.Stop();
            _tray.Visible = false;
            _tray.Dispose();
            CloseCheckout();
            foreach (ILinkModule module in _modules.Values) module.PrepareExit();
            _display.Exit();
            Current = null;
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// Minimal IWin32Window that exposes a raw handle, used as the owner of WinForms windows.
    /// </summary>
    internal sealed class HandleOwner : System.Windows.Forms.IWin32Window
    {
        private readonly IntPtr _handle;
        internal HandleOwner(IntPtr handle) { _handle = handle; }
        public IntPtr Handle { get { return _handle; } }
    }
}
