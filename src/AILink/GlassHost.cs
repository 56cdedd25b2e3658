using System;

namespace AILink
{
    internal sealed class GlassHost : System.Windows.Window
    {
        public IntPtr NativeHandle { get { throw new NotImplementedException(); } }
        public void Add(ComposedWebView view) { throw new NotImplementedException(); }
        public void Remove(ComposedWebView view) { throw new NotImplementedException(); }
        public void Select(ComposedWebView view) { throw new NotImplementedException(); }
        public void Exit() { throw new NotImplementedException(); }
    }

    internal sealed class ComposedWebView : Microsoft.Web.WebView2.WinForms.WebView2
    {
    }
}
