using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using AILink;
using ClaudeLauncher;
using Xunit;
using ZCodeLink;

namespace App.Tests;

public class InstallerTests : Scratch
{
    private const string P = "/zcode/electron/releases/3.16.0/windows-x64/ZCode-3.16.0-win-x64.exe";
    private const string Link = "https://cdn-zcode.z.ai" + P;
    private const string Mismatched = "https://cdn-zcode.z.ai/zcode/electron/releases/3.16.0/windows-x64/ZCode-3.15.0-win-x64.exe";

    /// <summary>
    /// A mismatch means the file version (3.15.0) differs from its release folder (3.16.0). An
    /// escaped JSON URL and an entity-encoded href both decode to the link, and the first case
    /// skips the mismatch to take the later good one. Plain http yields null.
    /// </summary>
    [Theory]
    [InlineData(Mismatched + " {\"url\":\"https:\\/\\/cdn-zcode.z.ai\\/zcode\\/electron\\/releases\\/3.16.0\\/windows-x64\\/ZCode-3.16.0-win-x64.exe\"}", Link)]
    [InlineData("<a href=\"https:&#x2F;&#x2F;cdn-zcode.z.ai" + P + "\">", Link)]
    [InlineData(Mismatched, null)]
    [InlineData("http://cdn-zcode.z.ai" + P, null)]
    public void InstallPageYieldsOnlyTheOfficialLink(string page, string? expected)
    {
        Assert.Equal(expected, ZCodeInstallerDownloader.ParseDownloadLink(page)?.AbsoluteUri);
    }

    /// <summary>
    /// The host compares without regard to case, and a two-part version passes. A port, user info,
    /// query, fragment, extra segment, or a longer host that only begins with the official name all
    /// fail.
    /// </summary>
    [Theory]
    [InlineData("https://CDN-ZCODE.z.ai/zcode/electron/releases/3.16/windows-x64/ZCode-3.16-win-x64.exe", true)]
    [InlineData("https://cdn-zcode.z.ai:444" + P, false)]
    [InlineData("https://u:p@cdn-zcode.z.ai" + P, false)]
    [InlineData(Link + "?x=1", false)]
    [InlineData(Link + "#x", false)]
    [InlineData(Link + "/more", false)]
    [InlineData("https://cdn-zcode.z.ai.test" + P, false)]
    public void OnlyTheOfficialHostAndPathCountAsDownload(string url, bool official)
    {
        Assert.Equal(official, ZCodeInstallerDownloader.IsOfficialDownload(new Uri(url)));
    }

    /// <summary>
    /// Each row gives the size in MiB, the first two bytes, the 32-bit value at 0x3c (the PE header
    /// offset) and the four bytes at 0x80. Since 10 MiB passes and 9 fails, the floor lies above 9
    /// MiB. An offset of 0x20 falls inside the DOS header, and 0x7fffffff points past the file.
    /// </summary>
    [Theory]
    [InlineData(10, "MZ", 0x80, "PE\0\0", true)]
    [InlineData(9, "MZ", 0x80, "PE\0\0", false)]
    [InlineData(10, "ZM", 0x80, "PE\0\0", false)]
    [InlineData(10, "MZ", 0x20, "PE\0\0", false)]
    [InlineData(10, "MZ", 0x7fffffff, "PE\0\0", false)]
    [InlineData(10, "MZ", 0x80, "NE\0\0", false)]
    public void InstallerMustBeALargePortableExecutable(int mebibytes, string magic, int peOffset, string signature, bool valid)
    {
        string path = Path.Combine(Root, "setup.exe");
        using (var stream = new FileStream(path, FileMode.CreateNew))
        using (var writer = new BinaryWriter(stream))
        {
            // The file is sized first, so the writes at 0x3c and 0x80 land in a zero-filled file
            // of the full length.
            stream.SetLength(mebibytes * 1024L * 1024);
            // BinaryWriter's default UTF-8 writes each ASCII char as one byte, including the NULs
            // of "PE\0\0".
            writer.Write(magic.ToCharArray());
            stream.Position = 0x3c; writer.Write(peOffset);
            stream.Position = 0x80; writer.Write(signature.ToCharArray());
        }
        Exception error = Record.Exception(() => ZCodeInstallerDownloader.ValidateInstaller(path));
        Assert.Equal(valid, error == null);
        if (!valid) Assert.IsType<ZCodeDownloadException>(error);
    }

    /// <summary>
    /// The script is wrapped in "&amp; { }" on lines of its own and passed as one quoted argument.
    /// Embedded quotes get a backslash, and backslashes directly before a quote are doubled. Other
    /// backslashes, including the trailing one that is followed by a newline, stay single.
    /// </summary>
    [Theory]
    [InlineData("Get-Item 'a b'", "\"& {\nGet-Item 'a b'\n}\"")]
    [InlineData("echo \"x\"", "\"& {\necho \\\"x\\\"\n}\"")]
    [InlineData("echo a\\\"b C:\\dir\\", "\"& {\necho a\\\\\\\"b C:\\dir\\\n}\"")]
    public void PowerShellScriptIsQuotedAsOneArgument(string script, string quoted)
    {
        Assert.Equal("-NoLogo -NoProfile -NonInteractive -Command " + quoted, SystemPowerShell.Arguments(script));
    }

    [Fact]
    public void PowerShellRefusesAnOverlongScript()
    {
        // A 28000-character script is already over the allowed length.
        Assert.Throws<InvalidOperationException>(() => SystemPowerShell.Arguments(new string('x', 28000)));
    }

