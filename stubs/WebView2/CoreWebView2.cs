// STAND-IN, not the real engine. WebView2's Edge engine (a renderer) can't run on Linux, so off
// Windows AllaLia builds against this plain stand-in instead of the Microsoft.Web.WebView2 package.
// It has only the members AllaLia calls, with the package's signatures. Navigate really requests
// the URL; the control shows the page as plain text; there is no script engine, so scripts are
// kept and echoed to standard output. What only a page can start is a public Page... method, for
// runs and tests to play the page. Events are raised on the UI thread, as the real ones are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2CustomSchemeRegistration
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null,
            bool allowSingleSignOnUsingOSPrimaryAccount = false, List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
        }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.Run(() =>
            {
                if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        CertificateIsInvalid,
        ServerUnreachable,
        Timeout,
        ConnectionAborted,
        ConnectionReset,
        Disconnected,
        CannotConnect,
        HostNameNotResolved,
        OperationCanceled
    }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission,
        Microphone,
        Camera,
        Geolocation,
        Notifications,
        ClipboardRead,
        Autoplay
    }

    public enum CoreWebView2PermissionState
    {
        Default,
        Allow,
        Deny
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            _message = message;
        }

        public string TryGetWebMessageAsString()
        {
            return _message;
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind)
        {
            PermissionKind = kind;
        }

        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ContextMenuTarget
    {
        internal CoreWebView2ContextMenuTarget(bool isEditable)
        {
            IsEditable = isEditable;
        }

        public bool IsEditable { get; private set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        internal CoreWebView2ContextMenuRequestedEventArgs(bool isEditable)
        {
            ContextMenuTarget = new CoreWebView2ContextMenuTarget(isEditable);
        }

        public CoreWebView2ContextMenuTarget ContextMenuTarget { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>();

        public void Complete()
        {
            Completion.TrySetResult(true);
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;

        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            if (Deferral == null) Deferral = new CoreWebView2Deferral();
            return Deferral;
        }
    }

    public class CoreWebView2
    {
        private readonly Control _view;
        private readonly SynchronizationContext _ui;
        private readonly object _recordLock = new object();
        private readonly List<string> _documentScripts = new List<string>();
        private readonly List<string> _executedScripts = new List<string>();
        private readonly List<string> _navigations = new List<string>();
        private Action _lastNavigation;
        private int _navigationId;

        internal CoreWebView2(Control view)
        {
            _view = view;
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
            Settings = new CoreWebView2Settings();
            DocumentTitle = "";
            PageText = "";
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; private set; }

        /// <summary>Stand-in only: the page as the control shows it, in plain text.</summary>
        public string PageText { get; private set; }

        /// <summary>Stand-in only: every address navigated to, in order; a string page is about:blank.</summary>
        public string[] Navigations
        {
            get { lock (_recordLock) return _navigations.ToArray(); }
        }

        /// <summary>Stand-in only: the scripts added to run on every document, in order.</summary>
        public string[] DocumentScripts
        {
            get { lock (_recordLock) return _documentScripts.ToArray(); }
        }

        /// <summary>Stand-in only: every script ExecuteScriptAsync was asked to run, in order.</summary>
        public string[] ExecutedScripts
        {
            get { lock (_recordLock) return _executedScripts.ToArray(); }
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<object> WindowCloseRequested;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Task.FromResult(KeepScript(_documentScripts, "on every document", javaScript).ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            KeepScript(_executedScripts, "execute", javaScript);
            // No script engine: every script's result is JSON null.
            return Task.FromResult("null");
        }

        public void Navigate(string uri)
        {
            Uri target = new Uri(uri);
            int id = ++_navigationId;
            _lastNavigation = () => Navigate(uri);
            lock (_recordLock) _navigations.Add(uri);

            Task.Run(() => Fetch(target)).ContinueWith(fetch => _ui.Post(delegate
            {
                // A navigation overtaken by a newer one ends cancelled and leaves the page alone.
                if (id != _navigationId)
                {
                    RaiseNavigationCompleted(false, CoreWebView2WebErrorStatus.OperationCanceled);
                }
                else if (fetch.IsFaulted)
                {
                    RaiseNavigationCompleted(false, MapError(fetch.Exception.GetBaseException()));
                }
                else
                {
                    ShowPage(fetch.Result);
                    RaiseNavigationCompleted(true, CoreWebView2WebErrorStatus.Unknown);
                }
            }, null));
        }

        public void NavigateToString(string htmlContent)
        {
            int id = ++_navigationId;
            _lastNavigation = () => NavigateToString(htmlContent);
            lock (_recordLock) _navigations.Add("about:blank");
            _ui.Post(delegate
            {
                if (id != _navigationId) return;
                ShowPage(htmlContent);
                RaiseNavigationCompleted(true, CoreWebView2WebErrorStatus.Unknown);
            }, null);
        }

        public void Reload()
        {
            if (_lastNavigation != null) _lastNavigation();
        }

        // ---- What the page does, for runs and tests to play it ----

        /// <summary>The page's window.chrome.webview.postMessage(message).</summary>
        public Task PagePostWebMessage(string message)
        {
            return OnUi(() => Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(message)));
        }

        /// <summary>
        /// The page's window.open(uri). When the host hands back a NewWindow (after its deferral,
        /// if it took one), that window loads the URI.
        /// </summary>
        public async Task<CoreWebView2NewWindowRequestedEventArgs> PageOpenWindow(string uri)
        {
            CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            await OnUi(() => Raise(NewWindowRequested, args));
            if (args.Deferral != null) await args.Deferral.Completion.Task;
            if (args.NewWindow != null && !string.IsNullOrEmpty(uri))
            {
                CoreWebView2 popup = args.NewWindow;
                await OnUi(() => popup.Navigate(uri));
            }
            return args;
        }

        /// <summary>The page's document.title = title.</summary>
        public Task PageSetTitle(string title)
        {
            return OnUi(() => SetTitle(title));
        }

        public async Task<CoreWebView2PermissionRequestedEventArgs> PageRequestPermission(CoreWebView2PermissionKind kind)
        {
            CoreWebView2PermissionRequestedEventArgs args = new CoreWebView2PermissionRequestedEventArgs(kind);
            await OnUi(() => Raise(PermissionRequested, args));
            return args;
        }

        /// <summary>A right-click on the page, in an editable field or not; Handled true means no menu.</summary>
        public async Task<CoreWebView2ContextMenuRequestedEventArgs> PageRightClick(bool editable)
        {
            CoreWebView2ContextMenuRequestedEventArgs args = new CoreWebView2ContextMenuRequestedEventArgs(editable);
            await OnUi(() => Raise(ContextMenuRequested, args));
            return args;
        }

        /// <summary>The page's window.close().</summary>
        public Task PageCloseWindow()
        {
            return OnUi(() => Raise(WindowCloseRequested, (object)null));
        }

        // ---- The stand-in's own workings ----

        private int KeepScript(List<string> list, string kind, string javaScript)
        {
            string line = Regex.Replace(javaScript, @"\s+", " ");
            Console.WriteLine("[WebView2 stand-in] " + kind + ": " + (line.Length > 160 ? line.Substring(0, 157) + "..." : line));
            lock (_recordLock)
            {
                list.Add(javaScript);
                return list.Count;
            }
        }

        private static string Fetch(Uri uri)
        {
            // about:blank and other non-web addresses are empty pages.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return "";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Timeout = 20000;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static CoreWebView2WebErrorStatus MapError(Exception error)
        {
            WebException web = error as WebException;
            switch (web != null ? web.Status : WebExceptionStatus.UnknownError)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure:
                    return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout:
                    return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.RequestCanceled:
                    return CoreWebView2WebErrorStatus.OperationCanceled;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                    return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                    return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.TrustFailure:
                    return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                default:
                    return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        private void ShowPage(string html)
        {
            Match title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string body = Regex.Replace(html, @"<(head|script|style)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            body = Regex.Replace(body, @"<br\s*/?>|</(p|div|h\d|li|tr|button|a)>", "\n", RegexOptions.IgnoreCase);
            body = WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]*>", ""));

            List<string> lines = new List<string>();
            foreach (string line in body.Split('\n'))
            {
                string text = Regex.Replace(line, @"\s+", " ").Trim();
                if (text.Length > 0) lines.Add(text);
            }
            PageText = string.Join(Environment.NewLine, lines);
            _view.Invalidate();
            SetTitle(title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : "");
        }

        private void SetTitle(string title)
        {
            if (title == DocumentTitle) return;
            DocumentTitle = title;
            Raise(DocumentTitleChanged, (object)null);
        }

        private void RaiseNavigationCompleted(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(isSuccess, status));
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null) handler(this, args);
        }

        private Task OnUi(Action action)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            _ui.Post(delegate
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }, null);
            return done.Task;
        }
    }
}
