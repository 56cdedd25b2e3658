using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CodexLauncher
{
    internal sealed class MainForm : AILink.ModuleForm
    {
        public MainForm() : base(new CodexPage(), "Codex Link")
        {
            // The site's payment form opens in the shell's checkout window.
            Page.ShowCheckout = async (url, body) =>
            {
                var checkout = new PaymentCheckoutView(WebEnvironment);
                checkout.CloseRequested += delegate { AILink.Shell.Current.CloseCheckout(); };
                AILink.Shell.Current.ShowCheckout(checkout);
                await checkout.NavigatePostAsync(url, body);
            };
        }
    }

    /// <summary>
    /// The Codex page's jobs: the token vault (view, import, select profile, official mode), Codex
    /// started with its configuration applied and the overlay injected, and the video link.
    /// Own messages: import, reset-import, select-profile (id), official-mode (enabled), video; the page also handles
    /// navigate-topup from the shell.
    /// </summary>
    internal sealed class CodexPage : AILink.ModulePage
    {
        private readonly TokenVaultService _vault = new TokenVaultService();
        private readonly CdpInjectorService _injector;

        internal CodexPage() : this(AILink.SharedAccount.Service) { }

        internal CodexPage(AccountService account) : base("codex", account, Path.Combine(AppPaths.Root, "settings.json"))
        {
            try { _vault.Initialize(); }
            catch (Exception error) { AILink.Diagnostics.Record("codex-vault", error); }
            // The injector's connection diagnostics carry no level and stay off the page.
            _injector = new CdpInjectorService(account, (text, level) => { if (level.Length > 0) Log(text, level); });
            _injector.StatusChanged += status => Send(new { type = "overlay", status });
        }

        protected override string ToolName { get { return "Codex"; } }

        protected override Dictionary<string, object> ModuleState()
        {
            return new Dictionary<string, object> { { "vault", _vault.GetView() }, { "overlay", _injector.Status } };
        }

        protected override async Task<string> RunAsync(string type, Dictionary<string, object> message)
        {
            switch (type)
            {
                case "import":
                case "reset-import":
                    // The account's tokens fill the vault; applying them is left to select-profile and start.
                    List<Dictionary<string, object>> tokens = await new ZCodeLink.TokenImportService(Account, Log).ImportAsync();
                    if (type == "import") _vault.UpsertManagedProfiles(tokens, Convert.ToString(tokens[0]["endpoint"]));
                    else _vault.ReplaceWithManagedProfiles(tokens, Convert.ToString(tokens[0]["endpoint"]));
                    return (type == "import" ? "已导入 " : "已清除并重新导入 ") + tokens.Count + " 个 API 令牌。";
                case "select-profile":
                    await ApplyAsync(before => _vault.SelectProfileAsync(Text(message, "id"), before));
                    return "已切换 API 配置。";
                case "official-mode":
                    await ApplyAsync(before => _vault.SetOfficialModeAsync(Flag(message, "enabled"), before));
                    return Flag(message, "enabled") ? "已切换为官方登录。" : "已切换为 API 配置。";
                case "video":
                    OpenUrl(await AILink.VideoSession.LaunchUrlAsync(Account));
                    return "已在浏览器中打开生视频。";
            }
            return await base.RunAsync(type, message);
        }

        /// <summary>
        /// A running Codex is closed before its files are rewritten and started again after.
        /// </summary>
        private async Task ApplyAsync(Func<Func<Task>, Task> change)
        {
            bool running = false;
            await change(async () => { running = AILink.Targets.IsRunning("codex"); if (running) await StopToolAsync(); });
            if (running) await StartToolAsync();
        }

        protected override async Task StartToolAsync()
        {
            await _vault.EnsureCurrentConfigurationAsync();
            int port = Settings.DebugPort;
            await LaunchAsync("--remote-debugging-port=" + port);
            _injector.SetInjectScript(Resource("codex", "overlay.js"));
            await _injector.StartAsync(port);
        }

        protected override async Task StopToolAsync()
        {
            await _injector.StopAsync();
            await base.StopToolAsync();
        }

        protected override Task StopBackgroundAsync() { return _injector.StopAsync(); }
    }
}
