/*
 * Hosts a checkout page in a WinForms control, with a fixed header (a title and a close button)
 * above a WebView2 that fills the rest. NavigatePostAsync initializes the browser with the shared
 * environment, turns off dev tools and default context menus, and opens the checkout URL with a
 * form-encoded POST. The request body stream is kept in a field until a navigation completes or
 * the control is disposed, and DisposePostData releases it at most once. Popup requests for http
 * or https targets are opened in this same view instead of a new window.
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

namespace CodexLauncher
{
    internal sealed class PaymentCheckoutView : UserControl
    {
        /// <summary>
        /// Supplied by the caller and needed both to create the WebView2 core and to build the POST
        /// request.
        /// </summary>
        private readonly CoreWebView2Environment _environment;
        private readonly WebView2 _webView;
        /// <summary>
        /// Body of the pending POST. It is null once released.
        /// </summary>
        private Stream _postData;

        /// <summary>
        /// Raised by the close button. The control does not hide or remove itself, so the host
        /// decides what closing means.
        /// </summary>
        public event EventHandler CloseRequested;

        public PaymentCheckoutView(CoreWebView2Environment environment)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }
            _environment = environment;
            Dock = DockStyle.Fill;
            BackColor = Color.White;

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor = Color.FromArgb(244, 242, 248),
                Padding = new Padding(16, 0, 0, 0)
            };
            var title = new Label
            {
                Dock = DockStyle.Fill,
                Text = "安全支付",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(25, 39, 60)
            };
            var closeButton = new Button
            {
                Dock = DockStyle.Right,
                Width = 48,
                Text = "×",
                AccessibleName = "关闭支付",
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Regular),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(72, 86, 104),
                TabStop = true
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Click += (s, e) =>
            {
                // Copying the delegate to a local avoids a race with an unsubscribe between the
                // null check and the call.
                EventHandler handler = CloseRequested;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            };
            // Docking runs from the last-added control back, so the right-docked button takes its
            // 48 pixels before the title fills the rest.
            header.Controls.Add(title);
            header.Controls.Add(closeButton);

            _webView = new WebView2 { Dock = DockStyle.Fill };
            // The same rule applies here: the header is added last, so it claims the top strip
            // first and the web view fills what remains.
            Controls.Add(_webView);
            Controls.Add(header);
        }

        public async Task NavigatePostAsync(string checkoutUrl, string formBody)
        {
            // CoreWebView2 stays null until this completes, and every setting and handler below
            // depends on it.
            await _webView.EnsureCoreWebView2Async(_environment);
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
            _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            _webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;

            // A null body becomes an empty POST rather than an exception.
            byte[] body = Encoding.UTF8.GetBytes(formBody ?? "");
            // Kept in a field so it outlives this method. DisposePostData releases it later.
            _postData = new MemoryStream(body, false);
            CoreWebView2WebResourceRequest request = _environment.CreateWebResourceRequest(
                checkoutUrl, "POST", _postData, "Content-Type: application/x-www-form-urlencoded\r\n");
            _webView.CoreWebView2.NavigateWithWebResourceRequest(request);
        }

        private void DisposePostData()
        {
            // Swapping in null means only one caller gets the stream, even if navigation
            // completion and Dispose both run.
            Stream data = Interlocked.Exchange(ref _postData, null);
            if (data != null)
            {
                try
                {
                    data.Dispose();
                }
                catch
                {
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposePostData();
                try
                {
                    _webView.Dispose();
                }
                catch
                {
                }
            }
            base.Dispose(disposing);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Any completed navigation, successful or not, releases the POST body.
            DisposePostData();
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Uri target;
            // For example, an absolute https target sets Handled and loads here. A mailto target
            // or a relative string is left unhandled, so WebView2's default popup behaviour
            // applies.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target))
            {
                if (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp)
                {
                    e.Handled = true;
                    _webView.CoreWebView2.Navigate(target.AbsoluteUri);
                }
            }
        }
    }
}
