namespace AILink;

using System;
using System.IO;

internal static class SharedAccount {
  private static readonly Lazy<CodexLauncher.AccountService> Instance = new Lazy<CodexLauncher.AccountService>(() => new CodexLauncher.AccountService(Path.Combine(CodexLauncher.AppPaths.Root, "session.dat"), true));
  /// <summary>The one relay-site account that every module reads and changes.</summary>
  internal static CodexLauncher.AccountService Service => Instance.Value;
}

internal static class SessionRecovery {
  /// <summary>
  /// Puts back a missing or empty session.dat: first from what an interrupted save of the account
  /// left beside it, then from the legacy folder. Never throws, so a start is never stopped here.
  /// </summary>
  internal static void Recover(string profileRoot, string legacyRoot) {
    try {
      var target = Path.Combine(profileRoot, "session.dat");
      if (File.Exists(target) && new FileInfo(target).Length > 0) return;
      foreach (var source in new[] { target + ".tmp", target + ".bak", Path.Combine(legacyRoot, "session.dat") }) {
        if (!File.Exists(source) || new FileInfo(source).Length == 0) continue;
        File.Copy(source, target, true);
        return;
      }
    } catch { }
  }
}
