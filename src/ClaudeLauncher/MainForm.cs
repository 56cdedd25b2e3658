using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ClaudeLauncher
{
    internal sealed class MainForm : AILink.ModuleForm
    {
        public MainForm() : base(new ClaudePage(), "Claude Link") { }
    }

    /// <summary>
    /// The Claude page's jobs: import (or reset and import) the account's routes into the vault,
    /// install Claude from the official download, repair its registration, start it and inject the
    /// overlay. Own messages: import, reset-import, install, repair.
    /// </summary>
    internal sealed class ClaudePage : AILink.ModulePage
    {
        private readonly TokenVaultService _vault = new TokenVaultService();
        private readonly CdpInjectorService _injector;

        internal ClaudePage() : this(AILink.SharedAccount.Service) { }

        internal ClaudePage(CodexLauncher.AccountService account) : base("claude", account, Path.Combine(AppPaths.Root, "settings.json"))
        {
            _injector = new CdpInjectorService(account, Log);
            _injector.StatusChanged += status => Send(new { type = "overlay", status });
        }

        protected override string ToolName { get { return "Claude"; } }

        protected override Dictionary<string, object> ModuleState()
        {
            return new Dictionary<string, object> { { "vault", _vault.GetView() }, { "overlay", _injector.Status } };
        }

        protected override async Task<string> RunAsync(string type, Dictionary<string, object> message)
        {
            switch (type)
            {
                case "import":
                    await new TokenImportService(Account, Log, _vault).ImportAsync();
                    return "已导入 " + TokenImportService.RouteCount + " 条 Claude 路线。";
                case "reset-import":
                    await new TokenImportService(Account, Log, _vault).ResetAndImportAsync();
                    return "已清除并重新导入 " + TokenImportService.RouteCount + " 条 Claude 路线。";
                case "install":
                    return await InstallAsync();
                case "repair":
                    await Task.Run(() => AILink.SystemPowerShell.Run(ClaudePackageInstaller.BuildRepairScript(), 300));
                    return "Claude 注册已修复。";
            }
            return await base.RunAsync(type, message);
        }

        /// <summary>
        /// Downloads from the official setup link; what it serves is told by its first bytes: a
        /// package is installed for the current user, the setup program is run.
        /// </summary>
        private async Task<string> InstallAsync()
        {
            string folder = Path.Combine(AppPaths.LocalRoot, "downloads");
            Directory.CreateDirectory(folder);
            string download = Path.Combine(folder, "ClaudeSetup.part");
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (HttpResponseMessage response = await http.GetAsync(ClaudeInstallWorkflow.SetupUrl, HttpCompletionOption.ResponseHeadersRead, Stopping))
            {
                response.EnsureSuccessStatusCode();
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (FileStream output = File.Create(download))
                    await input.CopyToAsync(output, 81920, Stopping);
            }
            byte[] head = new byte[2];
            using (FileStream stream = File.OpenRead(download)) stream.Read(head, 0, 2);
            string path = Path.Combine(folder, head[0] == 0x50 && head[1] == 0x4B ? "Claude.msix" : "ClaudeSetup.exe");
            if (File.Exists(path)) File.Delete(path);
            File.Move(download, path);
            if (path.EndsWith(".msix", StringComparison.OrdinalIgnoreCase))
                return "Claude 已安装（" + await Task.Run(() => ClaudePackageInstaller.Install(path)) + "）。";
            await ClaudeInstallWorkflow.RunSetupAsync(path);
            return "Claude 安装完成。";
        }

        protected override async Task StartToolAsync()
        {
            int port = Settings.DebugPort;
            if (AILink.Targets.IsFixture) await AILink.Targets.StartFixtureAsync("claude");
            else await Task.Run(() => Launch("--remote-debugging-port=" + port));
            _injector.SetInjectScript(Resource("claude", "overlay.js"));
            await _injector.StartAsync(port);
        }

        /// <summary>
        /// Starts the Claude package; when Windows cannot start its registration, the registration
        /// is repaired and the start tried once more.
        /// </summary>
        private uint Launch(string arguments)
        {
            string id = AILink.ToolLauncher.AppId("Claude");
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("未找到 Claude，请先安装。");
            Func<uint> launch = () => ClaudeInstallWorkflow.LaunchPackage(() => AILink.ToolLauncher.Activate(id, arguments), () => AILink.ToolLauncher.OpenFromStart(id), RunningId, () => Thread.Sleep(500), 30);
            try { return launch(); }
            catch (ClaudeActivationException error)
            {
                Log(error.Message, "info");
                AILink.SystemPowerShell.Run(ClaudePackageInstaller.BuildRepairScript(), 300);
                return launch();
            }
        }

        private static uint RunningId()
        {
            System.Diagnostics.Process[] running = AILink.Targets.Processes("claude");
            try { return running.Length == 0 ? 0u : (uint)running[0].Id; }
            finally { foreach (System.Diagnostics.Process process in running) process.Dispose(); }
        }

        protected override async Task StopToolAsync()
        {
            await _injector.StopAsync();
            await base.StopToolAsync();
        }

        protected override Task StopBackgroundAsync() { return _injector.StopAsync(); }
    }
}
