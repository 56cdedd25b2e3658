/*
 * Shows a checkout page in an embedded WebView2 below a title bar with a close button, and loads
 * the page with an HTTP POST of a form-encoded body. The constructor builds the layout and raises
 * CloseRequested when the close button is clicked. NavigatePostAsync must then be awaited: it
 * starts the browser with the shared environment, sets its options and sends the request. The
 * request body stream stays in a field until the navigation completes or the control is disposed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ClaudeLauncher
{
    internal sealed class PaymentCheckoutView : UserControl
    {
        private readonly CoreWebView2Environment _environment;
        private readonly WebView2 _webView;
        private Stream _postData;
        public event EventHandler CloseRequested;
        public PaymentCheckoutView(CoreWebView2Environment environment)
        {
            if (environment == null) throw new ArgumentNullException("environment");
            _environment = environment;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            var chrome = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(244,242,248), Padding = new Padding(16,0,0,0) };
            var title = new Label { Dock = DockStyle.Fill, Text = "安全支付", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold), ForeColor = Color.FromArgb(25,39,60) };
            var close = new Button { Dock = DockStyle.Right, Width = 48, Text = "×", AccessibleName = "关闭支付", FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 14, FontStyle.Regular), BackColor = Color.Transparent, ForeColor = Color.FromArgb(72,86,104), TabStop = true };
            close.FlatAppearance.BorderSize = 0;
            close.Click += delegate { EventHandler h = CloseRequested; if (h != null) h(this, EventArgs.Empty); };
            chrome.Controls.Add(title); chrome.Controls.Add(close);
            _webView = new WebView2 { Dock = DockStyle.Fill };
            // The web view is added before the top panel, so the panel docks first and claims its
            // 48-pixel strip, and the web view fills the rest.
            Controls.Add(_webView); Controls.Add(chrome);
        }
        public async Task NavigatePostAsync(string checkoutUrl, string formBody)
        {
            await _webView.EnsureCoreWebView2Async(_environment);
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
            // This frees the body stream when the navigation ends, whether it succeeded or failed.
            _webView.CoreWebView2.NavigationCompleted += delegate { DisposePostData(); };
            _webView.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // A popup to an absolute http or https address opens in this same view instead of
                // a new window. Other schemes are left to default handling.
                Uri u; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)) { e.Handled = true; _webView.CoreWebView2.Navigate(u.AbsoluteUri); }
            };
            // A null body is sent as an empty one.
            byte[] bytes = Encoding.UTF8.GetBytes(formBody ?? "");
            _postData = new MemoryStream(bytes, false);
            var request = _environment.CreateWebResourceRequest(checkoutUrl, "POST", _postData, "Content-Type: application/x-www-form-urlencoded\r\n");
            _webView.CoreWebView2.NavigateWithWebResourceRequest(request);
        }
        /// <summary>
        /// Interlocked.Exchange clears the field, so only the first caller, either the completion
        /// handler or Dispose, disposes the stream. Later calls find null.
        /// </summary>
        private void DisposePostData() { Stream s = Interlocked.Exchange(ref _postData, null); if (s != null) { try { s.Dispose(); } catch { } } }
        protected override void Dispose(bool disposing) { if (disposing) { DisposePostData(); try { _webView.Dispose(); } catch { } } base.Dispose(disposing); }
    }
}
