namespace AILink;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// The one glass window: a code-only WPF window whose outline comes from WindowShape. Each
/// module's web view is hosted in it and only the selected one is shown. Closing only hides the
/// window until Exit is called.
/// </summary>
internal sealed class GlassHost : Window {
  private readonly Grid _root = new Grid();
  private readonly Dictionary<ComposedWebView, WindowsFormsHost> _hosts = new Dictionary<ComposedWebView, WindowsFormsHost>();
  private bool _exit;

  internal GlassHost() {
    Title = "AI Link Pro";
    Width = 460; Height = 640; MinWidth = 320; MinHeight = 440;
    WindowStyle = WindowStyle.None;
    ResizeMode = ResizeMode.CanResize;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 241, 241, 241));
    Content = _root;
    SizeChanged += delegate { Reshape(); };
    SourceInitialized += delegate { Reshape(); };
  }

  internal IntPtr NativeHandle => new WindowInteropHelper(this).EnsureHandle();

  internal void Add(ComposedWebView view) {
    if (_hosts.ContainsKey(view)) return;
    var host = new WindowsFormsHost { Child = view, Visibility = Visibility.Collapsed };
    _hosts.Add(view, host);
    _root.Children.Add(host);
    Reshape();
  }

  internal void Remove(ComposedWebView view) {
    if (!_hosts.TryGetValue(view, out var host)) return;
    _hosts.Remove(view);
    _root.Children.Remove(host);
    host.Child = null;
    host.Dispose();
  }

  internal void Select(ComposedWebView view) {
    foreach (var pair in _hosts) pair.Value.Visibility = pair.Key == view ? Visibility.Visible : Visibility.Collapsed;
  }

  internal void Exit() { _exit = true; Close(); }

  protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
    // A user close only hides the window; the app stays in the tray until Exit.
    if (!_exit) { e.Cancel = true; Hide(); return; }
    base.OnClosing(e);
  }

  /// <summary>
  /// Clips every hosted view to the inset outline and draws the rim, in device pixels, as the
  /// window background that shows in the gap around the views.
  /// </summary>
  private void Reshape() {
    var source = PresentationSource.FromVisual(this);
    float scale = source?.CompositionTarget == null ? 1F : (float)source.CompositionTarget.TransformToDevice.M11;
    int width = (int)Math.Round(ActualWidth * scale), height = (int)Math.Round(ActualHeight * scale);
    if (width < 200 || height < 200) return;
    foreach (var view in _hosts.Keys) {
      using var path = WindowShape.CreateInset(width, height, scale);
      view.Region = new Region(path);
    }
    using var rim = WindowShape.CreateRim(width, height, scale);
    using var stream = new MemoryStream();
    rim.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
    stream.Position = 0;
    var image = new BitmapImage();
    image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit();
    Background = new ImageBrush(image) { Stretch = Stretch.Fill };
  }
}

/// <summary>
/// A module's WebView2 control. When its browser or renderer process fails, the shell is asked to
/// recover the view.
/// </summary>
internal sealed class ComposedWebView : Microsoft.Web.WebView2.WinForms.WebView2 {
  internal ComposedWebView() {
    CoreWebView2InitializationCompleted += delegate(object? sender, CoreWebView2InitializationCompletedEventArgs e) {
      if (e.IsSuccess) CoreWebView2.ProcessFailed += OnProcessFailed;
    };
  }

  private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e) {
    // Only failures that leave the page dead are recovered; a crashed helper process (GPU,
    // utility) is restarted by WebView2 itself.
    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
      Shell.Current?.RecoverView(this, e.ProcessFailedKind + " " + e.Reason);
  }
}