    /// <summary>
    /// The start info is ignored and /bin/sh exits with the given code, so these cases need a
    /// /bin/sh.
    /// </summary>
    private static Func<ProcessStartInfo, Process> Shell(int exitCode) =>
        info => Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exit " + exitCode + "\"") { UseShellExecute = false });

    /// <summary>
    /// 1223 is the cancelled-elevation error and gets its own message. Error 2 passes through as a
    /// Win32Exception, and a null process is reported as not opened.
    /// </summary>
    [Theory]
    [InlineData("exit0", null)]
    [InlineData("exit7", "代码 7")]
    [InlineData("none", "未能打开")]
    [InlineData("uac", "已取消 Claude 安装权限确认")]
    [InlineData("missing", "")]
    public async Task SetupWizardRunsToItsExitCode(string kind, string? message)
    {
        Func<ProcessStartInfo, Process> start =
            kind == "exit0" ? Shell(0) : kind == "exit7" ? Shell(7) : kind == "none" ? (info => null!)
            : kind == "uac" ? (Func<ProcessStartInfo, Process>)(info => throw new Win32Exception(1223))
            : info => throw new Win32Exception(2);
        Exception? error = await Record.ExceptionAsync(() =>
            ClaudeInstallWorkflow.RunSetupAsync(ClaudeInstallWorkflow.SetupStartInfo(Path.Combine(Root, "ClaudeSetup.exe")), start));
        if (message == null) Assert.Null(error);
        else if (message == "") Assert.Equal(2, Assert.IsType<Win32Exception>(error).NativeErrorCode);
        else Assert.Contains(message, Assert.IsType<InvalidOperationException>(error).Message);
    }

    /// <summary>
    /// With 3 as the last argument, a process seen on call 2 needs no shell, while one seen on call
    /// 4 only appears after the shell fallback. 0x80270254 falls back to the shell; 0x80004005 is
    /// rethrown.
    /// </summary>
    [Theory]
    // activation outcome, attempt at which the process shows up (0 = never), pid or error, shell used
    [InlineData("ok", 2, "42", false)]
    [InlineData("ok", 4, "42", true)]
    [InlineData("0x80270254", 1, "42", true)]
    [InlineData("0x80004005", 1, "COMException", false)]
    [InlineData("ok", 0, "ClaudeActivationException", true)]
    [InlineData("0x80270254", 0, "ClaudeActivationException:COMException", true)]
    [InlineData("shell-fails", 0, "ClaudeActivationException:Win32Exception", true)]
    public void LaunchPackageFallsBackToTheShellUntilAProcessRuns(string activation, int appearsAt, string outcome, bool shellUsed)
    {
        int calls = 0; bool shell = false;
        Func<uint> activate = () => {
            // Convert.ToInt32 with base 16 accepts the "0x" prefix and gives a negative HResult
            // for values above 0x7fffffff.
            if (activation.StartsWith("0x")) throw new System.Runtime.InteropServices.COMException("x", Convert.ToInt32(activation, 16));
            return 1;
        };
        Func<uint> launch = () => { shell = true; if (activation == "shell-fails") throw new Win32Exception(2); return 1; };
        string result;
        try
        {
            result = ClaudeInstallWorkflow.LaunchPackage(activate, launch, () => ++calls == appearsAt ? 42u : 0u, () => { }, 3).ToString();
        }
        catch (Exception error)
        {
            // The outcome is the exception type name, followed by ":" and the inner type when
            // there is one.
            result = error.GetType().Name + (error.InnerException == null ? "" : ":" + error.InnerException.GetType().Name);
        }
        Assert.Equal(outcome, result);
        Assert.Equal(shellUsed, shell);
    }

    /// <summary>
    /// The extension is matched without regard to case. An .exe must start with MZ and an .msix
    /// with the zip signature, and a one-byte file is too short.
    /// </summary>
    [Theory]
    [InlineData("a.exe", "MZ\x90\0", ".exe", null)]
    [InlineData("a.MSIX", "PK\x03\x04", ".msix", null)]
    [InlineData("gone.exe", null, ".exe", "不存在")]
    [InlineData("a.zip", "PK\x03\x04", ".msix", "类型不正确")]
    [InlineData("a.exe", "M", ".exe", "格式无效")]
    [InlineData("a.msix", "MZ\x90\0", ".msix", "格式无效")]
    public void DownloadedInstallerMustMatchItsFormat(string name, string? head, string extension, string? message)
    {
        string path = Path.Combine(Root, name);
        // Code page 28591 maps each char to the byte of the same value, so "\x90" is written as
        // the single byte 0x90.
        if (head != null) File.WriteAllBytes(path, System.Text.Encoding.GetEncoding(28591).GetBytes(head));
        Exception error = Record.Exception(() => OfficialDownloadService.ValidateFormat(path, extension));
        if (message == null) Assert.Null(error);
        else Assert.Contains(message, Assert.IsType<InvalidOperationException>(error).Message);
    }

    [Fact]
    public void UnsignedInstallerIsRefused()
    {
        string path = Path.Combine(Root, "ClaudeSetup.exe");
        // These eight bytes start like an executable but carry no signature.
        File.WriteAllBytes(path, new byte[] { 0x4D, 0x5A, 0x90, 0, 3, 0, 0, 0 });
        var error = Assert.Throws<InvalidOperationException>(() => OfficialDownloadService.VerifyPublisher(path));
        Assert.Contains("数字签名", error.Message);
    }
}
