/*
 * Runs a PowerShell script in the system's Windows PowerShell without a window and returns its
 * trimmed output, throwing on timeout or on a nonzero exit code.
 */
namespace AILink;

using System;
using System.Diagnostics;
using System.IO;
using System.Text;

internal static class SystemPowerShell {
  internal static string Executable => Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
  internal static string Arguments(string script) {
    // The script runs as one invoked script block and is then quoted by Windows argument rules.
    var expression = "& {\n" + script + "\n}";
    var argument = new StringBuilder("\"");
    var slashes = 0;
    foreach (var character in expression) {
      // Backslashes are only counted, because their escaping depends on the next character: one
      // backslash before a quote becomes three plus the quote, and elsewhere they are kept as they
      // are.
      if (character == '\\') { slashes++; continue; }
      if (character == '"') argument.Append('\\', slashes * 2 + 1).Append(character);
      else argument.Append('\\', slashes).Append(character);
      slashes = 0;
    }
    argument.Append('\\', slashes * 2).Append('"');
    if (argument.Length > 28000) throw new InvalidOperationException("系统操作脚本超过长度限制。");
    return "-NoLogo -NoProfile -NonInteractive -Command " + argument;
  }
  internal static string Run(string script, int timeoutSeconds) {
    var start = new ProcessStartInfo(Executable, Arguments(script)) { UseShellExecute = false, RedirectStandardOutput = true,
      RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, CreateNoWindow = true };
    using var process = Process.Start(start)!;
    // Both pipes are drained concurrently before waiting, so a full output buffer cannot stall the
    // child.
    var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
    if (!process.WaitForExit(timeoutSeconds * 1000)) { try { process.Kill(); } catch (InvalidOperationException) { } throw new TimeoutException("Windows 系统操作超时。"); }
    var data = output.GetAwaiter().GetResult().Trim(); var problem = error.GetAwaiter().GetResult().Trim();
    // Standard error becomes the message, or standard output when standard error is blank.
    if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(problem) ? data : problem);
    return data;
  }
}
