namespace AILink;

using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Native {
  [DllImport("user32.dll")] internal static extern bool ReleaseCapture();
  [DllImport("user32.dll")] internal static extern IntPtr SendMessage(IntPtr window, int msg, int wParam, int lParam);
  [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr window);
  [DllImport("user32.dll")] internal static extern bool BringWindowToTop(IntPtr window);
  [DllImport("user32.dll")] internal static extern IntPtr GetLastActivePopup(IntPtr window);
  [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr window);
  /// <summary>
  /// Binds the W entry point explicitly because the plain GetWindowLongPtr name is a macro and has
  /// no export of its own.
  /// </summary>
  [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] internal static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
  [DllImport("user32.dll")] internal static extern bool AllowSetForegroundWindow(int processId);
  /// <summary>
  /// Path is marshalled as Unicode to match the W form that kernel32 picks.
  /// </summary>
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern bool SetDllDirectory(string path);
  [DllImport("dwmapi.dll")]
  private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

  /// <summary>
  /// Asks DWM for round corners (attribute 33, DWMWA_WINDOW_CORNER_PREFERENCE, value 2) and the
  /// acrylic backdrop (attribute 38, DWMWA_SYSTEMBACKDROP_TYPE, value 3). Systems whose dwmapi lacks
  /// the DLL or the entry point just keep a plain window.
  /// </summary>
  internal static void ApplyGlass(Form form) {
    try { int corner = 2; DwmSetWindowAttribute(form.Handle, 33, ref corner, sizeof(int)); int backdrop = 3; DwmSetWindowAttribute(form.Handle, 38, ref backdrop, sizeof(int)); }
    catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
  }
}
