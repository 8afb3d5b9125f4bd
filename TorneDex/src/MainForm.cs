/*
 * Hosts a web app in a WebView2 control inside a WinForms window that also lives in the system
 * tray. Taskbar thumbnail buttons and tray menu entries drive the page's player through functions
 * defined by an injected script. The constructor builds the window, tray menu, web view and splash
 * and starts a named-pipe listener thread, and OnShown then starts the asynchronous WebView2
 * setup, which injects the bootstrap script, wires events and navigates. The page and the native
 * side talk in strings: the page posts playback and login messages, and native code calls the
 * injected functions through ExecuteScriptAsync. Browser sign-in runs a one-shot loopback HTTP
 * listener on a background thread, guarded by _authLock and a random state value, and window
 * bounds persist to a small JSON file that the constructor reads back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Diagnostics;

namespace TorneDex
{
    /// <summary>
    /// Closing the window hides it to the tray unless ExitApplication has set _allowExit. Most
    /// fields are used only on the UI thread. The exceptions are the auth fields, which the accept
    /// thread reads under _authLock, and _allowExit, which the pipe thread polls between
    /// connections.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Start address used when the initial URL passed to the constructor is null, empty or
        /// whitespace.
        /// </summary>
        private const string HomeUrl = "https://allalia.example/";
        /// <summary>
        /// Command ids that come back in the low word of WM_COMMAND when a thumbnail button is
        /// clicked. BuildThumbButtons assigns them and WndProc maps them to player commands, so the
        /// two must stay in step.
        /// </summary>
        private const uint ID_THUMB_PREV = 1001;
        private const uint ID_THUMB_PLAYPAUSE = 1002;
        private const uint ID_THUMB_NEXT = 1003;

        private readonly string _initialUrl;
        private readonly bool _devToolsEnabled;
        private readonly Icon _appIcon;
        private readonly Image _logoImage;
        private WebView2 _webView;
        private CoreWebView2Environment _webViewEnv;
        private SplashOverlayPanel _splash;
        private NotifyIcon _trayIcon;
        private ContextMenuStrip _trayMenu;
        private ToolStripMenuItem _trayPlayPauseItem;
        private ToolStripMenuItem _alwaysOnTopItem;
        /// <summary>
        /// Message id from RegisterWindowMessage. A value of zero means registration failed, and
        /// WndProc checks for that so it never matches message 0.
        /// </summary>
        private readonly uint _wmTaskbarButtonCreated;
        /// <summary>
        /// Created on the first EnsureTaskbarThumbButtons call and kept for later button updates.
        /// </summary>
        private NativeMethods.ITaskbarList3 _taskbarList;
        /// <summary>
        /// True only after ThumbBarAddButtons succeeded for the current handle. It is reset when
        /// the handle is recreated or the taskbar button is rebuilt, so the buttons get added
        /// again.
        /// </summary>
        private bool _thumbButtonsAdded;
        /// <summary>
        /// Last playback state the page reported. It picks the play or pause glyph and tooltip in
        /// BuildThumbButtons and the tray item text.
        /// </summary>
        private bool _isPlayingState;
        private Icon _iconPrev;
        private Icon _iconPlay;
        private Icon _iconPause;
        private Icon _iconNext;
        /// <summary>
        /// Makes sure WebView2 initialization runs only once, even if OnShown fires again.
        /// </summary>
        private bool _webViewStarted;
        /// <summary>
        /// Set only by ExitApplication. It lets OnFormClosing really close the form and ends the
        /// pipe loop at its next check.
        /// </summary>
        private bool _allowExit;
        private bool _trayHintShown;
        private bool _isFullscreen;
        /// <summary>
        /// These three fields hold the window state, border style and bounds from before
        /// fullscreen. ToggleFullscreen restores them, and SaveWindowState saves them in place of
        /// the full-monitor bounds.
        /// </summary>
        private FormWindowState _preFsWindowState;
        private FormBorderStyle _preFsBorderStyle;
        private Rectangle _preFsBounds;

        // Auth state for OAuth-in-browser flow.
        private TcpListener _authListener;
        /// <summary>
        /// State value of the login flow in progress, or null when none is running. The accept
        /// thread decides whether it is live by comparing listener identity, not by reading this
        /// field.
        /// </summary>
        private string _activeAuthState;
        /// <summary>
        /// Serializes access to _authListener and _activeAuthState between the UI thread and the
        /// accept thread.
        /// </summary>
        private readonly object _authLock = new object();

        public MainForm(string initialUrl, bool devToolsEnabled)
        {
            _initialUrl = string.IsNullOrWhiteSpace(initialUrl) ? HomeUrl : initialUrl;
            _devToolsEnabled = devToolsEnabled;
            _appIcon = EmbeddedResources.LoadAppIcon();
            _logoImage = EmbeddedResources.LoadLogoImage();
            // The shell sends this registered message once the window's taskbar button exists, and
            // thumbnail buttons can only be added after that.
            _wmTaskbarButtonCreated = NativeMethods.RegisterWindowMessage("TaskbarButtonCreated");

            // The glyph icons have to exist before the first BuildThumbButtons call, which reads
            // their handles.
            InitThumbIcons();

            Text = "AllaLia";
            Icon = _appIcon;
            BackColor = Color.Black;
            MinimumSize = new Size(880, 560);
            StartPosition = FormStartPosition.CenterScreen;
            Width = 1280;
            Height = 820;
            KeyPreview = true;

            // Runs after the default size and CenterScreen are set, so valid saved bounds replace
            // them and switch StartPosition to Manual.
            RestoreWindowState();
            SetupTrayIcon();

            _webView = new WebView2();
            _webView.Dock = DockStyle.Fill;
            _webView.DefaultBackgroundColor = Color.Black;
            Controls.Add(_webView);

            // The splash is added after the web view and brought to front, so it covers the view
            // until HideSplash runs when the first navigation completes or setup fails.
            _splash = new SplashOverlayPanel(_logoImage);
            Controls.Add(_splash);
            _splash.BringToFront();

            // Starts in the constructor, so requests forwarded from other launches are accepted
            // from the moment the form exists.
            StartPipeListener();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // WebView2 setup is deferred to the first show, when the control has a real window to
            // attach to.
            if (!_webViewStarted)
            {
                _webViewStarted = true;
                InitializeWebViewAsync();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeMethods.ApplyAmoledTitleBar(Handle);
            // A recreated handle has lost its thumbnail buttons. Clearing the flag lets the next
            // TaskbarButtonCreated message add them again.
            _thumbButtonsAdded = false;
        }

        protected override void WndProc(ref Message m)
        {
            if (_wmTaskbarButtonCreated != 0 && (uint)m.Msg == _wmTaskbarButtonCreated)
            {
                // The flag is cleared before re-adding because a rebuilt taskbar button has no
                // thumbnail buttons, even if they were added earlier.
                _thumbButtonsAdded = false;
                EnsureTaskbarThumbButtons();
            }
            else if (m.Msg == 0x0111) // WM_COMMAND
            {
                // The high word of wParam is the notification code and the low word is the button
                // id. For example, wParam 0x180003EA gives notification 0x1800 and id 0x3EA =
                // 1002, which is play/pause.
                int wParam = m.WParam.ToInt32();
                int notification = (wParam >> 16) & 0xFFFF;
                uint id = (uint)(wParam & 0xFFFF);

                if (notification == 0x1800) // THBN_CLICKED
                {
                    if (id == ID_THUMB_PREV)
                    {
                        ExecutePlayerCommand("prev");
                        return;
                    }
                    else if (id == ID_THUMB_PLAYPAUSE)
                    {
                        ExecutePlayerCommand("playPause");
                        return;
                    }
                    else if (id == ID_THUMB_NEXT)
                    {
                        ExecutePlayerCommand("next");
                    }
                    // Every thumbnail click is consumed here, even one with an unknown id, and
                    // never reaches base.WndProc.
                    return;
                }
            }
            // All other messages, including WM_COMMAND with other notification codes, get default
            // handling.
            base.WndProc(ref m);
        }

        private void InitThumbIcons()
        {
            // Icons are at least 20 pixels, or the system small-icon width if that is larger.
            int size = Math.Max(20, SystemInformation.SmallIconSize.Width);
            _iconPrev = CreateMediaGlyphIcon(size, "prev");
            _iconPlay = CreateMediaGlyphIcon(size, "play");
            _iconPause = CreateMediaGlyphIcon(size, "pause");
            _iconNext = CreateMediaGlyphIcon(size, "next");
        }

        /// <summary>
        /// Draws white shapes on a 24-unit design grid scaled to the requested size. For size 20
        /// the scale is 0.8333, so the play triangle's tip lands at x = 19.5 × 0.8333 = 16.25. An
        /// unrecognized kind produces a fully transparent icon.
        /// </summary>
        private static Icon CreateMediaGlyphIcon(int size, string kind)
        {
            using (Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.Clear(Color.Transparent);

                    float scale = size / 24f;
                    using (SolidBrush brush = new SolidBrush(Color.White))
                    {
                        if (kind == "play")
                        {
                            PointF[] triangle = new PointF[]
                            {
                                new PointF(7f * scale, 4.5f * scale),
                                new PointF(7f * scale, 19.5f * scale),
                                new PointF(19.5f * scale, 12f * scale)
                            };
                            g.FillPolygon(brush, triangle);
                        }
                        else if (kind == "pause")
                        {
                            g.FillRectangle(brush, 6.2f * scale, 5f * scale, 4.2f * scale, 14f * scale);
                            g.FillRectangle(brush, 13.6f * scale, 5f * scale, 4.2f * scale, 14f * scale);
                        }
                        else if (kind == "prev")
                        {
                            g.FillRectangle(brush, 4.5f * scale, 5.5f * scale, 2.6f * scale, 13f * scale);
                            PointF[] triangle = new PointF[]
                            {
                                new PointF(19f * scale, 5.5f * scale),
                                new PointF(19f * scale, 18.5f * scale),
                                new PointF(8.2f * scale, 12f * scale)
                            };
                            g.FillPolygon(brush, triangle);
                        }
                        else if (kind == "next")
                        {
                            PointF[] triangle = new PointF[]
                            {
                                new PointF(5f * scale, 5.5f * scale),
                                new PointF(5f * scale, 18.5f * scale),
                                new PointF(15.8f * scale, 12f * scale)
                            };
                            g.FillPolygon(brush, triangle);
                            g.FillRectangle(brush, 16.9f * scale, 5.5f * scale, 2.6f * scale, 13f * scale);
                        }
                    }
                }

                // GetHicon makes a native icon handle that Icon.FromHandle does not take ownership
                // of. The clone is a separate Icon, so the finally block can destroy the native
                // handle on both the success and the failure path.
                IntPtr hIcon = bmp.GetHicon();
                try
                {
                    using (Icon tempIcon = Icon.FromHandle(hIcon))
                    {
                        return (Icon)tempIcon.Clone();
                    }
                }
                finally
                {
                    NativeMethods.DestroyIcon(hIcon);
                }
            }
        }

        private void EnsureTaskbarThumbButtons()
        {
            // Does nothing until the handle exists, and does nothing twice for the same handle
            // once adding has succeeded.
            if (_thumbButtonsAdded || !IsHandleCreated) return;

            try
            {
                if (_taskbarList == null)
                {
                    // The COM taskbar object needs HrInit before any other call on it.
                    _taskbarList = (NativeMethods.ITaskbarList3)new NativeMethods.TaskbarListCom();
                    _taskbarList.HrInit();
                }

                NativeMethods.THUMBBUTTON[] buttons = BuildThumbButtons();
                // An HRESULT of 0 means success. Any other result leaves the flag false, so the
                // next TaskbarButtonCreated message tries again.
                int hr = _taskbarList.ThumbBarAddButtons(Handle, (uint)buttons.Length, buttons);
                if (hr == 0)
                {
                    _thumbButtonsAdded = true;
                }
            }
            catch
            {
                // COM taskbar may be unavailable in some shell contexts; safely ignore.
            }
        }

        /// <summary>
        /// Always returns three buttons in the fixed order previous, play/pause, next, with ids
        /// matching WndProc. A missing icon is sent as a zero handle.
        /// </summary>
        private NativeMethods.THUMBBUTTON[] BuildThumbButtons()
        {
            uint mask = 14u; // THB_ICON | THB_TOOLTIP | THB_FLAGS

            NativeMethods.THUMBBUTTON prevBtn = new NativeMethods.THUMBBUTTON();
            prevBtn.dwMask = mask;
            prevBtn.iId = ID_THUMB_PREV;
            prevBtn.hIcon = _iconPrev != null ? _iconPrev.Handle : IntPtr.Zero;
            prevBtn.szTip = "Previous";
            prevBtn.dwFlags = 0u; // THBF_ENABLED

            NativeMethods.THUMBBUTTON playPauseBtn = new NativeMethods.THUMBBUTTON();
            playPauseBtn.dwMask = mask;
            playPauseBtn.iId = ID_THUMB_PLAYPAUSE;
            playPauseBtn.hIcon = _isPlayingState ? (_iconPause != null ? _iconPause.Handle : IntPtr.Zero) : (_iconPlay != null ? _iconPlay.Handle : IntPtr.Zero);
            playPauseBtn.szTip = _isPlayingState ? "Pause" : "Play";
            playPauseBtn.dwFlags = 0u; // THBF_ENABLED

            NativeMethods.THUMBBUTTON nextBtn = new NativeMethods.THUMBBUTTON();
            nextBtn.dwMask = mask;
            nextBtn.iId = ID_THUMB_NEXT;
            nextBtn.hIcon = _iconNext != null ? _iconNext.Handle : IntPtr.Zero;
            nextBtn.szTip = "Next";
            nextBtn.dwFlags = 0u; // THBF_ENABLED

            return new NativeMethods.THUMBBUTTON[] { prevBtn, playPauseBtn, nextBtn };
        }

        private void UpdatePlaybackState(bool playing)
        {
            // A report that matches the current state changes nothing, so repeated messages from
            // the page do not cause taskbar updates.
            if (_isPlayingState == playing) return;
            _isPlayingState = playing;

            if (_trayPlayPauseItem != null)
            {
                _trayPlayPauseItem.Text = playing ? "Pause" : "Play";
            }

            // Updating works only on buttons that were already added. If they have not been added
            // yet, the later add picks up the new state through BuildThumbButtons.
            if (_thumbButtonsAdded && _taskbarList != null && IsHandleCreated)
            {
                try
                {
                    NativeMethods.THUMBBUTTON[] buttons = BuildThumbButtons();
                    _taskbarList.ThumbBarUpdateButtons(Handle, (uint)buttons.Length, buttons);
                }
                catch
                {
                }
            }
        }

        private void SetupTrayIcon()
        {
            _trayMenu = new ContextMenuStrip();
            _trayMenu.Renderer = new AmoledMenuRenderer();
            _trayMenu.ShowImageMargin = false;
            _trayMenu.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            _trayMenu.Padding = new Padding(4);

            ToolStripMenuItem openItem = new ToolStripMenuItem("Open AllaLia");
            openItem.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            // Passing null restores the window without navigating anywhere.
            openItem.Click += delegate { RestoreFromTray(null); };
            _trayMenu.Items.Add(openItem);

            _trayMenu.Items.Add(new ToolStripSeparator());

            _trayPlayPauseItem = new ToolStripMenuItem("Play / Pause");
            _trayPlayPauseItem.Click += delegate { ExecutePlayerCommand("playPause"); };
            _trayMenu.Items.Add(_trayPlayPauseItem);

            ToolStripMenuItem nextItem = new ToolStripMenuItem("Next Track");
            nextItem.Click += delegate { ExecutePlayerCommand("next"); };
            _trayMenu.Items.Add(nextItem);

            ToolStripMenuItem prevItem = new ToolStripMenuItem("Previous Track");
            prevItem.Click += delegate { ExecutePlayerCommand("prev"); };
            _trayMenu.Items.Add(prevItem);

            _trayMenu.Items.Add(new ToolStripSeparator());

            _alwaysOnTopItem = new ToolStripMenuItem("Always on Top");
            _alwaysOnTopItem.CheckOnClick = true;
            // CheckOnClick flips Checked on each click, and this handler copies that to TopMost.
            // The setting is not saved between runs.
            _alwaysOnTopItem.CheckedChanged += delegate
            {
                this.TopMost = _alwaysOnTopItem.Checked;
            };
            _trayMenu.Items.Add(_alwaysOnTopItem);

            ToolStripMenuItem reloadItem = new ToolStripMenuItem("Reload App");
            reloadItem.Click += delegate
            {
                if (_webView != null && _webView.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.Reload();
                }
            };
            _trayMenu.Items.Add(reloadItem);

            _trayMenu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem exitItem = new ToolStripMenuItem("Quit AllaLia");
            exitItem.Tag = "danger";
            exitItem.Click += delegate { ExitApplication(); };
            _trayMenu.Items.Add(exitItem);

            _trayIcon = new NotifyIcon();
            _trayIcon.Icon = _appIcon;
            _trayIcon.Text = "AllaLia - Music without limits";
            _trayIcon.ContextMenuStrip = _trayMenu;
            _trayIcon.Visible = true;

            // A left single click and a double click both restore the window, while a right click
            // opens the menu through ContextMenuStrip.
            _trayIcon.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    RestoreFromTray(null);
                }
            };
            _trayIcon.DoubleClick += delegate { RestoreFromTray(null); };
        }

        private async void InitializeWebViewAsync()
        {
            try
            {
                // These Chromium switches allow autoplay without a user gesture and stop timers
                // and rendering from being throttled, so playback keeps going while the window is
                // hidden in the tray.
                string webView2Args =
                    "--autoplay-policy=no-user-gesture-required " +
                    "--disable-background-timer-throttling " +
                    "--disable-renderer-backgrounding " +
                    "--disable-features=msWebOOUI,msPdfOOUI,CalculateNativeWinOcclusion";

                CoreWebView2EnvironmentOptions envOptions = new CoreWebView2EnvironmentOptions(webView2Args, null, null, false, null);
                // A null browser folder uses the installed WebView2 runtime. Profile data goes to
                // the folder given by AppPaths.WebViewUserDataDir.
                _webViewEnv = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewUserDataDir, envOptions);
                // CoreWebView2 stays null until this completes, which is why every other handler
                // checks it before use.
                await _webView.EnsureCoreWebView2Async(_webViewEnv);

                CoreWebView2 core = _webView.CoreWebView2;
                core.Settings.IsStatusBarEnabled = false;
                // Default menus stay enabled here, but OnContextMenuRequested suppresses them
                // except over editable targets.
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.AreDevToolsEnabled = _devToolsEnabled;
                core.Settings.IsBuiltInErrorPageEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = true;
                core.Settings.IsZoomControlEnabled = true;

                // The script runs in every new document before the page's own scripts, including
                // after reloads, and defines the bridge. __gtStartBrowserAuth resolves any earlier
                // pending promise with {cancelled:true} and posts 'startDesktopLogin'.
                // __gtCompleteDesktopAuth resolves the pending promise once. __gtDesktopCmd clicks
                // the matching player button. A MutationObserver plus a one-second poll posts
                // 'playback:playing' or 'playback:paused' only when the play button's title
                // changes.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "(function(){" +
                    "  window.__ALLALIA_DESKTOP__ = true;" +
                    "  try {" +
                    "    if (location.hostname && location.hostname.indexOf('allalia.example') !== -1) {" +
                    "      localStorage.setItem('gt_pwa_dont_show', 'true');" +
                    "    }" +
                    "  } catch(e) {}" +
                    "  window.addEventListener('beforeinstallprompt', function(ev){ ev.preventDefault(); }, true);" +
                    // OAuth-in-browser bridge: web app calls window.__gtStartBrowserAuth() to open
                    // the system browser, then awaits the resulting promise for {idToken, accessToken}.
                    "  window.__gtAuthPending = null;" +
                    "  window.__gtStartBrowserAuth = function() {" +
                    "    return new Promise(function(resolve, reject) {" +
                    "      if (window.__gtAuthPending) {" +
                    "        try { window.__gtAuthPending.resolve({ cancelled: true }); } catch(e) {}" +
                    "        window.__gtAuthPending = null;" +
                    "      }" +
                    "      window.__gtAuthPending = { resolve: resolve, reject: reject };" +
                    "      try {" +
                    "        window.chrome.webview.postMessage('startDesktopLogin');" +
                    "      } catch (err) {" +
                    "        window.__gtAuthPending = null;" +
                    "        reject(err);" +
                    "      }" +
                    "    });" +
                    "  };" +
                    "  window.__gtCompleteDesktopAuth = function(payload) {" +
                    "    if (window.__gtAuthPending) {" +
                    "      var p = window.__gtAuthPending;" +
                    "      window.__gtAuthPending = null;" +
                    "      p.resolve(payload);" +
                    "    }" +
                    "  };" +
                    // Expose player controls for Windows Taskbar buttons and Tray context menu.
                    "  window.__gtDesktopCmd = function(cmd) {" +
                    "    try {" +
                    "      if (cmd === 'playPause') {" +
                    "        var btn = document.querySelector('app-music-player .play-pause-btn') || document.querySelector('.fs-play-btn');" +
                    "        if (btn) btn.click();" +
                    "      } else if (cmd === 'next') {" +
                    "        var btnN = document.querySelector('app-music-player button[title=\"Next\"]') || document.querySelector('app-full-screen-player button[title=\"Next\"]');" +
                    "        if (btnN) btnN.click();" +
                    "      } else if (cmd === 'prev') {" +
                    "        var btnP = document.querySelector('app-music-player button[title=\"Previous\"]') || document.querySelector('app-full-screen-player button[title=\"Previous\"]');" +
                    "        if (btnP) btnP.click();" +
                    "      }" +
                    "    } catch(err) {}" +
                    "  };" +
                    // Observe DOM to synchronize play/pause state with native Windows Taskbar.
                    "  try {" +
                    "    var __gtLastState = null;" +
                    "    var __gtSyncPlayback = function() {" +
                    "      var btn = document.querySelector('app-music-player .play-pause-btn');" +
                    "      var title = btn ? (btn.getAttribute('title') || '') : '';" +
                    "      var isPlaying = (title === 'Pause');" +
                    "      if (__gtLastState !== isPlaying) {" +
                    "        __gtLastState = isPlaying;" +
                    "        try { window.chrome.webview.postMessage(isPlaying ? 'playback:playing' : 'playback:paused'); } catch(e) {}" +
                    "      }" +
                    "    };" +
                    "    var __gtObs = new MutationObserver(__gtSyncPlayback);" +
                    "    window.addEventListener('DOMContentLoaded', function() {" +
                    "      if (document.body) __gtObs.observe(document.body, { subtree: true, childList: true, attributes: true, attributeFilter: ['title', 'class'] });" +
                    "      __gtSyncPlayback();" +
                    "    });" +
                    "    setInterval(__gtSyncPlayback, 1000);" +
                    "  } catch(e) {}" +
                    "})();");

                // Handlers are attached after the script is registered and before Navigate, so the
                // first navigation's events are not missed.
                core.WebMessageReceived += OnWebMessageReceived;
                core.ContextMenuRequested += OnContextMenuRequested;
                core.NewWindowRequested += OnNewWindowRequested;
                core.NavigationCompleted += OnNavigationCompleted;
                core.DocumentTitleChanged += OnDocumentTitleChanged;
                core.PermissionRequested += OnPermissionRequested;
                _webView.KeyDown += OnWebViewKeyDown;

                core.Navigate(_initialUrl);
            }
            catch (Exception ex)
            {
                // A failure to write the log is ignored so the message box still appears.
                try
                {
                    File.WriteAllText(Path.Combine(AppPaths.LocalDataDir, "last-error.log"), ex.ToString(), Encoding.UTF8);
                }
                catch { }

                // The splash is removed first so the error dialog is not left over a covered
                // window.
                HideSplash();
                MessageBox.Show(
                    this,
                    "Microsoft Edge WebView2 Runtime could not be initialized on this PC.\n\n" + ex.Message,
                    "AllaLia",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Only three exact, case-sensitive strings trigger anything, and any other string is
        /// ignored. A non-string message makes TryGetWebMessageAsString throw, and the empty catch
        /// absorbs that.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string message = e.TryGetWebMessageAsString();
                if (string.Equals(message, "startDesktopLogin", StringComparison.Ordinal))
                {
                    StartBrowserLoginFlow();
                }
                else if (string.Equals(message, "playback:playing", StringComparison.Ordinal))
                {
                    UpdatePlaybackState(true);
                }
                else if (string.Equals(message, "playback:paused", StringComparison.Ordinal))
                {
                    UpdatePlaybackState(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clearing _authListener under the lock marks the accept thread's listener as no longer
        /// live. Stopping the listener also makes a blocked AcceptTcpClient throw, which ends that
        /// thread. Both the UI thread and the accept thread call this method.
        /// </summary>
        private void StopAuthListener()
        {
            lock (_authLock)
            {
                _activeAuthState = null;
                if (_authListener != null)
                {
                    try { _authListener.Stop(); } catch { }
                    _authListener = null;
                }
            }
        }

        /// <summary>
        /// Fills a buffer with cryptographic random bytes and writes each as two lowercase hex
        /// digits, so 16 bytes give a 32-character string.
        /// </summary>
        private static string CreateRandomHex(int numBytes)
        {
            byte[] bytes = new byte[numBytes];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            StringBuilder sb = new StringBuilder(numBytes * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits on '&amp;' and then on the first '=' of each pair. Pairs with no '=' are dropped,
        /// and a later duplicate key overwrites an earlier one. '+' becomes a space before
        /// unescaping, so an encoded %2B still decodes to '+'. For example,
        /// "state=ab&amp;idToken=x%2By+z" gives state "ab" and idToken "x+y z".
        /// </summary>
        private static Dictionary<string, string> ParseFormEncoded(string raw)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(raw)) return map;

            string[] pairs = raw.Split('&');
            foreach (string pair in pairs)
            {
                if (string.IsNullOrEmpty(pair)) continue;
                int idx = pair.IndexOf('=');
                if (idx >= 0)
                {
                    string key = Uri.UnescapeDataString(pair.Substring(0, idx).Replace("+", " "));
                    string val = Uri.UnescapeDataString(pair.Substring(idx + 1).Replace("+", " "));
                    map[key] = val;
                }
            }
            return map;
        }

        /// <summary>
        /// Escapes only backslash, double quote, CR, LF and tab, and wraps the result in quotes. A
        /// null input gives the bare JSON literal null. For example, a"b becomes "a\"b".
        /// </summary>
        private static string EscapeJsonString(string s)
        {
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\t') sb.Append("\\t");
                else sb.Append(c);
            }
            sb.Append("\"");
            return sb.ToString();
        }

        /// <summary>
        /// Title and message are HTML-encoded before insertion, and the badge text and colors
        /// depend on cancelled. The page tries to close its own tab after 1.2 seconds, and its
        /// button links to the app's custom scheme.
        /// </summary>
        private static string BuildBrowserCallbackHtml(bool cancelled, string title, string message)
        {
            string safeTitle = WebUtility.HtmlEncode(title);
            string safeMsg = WebUtility.HtmlEncode(message);
            string badge = cancelled ? "CANCELLED" : "SIGNED IN";
            string badgeColor = cancelled ? "#f87171" : "#4ade80";
            string badgeBg = cancelled ? "rgba(239,68,68,0.12)" : "rgba(34,197,94,0.12)";
            string badgeBorder = cancelled ? "rgba(239,68,68,0.30)" : "rgba(34,197,94,0.30)";

            return "<!doctype html><html><head><meta charset='utf-8'>" +
                   "<title>" + safeTitle + " - AllaLia</title>" +
                   "<style>" +
                   "*{box-sizing:border-box;margin:0;padding:0;font-family:'Segoe UI',system-ui,sans-serif;}" +
                   "html,body{height:100%;background:#000000;color:#ffffff;display:flex;align-items:center;justify-content:center;padding:24px;}" +
                   ".card{width:100%;max-width:420px;background:#0a0a0f;border:1px solid rgba(255,255,255,0.08);border-radius:22px;padding:30px 26px;text-align:center;}" +
                   ".pill{display:inline-block;font-size:11px;font-weight:700;letter-spacing:0.06em;padding:4px 12px;border-radius:999px;margin-bottom:14px;" +
                   "color:" + badgeColor + ";background:" + badgeBg + ";border:1px solid " + badgeBorder + ";}" +
                   "h1{font-size:22px;font-weight:800;margin-bottom:10px;color:#ffffff;}" +
                   "p{font-size:14px;line-height:1.55;color:rgba(255,255,255,0.7);margin-bottom:22px;}" +
                   ".btn{display:inline-flex;align-items:center;justify-content:center;width:100%;height:44px;border-radius:12px;" +
                   "background:#F50919;border:1px solid #F50919;color:#ffffff;font-size:14px;font-weight:700;cursor:pointer;text-decoration:none;}" +
                   ".btn:hover{background:#D90816;border-color:#D90816;}" +
                   "</style></head><body>" +
                   "<div class='card'>" +
                   "<div class='pill'>" + badge + "</div>" +
                   "<h1>" + safeTitle + "</h1>" +
                   "<p>" + safeMsg + "</p>" +
                   "<a class='btn' href='allalia://focus' onclick='setTimeout(function(){window.close();},300);'>Open AllaLia App</a>" +
                   "</div>" +
                   "<script>setTimeout(function(){try{window.close();}catch(e){}},1200);</script>" +
                   "</body></html>";
        }

        /// <summary>
        /// Content-Length is the UTF-8 byte count, not the character count, so a body of "é" is
        /// sent with length 2. Connection: close marks this as the only response on the connection.
        /// </summary>
        private static void WriteHttpResponse(NetworkStream stream, int statusCode, string statusText, string contentType, string body)
        {
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            string header =
                "HTTP/1.1 " + statusCode + " " + statusText + "\r\n" +
                "Content-Type: " + contentType + "; charset=utf-8\r\n" +
                "Content-Length: " + bodyBytes.Length + "\r\n" +
                "Cache-Control: no-store\r\n" +
                "Connection: close\r\n\r\n";
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads one byte at a time until the blank line that ends the headers, so no body byte is
        /// consumed early, stopping at 64 KiB or when the stream ends. crlfRun counts progress
        /// through CR LF CR LF, and a CR out of sequence restarts the count at 1.
        /// </summary>
        private static string ReadHttpPayload(NetworkStream stream, out string pathAndQuery)
        {
            pathAndQuery = "/";
            List<byte> buf = new List<byte>(2048);
            byte[] one = new byte[1];
            int crlfRun = 0;

            while (buf.Count < 65536)
            {
                int n = stream.Read(one, 0, 1);
                if (n <= 0) break;
                byte b = one[0];
                buf.Add(b);
                if ((crlfRun == 0 || crlfRun == 2) && b == 13) crlfRun++;
                else if ((crlfRun == 1 || crlfRun == 3) && b == 10) crlfRun++;
                else crlfRun = (b == 13) ? 1 : 0;
                if (crlfRun == 4) break;
            }

            string head = Encoding.ASCII.GetString(buf.ToArray());
            string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // An empty request yields an empty payload and the default path "/", so the caller
            // answers it with 404.
            if (lines.Length == 0) return "";

            string[] requestLine = lines[0].Split(' ');
            string method = requestLine.Length > 0 ? requestLine[0].ToUpperInvariant() : "GET";
            pathAndQuery = requestLine.Length > 1 ? requestLine[1] : "/";

            int contentLength = 0;
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim();
                if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(line.Substring(colon + 1).Trim(), out contentLength);
                }
            }

            // A POST body of 1 byte up to just under 1 MiB is read until complete or until the
            // stream ends, and returned as the payload. Otherwise the query string is the payload,
            // so a GET callback with its fields in the URL works the same way.
            if (method == "POST" && contentLength > 0 && contentLength < (1024 * 1024))
            {
                byte[] body = new byte[contentLength];
                int readTotal = 0;
                while (readTotal < contentLength)
                {
                    int n = stream.Read(body, readTotal, contentLength - readTotal);
                    if (n <= 0) break;
                    readTotal += n;
                }
                return Encoding.UTF8.GetString(body, 0, readTotal);
            }

            // For example, "/auth-callback?state=ab" gives "state=ab", and a path with no '?'
            // gives an empty payload.
            int q = pathAndQuery.IndexOf('?');
            return (q >= 0) ? pathAndQuery.Substring(q + 1) : "";
        }

        private void StartBrowserLoginFlow()
        {
            // Any earlier flow is stopped first, so its accept thread sees it is no longer live
            // and its listener closes.
            StopAuthListener();

            // Binding to port 0 on loopback lets the operating system pick a free port, which is
            // then read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string state = CreateRandomHex(16);

            // The listener and state are published before the thread starts, so the thread's first
            // liveness check passes.
            lock (_authLock)
            {
                _authListener = listener;
                _activeAuthState = state;
            }

            Thread acceptThread = new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        // The loop ends once StopAuthListener or a newer flow has replaced this
                        // listener.
                        bool live = false;
                        lock (_authLock)
                        {
                            live = (_authListener == listener);
                        }
                        if (!live) break;

                        // Blocks until a connection arrives. A Stop from another thread makes this
                        // throw, and the outer catch ends the thread.
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            client.ReceiveTimeout = 5000;
                            client.SendTimeout = 5000;
                            // A client that sends no complete request before the timeout, or
                            // that goes away before its answer is written, ends only its own
                            // connection. The listener waits for the real callback.
                            try
                            {
                                using (NetworkStream stream = client.GetStream())
                                {
                                    string pathAndQuery;
                                    string rawPayload = ReadHttpPayload(stream, out pathAndQuery);

                                    // A request for any other path gets 404 and the listener keeps
                                    // waiting. The using block disposes that connection.
                                    if (!pathAndQuery.StartsWith("/auth-callback", StringComparison.OrdinalIgnoreCase))
                                    {
                                        WriteHttpResponse(stream, 404, "Not Found", "text/plain", "Not found");
                                        continue;
                                    }

                                    Dictionary<string, string> fields = ParseFormEncoded(rawPayload);
                                    string queryState = fields.ContainsKey("state") ? fields["state"] : "";
                                    // The state must match this flow's value exactly. A missing
                                    // state compares as empty and is rejected.
                                    if (!string.Equals(queryState, state, StringComparison.Ordinal))
                                    {
                                        WriteHttpResponse(stream, 400, "Bad Request", "text/plain", "Invalid state");
                                        continue;
                                    }

                                    // Only the value "1" counts as cancelled. Missing token fields
                                    // become empty strings.
                                    bool cancelled = fields.ContainsKey("cancelled") && fields["cancelled"] == "1";
                                    string idToken = fields.ContainsKey("idToken") ? fields["idToken"] : "";
                                    string accessToken = fields.ContainsKey("accessToken") ? fields["accessToken"] : "";

                                    string html = cancelled
                                        ? BuildBrowserCallbackHtml(true, "Sign-in Cancelled",
                                            "You cancelled sign-in. You can return to AllaLia and try again anytime.")
                                        : BuildBrowserCallbackHtml(false, "Signed in to AllaLia",
                                            "Your Google account is connected. You can close this browser tab and return to AllaLia.");

                                    // The browser gets its response before the page is told the
                                    // result.
                                    WriteHttpResponse(stream, 200, "OK", "text/html", html);

                                    // A cancelled result carries only the flag. Otherwise both
                                    // tokens go through EscapeJsonString so they form valid JSON
                                    // string literals inside the script call.
                                    string jsonPayload = cancelled
                                        ? "{\"cancelled\":true}"
                                        : "{\"idToken\":" + EscapeJsonString(idToken) + ",\"accessToken\":" + EscapeJsonString(accessToken) + "}";

                                    if (!this.IsDisposed)
                                    {
                                        // The form and WebView2 have to be touched on the UI
                                        // thread, so the result is handed over with BeginInvoke.
                                        this.BeginInvoke((Action)(() =>
                                        {
                                            RestoreFromTray(null);
                                            if (_webView != null && _webView.CoreWebView2 != null)
                                            {
                                                _webView.CoreWebView2.ExecuteScriptAsync(
                                                    "window.__gtCompleteDesktopAuth && window.__gtCompleteDesktopAuth(" + jsonPayload + ");");
                                            }
                                        }));
                                    }

                                    // One successful or cancelled callback ends the flow: the
                                    // listener is stopped and the loop exits.
                                    StopAuthListener();
                                    break;
                                }
                            }
                            catch (IOException)
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            })
            { IsBackground = true };
            acceptThread.Start();

            // The page receives the port to call back on and the state it must echo.
            string url =
                "https://allalia.example/desktop-auth" +
                "?port=" + port +
                "&state=" + Uri.EscapeDataString(state);

            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // If the browser cannot be launched, the listener is stopped and the page's
                // pending promise is resolved with an error object, so it does not keep waiting.
                StopAuthListener();
                if (!this.IsDisposed && _webView != null && _webView.CoreWebView2 != null)
                {
                    string errJson = "{\"error\":" + EscapeJsonString(ex.Message) + "}";
                    _webView.CoreWebView2.ExecuteScriptAsync(
                        "window.__gtCompleteDesktopAuth && window.__gtCompleteDesktopAuth(" + errJson + ");");
                }
            }
        }

        /// <summary>
        /// Only clipboard-read and autoplay requests are granted automatically. Other kinds are
        /// left unhandled and get WebView2's default behaviour.
        /// </summary>
        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead ||
                e.PermissionKind == CoreWebView2PermissionKind.Autoplay)
            {
                e.State = CoreWebView2PermissionState.Allow;
                e.Handled = true;
            }
        }

        private void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // Over non-editable content no menu appears at all, while editable fields keep the
            // default menu.
            if (!e.ContextMenuTarget.IsEditable)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// In this async void handler the deferral keeps the new-window request open across the
        /// await until the popup's WebView2 is ready.
        /// </summary>
        private async void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            string targetUrl = e.Uri ?? "";

            if (IsAuthPopupUri(targetUrl))
            {
                var deferral = e.GetDeferral();
                e.Handled = true;

                try
                {
                    var popupForm = new AuthPopupForm(_webViewEnv, _appIcon);
                    // The popup uses the same environment as the main view. Setting NewWindow
                    // hands it to the page as the result of its window.open call.
                    e.NewWindow = await popupForm.InitializePopupAsync();
                }
                catch
                {
                    // When popup creation fails, clearing Handled lets WebView2 fall back to its
                    // default new window.
                    e.Handled = false;
                }
                finally
                {
                    deferral.Complete();
                }
                return;
            }

            // Every other request is marked handled, so WebView2 never opens a window of its own.
            e.Handled = true;

            // Links within the site replace the main view. http, https and mailto links open
            // through the shell, and any other scheme is dropped.
            if (IsInternalAllaLiaUri(targetUrl))
            {
                if (_webView != null && _webView.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.Navigate(targetUrl);
                }
                return;
            }

            if (targetUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                targetUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                targetUrl.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(targetUrl) { UseShellExecute = true });
                }
                catch { }
            }
        }

        /// <summary>
        /// A blank target or about:blank counts as a sign-in popup. Otherwise the host is matched
        /// by substring against the listed sign-in hosts, and the app's own host qualifies only
        /// when its path contains "__". A URI that cannot be parsed returns false.
        /// </summary>
        private static bool IsAuthPopupUri(string uri)
        {
            if (string.IsNullOrEmpty(uri) || uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                Uri parsed = new Uri(uri);
                string host = parsed.Host.ToLowerInvariant();

                return host.Contains("accounts.google.com") ||
                       host.Contains("apis.google.com") ||
                       host.Contains("firebaseapp.com") ||
                       host.Contains(".web.app") ||
                       host.Contains("appleid.apple.com") ||
                       (host.EndsWith("allalia.example") && parsed.AbsolutePath.Contains("__"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true for the bare or www host, except for paths containing share.php, which open
        /// externally instead. Relative or invalid URIs make the Uri constructor throw, which
        /// returns false.
        /// </summary>
        private static bool IsInternalAllaLiaUri(string uri)
        {
            try
            {
                Uri parsed = new Uri(uri);
                string host = parsed.Host.ToLowerInvariant();
                if (host == "allalia.example" || host == "www.allalia.example")
                {
                    return parsed.AbsolutePath.IndexOf("share.php", StringComparison.OrdinalIgnoreCase) < 0;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stricter than IsInternalAllaLiaUri: the URI must be absolute, use http or https and have
        /// exactly the site's host. The pipe listener uses it to vet OPEN requests.
        /// </summary>
        private static bool IsAllaLiaSiteUri(string uri)
        {
            Uri parsed;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed)) return false;
            if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp) return false;
            string host = parsed.Host.ToLowerInvariant();
            return host == "allalia.example" || host == "www.allalia.example";
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Every completion, successful or not, removes the splash.
            HideSplash();

            // A cancelled navigation is not treated as an error. Only the listed network failures
            // show the offline screen, and other failures leave the view as it is, because the
            // built-in error page is turned off.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.Disconnected ||
                    e.WebErrorStatus == CoreWebView2WebErrorStatus.HostNameNotResolved ||
                    e.WebErrorStatus == CoreWebView2WebErrorStatus.CannotConnect ||
                    e.WebErrorStatus == CoreWebView2WebErrorStatus.Timeout ||
                    e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted ||
                    e.WebErrorStatus == CoreWebView2WebErrorStatus.ServerUnreachable)
                {
                    ShowErrorScreen("You're Offline", "Unable to connect to AllaLia. Please check your internet connection and try again.");
                }
            }
        }

        /// <summary>
        /// Home-page titles reset the window title and tray text to their base values. Other titles
        /// longer than 72 characters are cut to 69 plus "...", so a 100-character title becomes 72.
        /// Tray text is capped at 63: a longer tip becomes its first 60 characters plus "...".
        /// </summary>
        private void OnDocumentTitleChanged(object sender, object e)
        {
            if (_webView == null || _webView.CoreWebView2 == null) return;

            string raw = _webView.CoreWebView2.DocumentTitle ?? "";
            if (string.IsNullOrWhiteSpace(raw)) return;

            bool isHome = raw.IndexOf("Free Music Streaming", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          raw.Equals("AllaLia", StringComparison.OrdinalIgnoreCase);

            if (isHome)
            {
                Text = "AllaLia";
                if (_trayIcon != null) _trayIcon.Text = "AllaLia - Music without limits";
                return;
            }

            string trimmed = raw.Length > 72 ? raw.Substring(0, 69) + "..." : raw;
            Text = trimmed.Contains("AllaLia") ? trimmed : trimmed + " - AllaLia";

            if (_trayIcon != null)
            {
                string clean = trimmed.Replace(" - AllaLia", "").Replace(" | AllaLia Editorial", "");
                string tip = "AllaLia - " + clean;
                if (tip.Length > 63) tip = tip.Substring(0, 60) + "...";
                _trayIcon.Text = tip;
            }
        }

        /// <summary>
        /// WebView2 takes key input in its own window, so F11 and Escape are handled here as well
        /// as in OnKeyDown. Escape is left alone when not in fullscreen so the page still receives
        /// it.
        /// </summary>
        private void OnWebViewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ToggleFullscreen();
            }
            else if (e.KeyCode == Keys.Escape && _isFullscreen)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ToggleFullscreen();
            }
        }

        /// <summary>
        /// With KeyPreview set, the form sees these keys first whenever focus is on a native
        /// control.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11)
            {
                e.Handled = true;
                ToggleFullscreen();
            }
            else if (e.KeyCode == Keys.Escape && _isFullscreen)
            {
                e.Handled = true;
                ToggleFullscreen();
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// On entry it saves the current state, removes the border and sets Normal before taking
        /// the monitor bounds, because a maximized window would not take new bounds. On exit it
        /// restores border and state, puts back the saved bounds only if the old state was Normal,
        /// and reapplies the title-bar styling after the border change.
        /// </summary>
        private void ToggleFullscreen()
        {
            if (!_isFullscreen)
            {
                _preFsWindowState = WindowState;
                _preFsBorderStyle = FormBorderStyle;
                _preFsBounds = Bounds;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromHandle(Handle).Bounds;
                _isFullscreen = true;
            }
            else
            {
                FormBorderStyle = _preFsBorderStyle;
                WindowState = _preFsWindowState;
                if (_preFsWindowState == FormWindowState.Normal)
                {
                    Bounds = _preFsBounds;
                }
                _isFullscreen = false;
                NativeMethods.ApplyAmoledTitleBar(Handle);
            }
        }

        /// <summary>
        /// Safe to call more than once: after the first call _splash is null and the check fails.
        /// </summary>
        private void HideSplash()
        {
            if (_splash != null && !_splash.IsDisposed)
            {
                _splash.StopAnimation();
                _splash.Visible = false;
                Controls.Remove(_splash);
                _splash.Dispose();
                _splash = null;
            }
        }

        /// <summary>
        /// Replaces the current page with inline HTML whose heading and message are HTML-encoded.
        /// The retry button navigates back to the home page. Nothing happens before WebView2 is
        /// ready.
        /// </summary>
        private void ShowErrorScreen(string heading, string message)
        {
            if (_webView == null || _webView.CoreWebView2 == null) return;

            string safeHeading = WebUtility.HtmlEncode(heading);
            string safeMessage = WebUtility.HtmlEncode(message);
            string html =
                "<!doctype html><html><head><meta charset='utf-8'>" +
                "<style>" +
                "*{box-sizing:border-box;margin:0;padding:0;font-family:'Segoe UI',system-ui,sans-serif;}" +
                "html,body{height:100%;background:#000000;color:#ffffff;display:flex;align-items:center;justify-content:center;padding:24px;}" +
                ".card{width:100%;max-width:420px;background:#0a0a0f;border:1px solid rgba(255,255,255,0.08);border-radius:20px;padding:32px 26px;text-align:center;}" +
                ".badge{display:inline-flex;align-items:center;justify-content:center;width:56px;height:56px;border-radius:16px;background:#F50919;color:#ffffff;font-size:26px;font-weight:800;margin-bottom:18px;}" +
                "h1{font-size:22px;font-weight:700;margin-bottom:10px;color:#ffffff;}" +
                "p{font-size:14px;line-height:1.55;color:rgba(255,255,255,0.7);margin-bottom:24px;}" +
                ".btn{display:inline-flex;align-items:center;justify-content:center;width:100%;height:44px;border-radius:12px;background:#F50919;border:1px solid #F50919;color:#ffffff;font-size:14px;font-weight:700;cursor:pointer;}" +
                ".btn:hover{background:#D90816;border-color:#D90816;}" +
                "</style></head><body>" +
                "<div class='card'>" +
                "<div class='badge'>&#9835;</div>" +
                "<h1>" + safeHeading + "</h1>" +
                "<p>" + safeMessage + "</p>" +
                "<button class='btn' onclick=\"location.href='https://allalia.example/'\">Retry Connection</button>" +
                "</div></body></html>";

            _webView.CoreWebView2.NavigateToString(html);
        }

        /// <summary>
        /// cmd is always one of the fixed strings this class passes in. The call does nothing
        /// before WebView2 is ready or if the page has not defined the bridge function.
        /// </summary>
        private void ExecutePlayerCommand(string cmd)
        {
            if (_webView != null && _webView.CoreWebView2 != null)
            {
                try
                {
                    _webView.CoreWebView2.ExecuteScriptAsync("window.__gtDesktopCmd && window.__gtDesktopCmd('" + cmd + "');");
                }
                catch { }
            }
        }

        public void RestoreFromTray(string navigateTo = null)
        {
            // Shows the form if it is hidden in the tray, un-minimizes it, then brings it to the
            // foreground.
            if (!Visible)
            {
                Show();
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
                NativeMethods.ShowWindow(Handle, 9);
            }
            Activate();
            NativeMethods.SetForegroundWindow(Handle);

            // Navigates only when a non-blank URL is given and WebView2 is ready. The pipe handler
            // vets the URL before calling.
            if (!string.IsNullOrWhiteSpace(navigateTo) && _webView != null && _webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.Navigate(navigateTo);
            }
        }

        /// <summary>
        /// Each loop iteration creates a fresh inbound pipe server, waits for one client, reads
        /// until the client closes its end, and hands the message to the UI thread. Any exception
        /// makes the loop pause 250 ms and retry. _allowExit is checked only between connections.
        /// </summary>
        private void StartPipeListener()
        {
            Thread pipeThread = new Thread(delegate()
            {
                while (!_allowExit && !this.IsDisposed)
                {
                    try
                    {
                        using (NamedPipeServerStream server = new NamedPipeServerStream(
                            "AllaLia_Desktop_IPC_Pipe", PipeDirection.In))
                        {
                            server.WaitForConnection();
                            using (StreamReader reader = new StreamReader(server, Encoding.UTF8))
                            {
                                string msg = reader.ReadToEnd();
                                if (!this.IsDisposed)
                                {
                                    this.BeginInvoke((Action)(() =>
                                    {
                                        // "QUIT" in any letter case exits the application. Every
                                        // other message at least brings the window forward.
                                        if (string.Equals(msg, "QUIT", StringComparison.OrdinalIgnoreCase))
                                        {
                                            ExitApplication();
                                        }
                                        else
                                        {
                                            string target = null;
                                            if (!string.IsNullOrEmpty(msg) && msg.StartsWith("OPEN|"))
                                            {
                                                string requested = msg.Substring(5).Trim();
                                                if (IsAllaLiaSiteUri(requested))
                                                {
                                                    target = requested;
                                                }
                                            }
                                            RestoreFromTray(target);
                                        }
                                    }));
                                }
                            }
                        }
                    }
                    catch
                    {
                        Thread.Sleep(250);
                    }
                }
            })
            { IsBackground = true };
            pipeThread.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The window state is saved on every close attempt, including ones that only hide the
            // form.
            SaveWindowState();
            // A user close is turned into hiding to the tray unless an exit was requested. Other
            // close reasons, such as Application.Exit, go through normally. The balloon hint
            // appears at most once per run.
            if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!_trayHintShown && _trayIcon != null)
                {
                    _trayHintShown = true;
                    _trayIcon.ShowBalloonTip(2500, "AllaLia", "AllaLia is still running in the system tray. Click the icon to reopen.", ToolTipIcon.None);
                }
                return;
            }
            base.OnFormClosing(e);
        }

        private void ExitApplication()
        {
            // The flag is set first so that the Close below is not cancelled by OnFormClosing and
            // the pipe loop stops at its next check.
            _allowExit = true;
            StopAuthListener();
            SaveWindowState();

            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            if (_iconPrev != null) { _iconPrev.Dispose(); _iconPrev = null; }
            if (_iconPlay != null) { _iconPlay.Dispose(); _iconPlay = null; }
            if (_iconPause != null) { _iconPause.Dispose(); _iconPause = null; }
            if (_iconNext != null) { _iconNext.Dispose(); _iconNext = null; }

            // Close runs OnFormClosing again, which saves the state and lets the close proceed
            // because _allowExit is now true.
            Close();
            Application.Exit();
        }

        private void SaveWindowState()
        {
            try
            {
                // When maximized or minimized, RestoreBounds gives the normal-state rectangle to
                // save instead of the current bounds. A fullscreen window is Normal and covers the
                // monitor, so the state and bounds from before fullscreen are saved.
                Rectangle bounds = _isFullscreen ? _preFsBounds : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                bool maximized = (_isFullscreen ? _preFsWindowState : WindowState) == FormWindowState.Maximized;
                // For example, this writes {"x":100,"y":50,"w":1280,"h":820,"max":false}.
                // RestoreWindowState reads it back with regular expressions rather than a JSON
                // parser.
                string json =
                    "{\"x\":" + bounds.X +
                    ",\"y\":" + bounds.Y +
                    ",\"w\":" + bounds.Width +
                    ",\"h\":" + bounds.Height +
                    ",\"max\":" + (maximized ? "true" : "false") + "}";
                File.WriteAllText(AppPaths.WindowStateFile, json, Encoding.UTF8);
            }
            catch { }
        }

        private void RestoreWindowState()
        {
            try
            {
                // A missing file or any read error leaves the constructor's default size and
                // centered position in place.
                if (!File.Exists(AppPaths.WindowStateFile)) return;
                string json = File.ReadAllText(AppPaths.WindowStateFile, Encoding.UTF8);

                // int.MinValue marks a missing coordinate, and then the saved position is skipped
                // entirely.
                int x = ReadJsonInt(json, "x", int.MinValue);
                int y = ReadJsonInt(json, "y", int.MinValue);
                int w = ReadJsonInt(json, "w", 1280);
                int h = ReadJsonInt(json, "h", 820);
                // This matches the exact text SaveWindowState writes, with no spaces around the
                // colon.
                bool max = json.Contains("\"max\":true");

                // Saved bounds are applied only if they meet the minimum size and overlap the
                // working area of some connected screen. Bounds saved on a monitor that is now
                // gone fall back to the centered default, while a saved maximized flag still
                // applies.
                if (w >= MinimumSize.Width && h >= MinimumSize.Height && x != int.MinValue && y != int.MinValue)
                {
                    Rectangle desired = new Rectangle(x, y, w, h);
                    foreach (Screen screen in Screen.AllScreens)
                    {
                        if (screen.WorkingArea.IntersectsWith(desired))
                        {
                            StartPosition = FormStartPosition.Manual;
                            Bounds = desired;
                            break;
                        }
                    }
                }

                if (max)
                {
                    WindowState = FormWindowState.Maximized;
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds "key" followed by a colon and an optional minus sign and digits, so "x":-8 gives
        /// -8. A missing key, or a number too large for int, returns the fallback.
        /// </summary>
        private static int ReadJsonInt(string json, string key, int fallback)
        {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?\\d+)");
            int v;
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out v)) return fallback;
            return v;
        }
    }
}
