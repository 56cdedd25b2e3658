namespace AILink;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CodexLauncher;
using Microsoft.Web.WebView2.Core;
using LauncherSettings = ZCodeLink.LauncherSettings;
using DpapiStore = ZCodeLink.DpapiStore;

/// <summary>
/// The page side of a module: runs the jobs its web page asks for and answers it. It is kept apart
/// from the form so it works without a window. Everything that reaches the shell goes through the
/// delegates below, whose lambdas are only compiled when called.
/// Page to form: {type: ready | window-action (action, payload) | login (baseUrl, username,
/// password, remember) | logout | refresh-balance | topup (amount) | start | stop | the module's
/// own jobs}. Form to page: {type: state | done (job, ok, message) | log (text, level) | runtime
/// (running, completed) | overlay (status) | progress (received, total)}.
/// </summary>
internal abstract class ModulePage {
  protected static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
  internal readonly string Profile;
  internal readonly AccountService Account;
  private readonly string _settingsPath;
  private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
  internal Action<string> Post = delegate { };
  internal Func<string, Dictionary<string, object>?, bool> WindowAction = (action, payload) => Shell.HandleWindowAction(action, payload);
  internal Func<Task> OpenTopup = () => Shell.Current.OpenTopupAsync();
  /// <summary>Shows the site's payment form (url, url-encoded body); without it the shell's top-up is opened.</summary>
  internal Func<string, string, Task>? ShowCheckout;
  internal Action<string> OpenUrl = url => { using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { } };
  internal bool Standalone;
  internal bool Ready;
  internal bool Busy { get; private set; }

  protected ModulePage(string profile, AccountService account, string settingsPath) {
    Profile = profile; Account = account; _settingsPath = settingsPath;
  }

  protected abstract string ToolName { get; }
  internal LauncherSettings Settings => LauncherSettings.Load(_settingsPath);
  protected CancellationToken Stopping => _stopping.Token;
  protected void Send(object message) => Post(Json.Serialize(message));
  protected void Log(string text, string level) => Send(new { type = "log", text = PublicMessageSanitizer.Sanitize(text), level });
  internal void Runtime(bool running, bool completed) => Send(new { type = "runtime", running, completed });

  internal void PushState() {
    var settings = Settings;
    var state = new Dictionary<string, object> {
      ["type"] = "state", ["profile"] = Profile, ["standalone"] = Standalone, ["checkout"] = ShowCheckout != null, ["busy"] = Busy, ["running"] = Targets.IsRunning(Profile),
      ["account"] = Account.ToPublicData(),
      ["settings"] = new { baseUrl = settings.BaseUrl, username = settings.Username, rememberPassword = settings.RememberPassword, savedPassword = settings.PasswordProtected.Length > 0 }
    };
    foreach (var item in ModuleState()) state[item.Key] = item.Value;
    Send(state);
  }

  protected virtual Dictionary<string, object> ModuleState() => new Dictionary<string, object>();

  /// <summary>
  /// One message from the page. A job runs only while no other runs; its end is answered with
  /// "done" and a fresh state.
  /// </summary>
  internal async Task HandleMessageAsync(string json) {
    Dictionary<string, object>? message;
    try { message = Json.DeserializeObject(json) as Dictionary<string, object>; } catch (ArgumentException) { return; }
    if (message == null) return;
    string type = Text(message, "type");
    if (type == "ready") { Ready = true; PushState(); return; }
    if (type == "window-action") { WindowAction(Text(message, "action"), message.TryGetValue("payload", out var payload) ? payload as Dictionary<string, object> : null); return; }
    if (Busy) { Send(new { type = "done", job = type, ok = false, message = "请等待当前操作完成。" }); return; }
    Busy = true;
    PushState();
    bool ok = true;
    string text;
    try { text = await RunAsync(type, message); }
    catch (Exception error) { ok = false; text = PublicMessageSanitizer.ToChinese(error.GetBaseException().Message); Diagnostics.Record(Profile + "-" + type, error); }
    finally { Busy = false; }
    Send(new { type = "done", job = type, ok, message = text });
    PushState();
  }

