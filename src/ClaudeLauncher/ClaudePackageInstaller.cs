/*
 * Installs, repairs and launches a publisher-verified desktop app package on Windows by building
 * PowerShell scripts and running them either in the current process or in a separate elevated one.
 * Install checks the download, runs the generated install script, and falls back to an elevated
 * run only when the failure text looks like a permission problem and the user isn't already an
 * administrator. Both paths end with the same compact JSON text, which names the registered
 * package and the action taken. The workflow class instead runs the standalone setup executable,
 * or starts the installed app and polls for its process, with a second launch route as fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ClaudeLauncher {
    internal static class ClaudePackageInstaller {
        /// <summary>
        /// Returns the script's Action value ("installed", "reused-current" or "registered-cache").
        /// A missing PackageFullName key counts as failure even if the script produced output.
        /// </summary>
        internal static string Install(string path) {
            OfficialDownloadService.ValidateFormat(path, ".msix");
            OfficialDownloadService.VerifyPublisher(path);
            string output;
            try { output = AILink.SystemPowerShell.Run(BuildInstallScript(path), 1800); }
            catch(InvalidOperationException error) {
                // Rethrows unchanged when elevation can't help: the message doesn't match, or the
                // process already runs as administrator and would fail the same way.
                if(!NeedsElevation(error.Message) || new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw;
                output = InstallElevated(path);
            }
            // The elevated path returns the install script's JSON text via the result file's data
            // field, so one parse serves both paths.
            var result = new JavaScriptSerializer().DeserializeObject(output) as Dictionary<string, object>;
            if(result == null || !result.ContainsKey("PackageFullName")) throw new InvalidOperationException("Windows 没有返回已注册的 Claude 安装记录。");
            return Convert.ToString(result["Action"]);
        }

        internal static bool NeedsElevation(string message) {
            // A null message is matched as empty. Any listed code or phrase, ignoring case, is
            // enough.
            return Regex.IsMatch(message ?? "", "80073D28|80070005|800702E4|administrator|administrative privileges|管理员|打包服务", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Shell execution with the runas verb is what makes Windows show the elevation prompt; the
        /// script is passed as command arguments.
        /// </summary>
        internal static ProcessStartInfo ElevatedStartInfo(string script) {
            return new ProcessStartInfo {
                FileName = AILink.SystemPowerShell.Executable,
                Arguments = AILink.SystemPowerShell.Arguments(script),
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Normal
            };
        }

        private static string InstallElevated(string path) {
            // A fresh GUID-named folder per call keeps concurrent or leftover runs from sharing a
            // result file.
            string runtime = Path.Combine(AppPaths.LocalRoot, "runtime", "install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(runtime); string resultPath = Path.Combine(runtime, "result.json");
            // The caller's SID is embedded so the elevated script can refuse to install for a
            // different account.
            string script = BuildElevatedScript(path, resultPath, WindowsIdentity.GetCurrent().User.Value);
            try { using(var process = Process.Start(ElevatedStartInfo(script))) {
                if(process == null) throw new InvalidOperationException("未能请求 Claude 安装权限。");
                // WaitForExit takes milliseconds, so this allows 30 minutes.
                if(!process.WaitForExit(1800000)) throw new InvalidOperationException("Claude 安装尚未结束，请等待 Windows 安装操作完成。");
                // Exit code 23 is the script's own signal that elevation ran under a different
                // user than the caller.
                if(process.ExitCode == 23) throw new ClaudeSetupRequiredException();
                if(!File.Exists(resultPath)) throw new InvalidOperationException("Claude 安装没有返回结果，未报告安装成功。");
                var serializer = new JavaScriptSerializer();
                var response = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(resultPath, System.Text.Encoding.UTF8));
                // A file without a true success flag reports the script's caught error text when
                // present, else a generic message.
                if(response == null || !response.ContainsKey("success") || !Convert.ToBoolean(response["success"])) throw new InvalidOperationException(response != null && response.ContainsKey("error") ? Convert.ToString(response["error"]) : "Claude 安装未完成。");
                return Convert.ToString(response["data"]);
            } } catch(System.ComponentModel.Win32Exception error) {
                // Native error 1223 from the elevation prompt is turned into a cancellation
                // message that points to the online setup.
                if(error.NativeErrorCode == 1223) throw new InvalidOperationException("已取消 Windows 管理员权限确认，Claude 未安装。可改用官方在线安装向导。", error);
                throw;
            }
            finally {
                // Directory.Delete is non-recursive, so any other file left behind throws
                // IOException, which is swallowed along with delete failures.
                try { if(File.Exists(resultPath)) File.Delete(resultPath); Directory.Delete(runtime); } catch(IOException) { }
            }
        }

        internal static string BuildElevatedScript(string path, string resultPath, string sid) {
            // Doubling single quotes keeps the path a literal inside a PowerShell single-quoted
            // string, e.g. O'Neil becomes O''Neil.
            string quoted = Path.GetFullPath(path).Replace("'", "''");
            // The signature is re-checked inside the elevated process before installing. The
            // install script runs in a child script block so its JSON output becomes $data. The
            // result file is written even when an error is caught, but not on the early exit 23.
            return "$ErrorActionPreference = 'Stop'\nif ([Security.Principal.WindowsIdentity]::GetCurrent().User.Value -ne '" + sid.Replace("'", "''") + "') { exit 23 }\n$resultPath = '" + resultPath.Replace("'", "''") + "'\ntry {\n$signature = Get-AuthenticodeSignature -LiteralPath '" + quoted + "'\nif ($signature.Status -ne 'Valid' -or -not $signature.SignerCertificate -or $signature.SignerCertificate.Subject -notlike '*Anthropic, PBC*') { throw 'Claude 安装包签名无效。' }\n$data = & {\n" + BuildInstallScript(path) + "\n}\n$result = @{ success = $true; data = [string]$data }\n} catch { $result = @{ success = $false; error = $_.ToString() } }\n[IO.File]::WriteAllText($resultPath, ($result | ConvertTo-Json -Compress), (New-Object Text.UTF8Encoding($false)))\n";
        }

        /// <summary>
        /// Re-registers the newest installed version whose publisher matches, for the current user.
        /// It throws when no such package exists.
        /// </summary>
        internal static string BuildRepairScript() {
            return @"
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = New-Object Text.UTF8Encoding
$package = @(Get-AppxPackage -Name 'Claude' -ErrorAction Stop | Where-Object { $_.Publisher -like '*Anthropic, PBC*' } | Sort-Object Version -Descending) | Select-Object -First 1
if (-not $package) { throw '当前 Windows 用户尚未安装 Claude，请运行官方在线安装。' }
Add-AppxPackage -RegisterByFamilyName -MainPackage $package.PackageFamilyName -ForceApplicationShutdown -ErrorAction Stop
";
        }

        /// <summary>
        /// Reads the identity from the package's manifest inside the zip, checks name and
        /// publisher, then installs. Get-ReadyClaude accepts only a package with status 0, at least
        /// the requested version, and a manifest application whose executable file exists. If
        /// Add-AppxPackage fails with one of the two listed codes, an already usable package is
        /// reused. Otherwise the script tries a best-effort registration by family name and checks
        /// again. The final check runs on every path.
        /// </summary>
        internal static string BuildInstallScript(string path) {
            string package = "$PackagePath = '" + Path.GetFullPath(path).Replace("'", "''") + "'\n";
            return package + @"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding
Add-Type -AssemblyName System.IO.Compression.FileSystem
$archive = [IO.Compression.ZipFile]::OpenRead($PackagePath)
try {
  $reader = New-Object IO.StreamReader($archive.GetEntry('AppxManifest.xml').Open())
  try { [xml]$downloadManifest = $reader.ReadToEnd() } finally { $reader.Dispose() }
} finally { $archive.Dispose() }
$identity = $downloadManifest.SelectSingleNode(""/*[local-name()='Package']/*[local-name()='Identity']"")
if ($identity.Name -ne 'Claude' -or $identity.Publisher -notlike '*Anthropic, PBC*') { throw '安装包标识不匹配。' }
$requestedVersion = [version]$identity.Version
function Get-ReadyClaude {
  foreach ($package in @(Get-AppxPackage -Name 'Claude' -ErrorAction SilentlyContinue | Sort-Object Version -Descending)) {
    if ($package.Publisher -notlike '*Anthropic, PBC*' -or [int]$package.Status -ne 0 -or [version]$package.Version -lt $requestedVersion) { continue }
    try {
      $manifest = Get-AppxPackageManifest -Package $package.PackageFullName -ErrorAction Stop
      $main = @($manifest.SelectNodes(""//*[local-name()='Application']"") | Where-Object { [IO.Path]::GetFileName([string]$_.Executable) -ieq 'Claude.exe' })
      if ($main.Count -gt 0 -and (Test-Path -LiteralPath (Join-Path $package.InstallLocation ([string]$main[0].Executable)))) { return $package }
    } catch { }
  }
  return $null
}
$action = 'installed'
try { Add-AppxPackage -Path $PackagePath -ForceApplicationShutdown -ErrorAction Stop }
catch {
  $failure = $_
  if ($failure.ToString() -notmatch '80073CFB|80073D06') { throw }
  $action = 'reused-current'
  $ready = Get-ReadyClaude
  if (-not $ready) {
    $action = 'registered-cache'
    try { Add-AppxPackage -RegisterByFamilyName -MainPackage 'Claude_pzs8sxrjxfjjc' -ForceApplicationShutdown -ErrorAction Stop } catch { }
    $ready = Get-ReadyClaude
  }
  if (-not $ready) { throw ('Claude 当前用户的注册未完成，请使用官方在线安装向导修复。Windows 错误：' + $failure.ToString()) }
}
$ready = Get-ReadyClaude
if (-not $ready) { throw 'Windows 安装命令已结束，但当前用户没有可启动的 Claude 注册记录。' }
[pscustomobject]@{ PackageFullName = $ready.PackageFullName; Action = $action } | ConvertTo-Json -Compress
";
        }
    }

    internal sealed class ClaudeSetupRequiredException : InvalidOperationException {
        internal ClaudeSetupRequiredException() : base("请使用 Claude 官方安装向导为当前 Windows 用户安装。") { }
    }

    internal sealed class ClaudeActivationException : InvalidOperationException {
        internal ClaudeActivationException(Exception cause) : base("Claude 当前用户的启动注册不可用，正在尝试修复。", cause) { }
    }

    internal static class ClaudeInstallWorkflow {
        internal const string SetupUrl = "https://claude.ai/api/desktop/win32/x64/setup/latest/redirect";

        /// <summary>
        /// Shell execution lets Windows honour the installer's own elevation request. The installer
        /// starts in its own folder.
        /// </summary>
        internal static ProcessStartInfo SetupStartInfo(string path) {
            return new ProcessStartInfo {
                FileName = Path.GetFullPath(path), UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(path))
            };
        }

        internal static Task RunSetupAsync(string path) {
            OfficialDownloadService.ValidateFormat(path, ".exe");
            OfficialDownloadService.VerifyPublisher(path);
            return RunSetupAsync(SetupStartInfo(path), info => Process.Start(info));
        }

        /// <summary>
        /// Callers supply the start delegate. The wait runs on a pool thread for up to 30 minutes
        /// so the caller isn't blocked.
        /// </summary>
        internal static async Task RunSetupAsync(ProcessStartInfo info, Func<ProcessStartInfo, Process> start) {
            Process process;
            try { process = start(info); }
            catch(System.ComponentModel.Win32Exception error) {
                // Native error 1223 at start becomes the cancellation message.
                if(error.NativeErrorCode == 1223) throw new InvalidOperationException("已取消 Claude 安装权限确认，未继续安装。", error);
                throw;
            }
            if(process == null) throw new InvalidOperationException("未能打开 Claude 官方安装向导。");
            using(process) {
                bool completed = await Task.Run(() => process.WaitForExit(1800000)).ConfigureAwait(false);
                if(!completed) throw new InvalidOperationException("Claude 官方安装向导仍未结束，请完成向导后再尝试启动。");
                // Exit codes 1223 and 1602 get the cancellation message; any other nonzero code is
                // reported with its number.
                if(process.ExitCode == 1223 || process.ExitCode == 1602) throw new InvalidOperationException("已取消 Claude 安装，未报告安装完成。");
                if(process.ExitCode != 0) throw new InvalidOperationException("Claude 官方安装未完成（代码 " + process.ExitCode + "）。请查看安装向导提示及 ClaudeSetup.log。");
            }
        }

        /// <summary>
        /// Returns the first nonzero value from running, which the code treats as the started
        /// process. Only one specific HRESULT from activate is tolerated; any other failure is
        /// rethrown.
        /// </summary>
        internal static uint LaunchPackage(Func<uint> activate, Func<uint> shell, Func<uint> running,
                                           Action wait, int attempts) {
            Exception activationError = null;
            try { activate(); }
            catch(Exception error) {
                if(error.HResult != unchecked((int)0x80270254)) throw;
                activationError = error;
            }
            // After a tolerated activation failure, polling is skipped and the shell route is
            // tried at once.
            if(activationError == null) { var result = AwaitProcess(running, wait, attempts); if(result != 0) return result; }
            try { shell(); }
            catch(System.ComponentModel.Win32Exception error) { activationError = error; }
            var process = AwaitProcess(running, wait, attempts);
            if(process != 0) return process;
            // The cause may be null when activation succeeded but no process appeared.
            throw new ClaudeActivationException(activationError);
        }

        private static uint AwaitProcess(Func<uint> running, Action wait, int attempts) {
            // Wait runs after every miss, including the last: with attempts 3 and no process,
            // running and wait are each called three times. Zero or negative attempts return 0
            // without polling.
            for(int attempt = 0; attempt < attempts; attempt++) { uint result = running(); if(result != 0) return result; wait(); }
            return 0;
        }
    }
}
