/*
 * Finds, starts and stops the external target programs by process name; in test mode with the test
 * root variable set, only executables under that root count, and fixtures are launched from there.
 */
namespace AILink;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

internal static class Targets
{
  /// <summary>
  /// Any key other than codex or claude maps to ZCode.
  /// </summary>
  private static string Name(string key) => key == "codex" ? "Codex" : key == "claude" ? "Claude" : "ZCode";
  internal static bool IsFixture => Paths.IsTest && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("AILINK_TEST_TARGET_ROOT"));

  /// <summary>
  /// Returned processes belong to the caller, who must dispose them; skipped ones are disposed
  /// here.
  /// </summary>
  internal static Process[] Processes(string key)
  {
    var items = new List<Process>();
    foreach (var process in Process.GetProcessesByName(Name(key)))
    {
      // Any failure, such as an unreadable MainModule, drops that process instead of failing the
      // whole scan.
      try
      {
        if (process.Id == Process.GetCurrentProcess().Id || process.HasExited) { process.Dispose(); continue; }
        if (IsFixture)
        {
          var expected = Path.GetFullPath(Path.Combine(Environment.GetEnvironmentVariable("AILINK_TEST_TARGET_ROOT")!, Name(key) + ".exe"));
          if (!string.Equals(process.MainModule!.FileName, expected, StringComparison.OrdinalIgnoreCase)) { process.Dispose(); continue; }
        }
        items.Add(process);
      }
      catch { process.Dispose(); }
    }
    return items.ToArray();
  }

  internal static bool IsRunning(string key)
  {
    var running = Processes(key);
    var result = running.Length > 0;
    foreach (var process in running) process.Dispose();
    return result;
  }

  internal static async Task StartFixtureAsync(string key)
  {
    var root = Environment.GetEnvironmentVariable("AILINK_TEST_TARGET_ROOT")!;
    var path = Path.Combine(root, Name(key) + ".exe");
    if (!File.Exists(path)) throw new InvalidOperationException("未找到 " + Name(key) + "，请先安装软件。");
    using (Process.Start(new ProcessStartInfo(path) { UseShellExecute = false })) { }
    // Gives the launched process a short 180 ms head start before returning.
    await Task.Delay(180);
  }

  internal static async Task StopAsync(string key) => await Task.Run(() =>
  {
    foreach (var process in Processes(key))
    using (process)
    {
      try
      {
        process.CloseMainWindow();
        // Asks the window to close first and kills the process after 1.8 seconds; a process that
        // has already exited throws InvalidOperationException, which is ignored.
        if (!process.WaitForExit(1800)) { process.Kill(); process.WaitForExit(3000); }
      }
      catch (InvalidOperationException) { }
    }
  });
}