  protected virtual async Task<string> RunAsync(string type, Dictionary<string, object> message) {
    switch (type) {
      case "login":
        var settings = Settings;
        settings.BaseUrl = Text(message, "baseUrl").Trim().TrimEnd('/');
        settings.Username = Text(message, "username").Trim();
        settings.RememberPassword = Flag(message, "remember");
        // An empty password field means the saved one.
        string password = Text(message, "password");
        if (password.Length == 0) password = DpapiStore.Unprotect(settings.PasswordProtected);
        await Account.LoginAsync(settings.BaseUrl, settings.Username, password);
        settings.PasswordProtected = settings.RememberPassword ? DpapiStore.Protect(password) : "";
        settings.Save(_settingsPath);
        return "登录成功。";
      case "logout": Account.Logout(); return "已退出登录。";
      case "refresh-balance": await Account.RefreshBalanceAsync(); return "余额已刷新。";
      case "topup":
        if (ShowCheckout == null) { await OpenTopup(); return "已打开充值页面。"; }
        if (!int.TryParse(Text(message, "amount"), NumberStyles.None, CultureInfo.InvariantCulture, out int amount) || amount <= 0) throw new InvalidOperationException("请输入正确的充值金额。");
        var order = await Account.RequestJsonAsync("POST", "/api/user/topup/order", new { amount });
        var form = order.TryGetValue("form", out var fields) ? fields as Dictionary<string, object> : null;
        if (Text(order, "checkout_url").Length == 0 || form == null) throw new InvalidOperationException("充值订单返回异常，请稍后重试。");
        await ShowCheckout(Text(order, "checkout_url"), string.Join("&", form.Select(field => Uri.EscapeDataString(field.Key) + "=" + Uri.EscapeDataString(Convert.ToString(field.Value, CultureInfo.InvariantCulture) ?? ""))));
        return "已打开付款页面，订单号 " + Text(order, "order_id") + "。";
      case "start": await StartToolAsync(); return ToolName + " 已启动。";
      case "stop": await StopToolAsync(); return ToolName + " 已关闭。";
    }
    throw new InvalidOperationException("未知操作：" + type);
  }

  protected virtual Task StartToolAsync() => LaunchAsync("");
  protected virtual Task StopToolAsync() => Targets.StopAsync(Profile);

  /// <summary>The fixture in fixture mode, else the installed tool with these arguments.</summary>
  protected Task LaunchAsync(string arguments) => Targets.IsFixture ? Targets.StartFixtureAsync(Profile) : Task.Run(() => ToolLauncher.Start(ToolName, arguments));

  /// <summary>Stops the module's background work; called once when the program exits.</summary>
  internal void PrepareExit() {
    _stopping.Cancel();
    try { Task.Run(StopBackgroundAsync).Wait(TimeSpan.FromSeconds(3)); } catch (AggregateException error) { Diagnostics.Record(Profile + "-exit", error); }
  }

  protected virtual Task StopBackgroundAsync() => Task.CompletedTask;

  /// <summary>The module page with the shared part, style and script put inline.</summary>
  internal string Html() => Resource(Profile, "index.html")
    .Replace("<!--module.html-->", Resource("", "module.html"))
    .Replace("<link rel=\"stylesheet\" href=\"module.css\">", "<style>" + Resource("", "module.css") + "</style>")
    .Replace("<script src=\"module.js\"></script>", "<script>" + Resource("", "module.js") + "</script>");

  internal static string Resource(string profile, string name) {
    using Stream? stream = Resources.ForProfile(profile, name);
    if (stream == null) return "";
    using var reader = new StreamReader(stream, Encoding.UTF8);
    return reader.ReadToEnd();
  }

  protected static string Text(Dictionary<string, object> message, string key) =>
    message.TryGetValue(key, out var value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
  protected static bool Flag(Dictionary<string, object> message, string key) => message.TryGetValue(key, out var value) && value is bool flag && flag;
}

/// <summary>
/// A module form: one web view showing the module page, hosted in the glass window when the shell
/// runs, shown in the form itself otherwise.
/// </summary>
internal abstract class ModuleForm : Form, ILinkModule {
  internal readonly ModulePage Page;
  private ComposedWebView? _view;
  private readonly System.Windows.Forms.Timer? _runtimeTimer;

  /// <summary>True when the main program started this process, so the shell exists.</summary>
  internal static bool Hosted => Assembly.GetEntryAssembly()?.EntryPoint?.DeclaringType == typeof(Entry);

