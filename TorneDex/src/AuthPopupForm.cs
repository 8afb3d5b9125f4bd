using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TorneDex
{
    /// <summary>
    /// Dark window for a sign-in popup. Its WebView2 runs on the main window's environment, so
    /// the popup shares the app's profile and cookies.
    /// </summary>
    internal class AuthPopupForm : Form
    {
        private readonly CoreWebView2Environment _environment;
        private readonly WebView2 _webView;

        public AuthPopupForm(CoreWebView2Environment environment, Icon icon)
        {
            _environment = environment;

            Text = "Sign in - AllaLia";
            Icon = icon;
            BackColor = Color.Black;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(520, 720);

            _webView = new WebView2();
            _webView.Dock = DockStyle.Fill;
            _webView.DefaultBackgroundColor = Color.Black;
            Controls.Add(_webView);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeMethods.ApplyAmoledTitleBar(Handle);
        }

        public async Task<CoreWebView2> InitializePopupAsync()
        {
            Show();
            await _webView.EnsureCoreWebView2Async(_environment);
            // window.close() in the popup page closes this window.
            _webView.CoreWebView2.WindowCloseRequested += delegate { Close(); };
            return _webView.CoreWebView2;
        }
    }
}
