namespace AILink;

using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal static class Diagnostics {
  private static readonly object Gate = new object();
  /// <summary>
  /// Appends one line to the diagnostics log under Paths.Root. Secrets are scrubbed first, and a
  /// failure to log is swallowed so recording never becomes a second error.
  /// </summary>
  internal static void Record(string area, Exception error) {
    try {
      var text = CodexLauncher.PublicMessageSanitizer.Sanitize(error == null ? "" : error.ToString()).Replace('\r', ' ').Replace('\n', ' ');
      lock (Gate) { Directory.CreateDirectory(Paths.Root); File.AppendAllText(Path.Combine(Paths.Root, "diagnostics.log"), DateTime.Now.ToString("s") + " [" + area + "] " + text + Environment.NewLine, Encoding.UTF8); }
    } catch { }
  }
  /// <summary>
  /// Runs the action on the control's UI thread. A control without a handle or already disposed
  /// drops the call; an exception from the action is recorded instead of escaping.
  /// </summary>
  internal static void Dispatch(Control control, Action action) {
    if (control == null || control.IsDisposed) return;
    MethodInvoker run = delegate { try { action(); } catch (Exception error) { Record("dispatch", error); } };
    try { if (control.InvokeRequired) control.BeginInvoke(run); else run(); }
    catch (InvalidOperationException) { }
  }
}