  protected ModuleForm(ModulePage page, string title) {
    Page = page;
    Text = title;
    ClientSize = new Size(460, 640);
    MinimumSize = new Size(320, 440);
    StartPosition = FormStartPosition.CenterScreen;
    using (Stream? icon = Resources.ForProfile("", "brand.ico")) if (icon != null) Icon = new Icon(icon);
    page.Post = json => Diagnostics.Dispatch(this, delegate { _view?.CoreWebView2?.PostWebMessageAsJson(json); });
    page.Standalone = !Hosted;
    if (Hosted) return;
    // On its own the form has a window frame of its own, follows the account itself and polls
    // whether its tool runs.
    page.WindowAction = delegate { return false; };
    page.Account.Changed += AccountChanged;
    _runtimeTimer = new System.Windows.Forms.Timer { Interval = 2000 };
    _runtimeTimer.Tick += delegate { if (Page.Ready) Page.Runtime(Targets.IsRunning(Page.Profile), false); };
    _runtimeTimer.Start();
  }

  public Form View => this;
  public bool Ready => Page.Ready;
  public bool Busy => Page.Busy;
  protected CoreWebView2Environment WebEnvironment => _view!.CoreWebView2.Environment;

  protected override void OnLoad(EventArgs e) { base.OnLoad(e); InitializeView(); }

  public async void InitializeView() {
    if (_view != null) return;
    var view = _view = new ComposedWebView { Dock = DockStyle.Fill };
    Controls.Add(view);
    try {
      if (Hosted) Attach(view);
      var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Paths.ProfileLocal(Page.Profile), "WebView2"), Paths.WebOptions(Page.Profile));
      await view.EnsureCoreWebView2Async(environment);
      view.CoreWebView2.WebMessageReceived += (sender, e) => { _ = Page.HandleMessageAsync(e.WebMessageAsJson); };
      view.CoreWebView2.NavigateToString(Page.Html());
    } catch (Exception error) {
      Diagnostics.Record(Page.Profile + "-view", error);
      if (_view == view) _view = null;
      if (Hosted) Detach(view);
      view.Dispose();
      Controls.Add(new Label {
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(24),
        Text = "界面初始化失败：" + PublicMessageSanitizer.Sanitize(error) + "\n请确认已安装 Microsoft Edge WebView2 Runtime。"
      });
    }
  }

  private static void Attach(ComposedWebView view) => Shell.Current.Attach(view);
  private static void Detach(ComposedWebView view) => Shell.Current.Detach(view);

  public void RecoverView() {
    var failed = _view;
    _view = null;
    Page.Ready = false;
    if (failed != null) { if (Hosted) Detach(failed); failed.Dispose(); }
    foreach (var label in Controls.OfType<Label>().ToArray()) label.Dispose();
    InitializeView();
  }

  public void Runtime(bool running, bool completed) => Page.Runtime(running, completed);
  public void AccountChanged() => Diagnostics.Dispatch(this, Page.PushState);

  public void PrepareExit() {
    _runtimeTimer?.Stop();
    if (!Hosted) Page.Account.Changed -= AccountChanged;
    Page.PrepareExit();
  }
}

/// <summary>
/// Starts an installed tool as the Start menu does: its Start menu entry is found by name; a
/// packaged app is activated with the arguments, a program file started with them, any other entry
/// opened through the shell.
/// </summary>
internal static class ToolLauncher {
  internal static string AppId(string name) =>
    SystemPowerShell.Run("(Get-StartApps | Where-Object { $_.Name -eq '" + name + "' } | Select-Object -First 1).AppID", 60);

  internal static uint Start(string name, string arguments) {
    string id = AppId(name);
    if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("未找到 " + name + "，请先安装软件。");
    if (id.IndexOf('!') > 0) return Activate(id, arguments);
    if (File.Exists(id)) using (Process process = Process.Start(new ProcessStartInfo(id, arguments) { UseShellExecute = true })) return process == null ? 0u : (uint)process.Id;
    return OpenFromStart(id);
  }

  internal static uint OpenFromStart(string id) {
    using (Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\" + id))) { }
    return 0;
  }

  internal static uint Activate(string id, string arguments) => ((IApplicationActivationManager)new ApplicationActivationManager()).ActivateApplication(id, arguments, 0);

  [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IApplicationActivationManager {
    uint ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [MarshalAs(UnmanagedType.LPWStr)] string arguments, int options);
  }

  [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
  private class ApplicationActivationManager { }
}
