using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZCodeLink
{
    internal sealed class MainForm : AILink.ModuleForm
    {
        private readonly NotifyIcon _tray;
        private bool _exit;

        public MainForm() : base(new ZCodePage(Hosted ? AILink.SharedAccount.Service : new AccountService()), "ZCode Link")
        {
            if (Hosted) return;
            // On its own the program lives in the tray and pays in a window of its own.
            Page.ShowCheckout = async (url, body) =>
            {
                var checkout = new PaymentCheckoutView(WebEnvironment);
                var window = new Form { Text = "ZCode Link · 付款页面", ClientSize = new Size(460, 640), StartPosition = FormStartPosition.CenterScreen, Icon = Icon, MinimumSize = new Size(320, 440) };
                window.Controls.Add(checkout);
                checkout.CloseRequested += delegate { window.Close(); };
                window.FormClosed += delegate { window.Dispose(); };
                window.Show(this);
                await checkout.NavigatePostAsync(url, body);
            };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("打开 ZCode Link", null, delegate { ShowFromTray(); });
            menu.Items.Add("退出", null, delegate { _exit = true; Close(); });
            _tray = new NotifyIcon { Text = "ZCode Link " + Program.AppVersion, Icon = Icon ?? SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
            _tray.DoubleClick += delegate { ShowFromTray(); };
        }

        public void ShowFromTray()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window only hides it to the tray; the tray's exit really ends.
            if (_tray != null && !_exit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); PrepareExit(); }
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// The ZCode page's jobs: import the account's API keys into ZCode's provider configuration,
    /// and download and run the official installer. Own messages: import, install.
    /// </summary>
    internal sealed class ZCodePage : AILink.ModulePage
    {
        internal ZCodePage(CodexLauncher.AccountService account) : base("zcode", account, AppPaths.SettingsPath) { }

        protected override string ToolName { get { return "ZCode"; } }

        protected override async Task<string> RunAsync(string type, Dictionary<string, object> message)
        {
            switch (type)
            {
                case "import":
                    List<Dictionary<string, object>> tokens = await new TokenImportService(Account, Log).ImportAsync();
                    ZCodeConfig.Write(ZCodeConfig.ConfigPath, tokens);
                    return "已将 " + tokens.Count + " 个 API 写入 ZCode，重启 ZCode 后生效。";
                case "install":
                    string target = Path.Combine(AILink.Paths.ProfileLocal("zcode"), "downloads", "ZCode-Setup.exe");
                    if (File.Exists(target)) File.Delete(target);
                    using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
                        await new ZCodeInstallerDownloader(http, progress => Send(new { type = "progress", received = progress.Received, total = progress.Total }), text => Log(text, "info")).DownloadAsync(target, Stopping);
                    using (Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })) { }
                    return "ZCode 安装程序已启动，请按提示完成安装。";
            }
            return await base.RunAsync(type, message);
        }
    }
}
