/*
 * Installs or uninstalls the app for the current user in a borderless, owner-drawn window,
 * depending on the mode passed to the constructor. A single _page value decides both which child
 * controls are visible (UpdatePageVisibility) and what OnPaint draws, so each page change sets
 * _page and then calls UpdatePageVisibility. The install and uninstall actions run their process,
 * file, shortcut and registry work on a pool thread via Task.Run. That work reports progress
 * through SetProgress, which marshals to the UI thread with BeginInvoke, and it ends on a finished
 * page or the Error page. Both flows first stop running instances so that files in InstallDir can
 * be overwritten or deleted.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalnoNo
{
    /// <summary>
    /// Single-page dark install / uninstall wizard for AllaLia.
    /// Draws the embedded logo image in the header and in the content panel.
    /// </summary>
    internal class InstallerForm : Form
    {
        /// <summary>
        /// Shown in the header badge and also written as DisplayVersion in the uninstall registry
        /// entry, so both change together.
        /// </summary>
        private const string AppVersion = "1.0.6";
        /// <summary>
        /// Read only by EnsureWebView2Runtime, which downloads the runtime installer from here when
        /// IsWebView2Installed finds no runtime.
        /// </summary>
        private const string WebView2DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        // ============================================================
        // Page state
        // ============================================================
        private enum UiPage
        {
            /// <summary>
            /// Welcome and Uninstall are the two starting pages; Installing and Uninstalling are
            /// the busy pages, during which the close button is disabled and ignored.
            /// </summary>
            Welcome,
            Installing,
            Finished,
            Uninstall,
            Uninstalling,
            Uninstalled,
            Error
        }

        /// <summary>
        /// Written only on the UI thread: in the constructor, and in the begin methods before and
        /// after their await.
        /// </summary>
        private UiPage _page = UiPage.Welcome;

        /// <summary>
        /// Per-user folder under local application data; install, uninstall, LaunchInstalledApp and
        /// the Welcome page text all recompute it from here.
        /// </summary>
        private static string InstallDir
        {
            get
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(localAppData, "AllaLia");
            }
        }

        private readonly bool _isUninstallMode;
        private readonly Icon _appIcon;
        private readonly Image _logoImg;
        /// <summary>
        /// The drag fields let the borderless window be moved: _dragStart holds the cursor
        /// position, relative to the form, at the left-button press.
        /// </summary>
        private bool _dragging;
        private Point _dragStart;

        // Header buttons
        private HeaderWinButton _btnMin;
        private HeaderWinButton _btnClose;

        // Welcome page controls
        private AmoledCheckBox _chkDesktop;
        private AmoledCheckBox _chkStartMenu;
        private AmoledCheckBox _chkAutoStart;
        private FlatButton _btnCancel;
        private FlatButton _btnInstallNow;

        // Installing page controls
        private AmoledProgressBar _progressBar;
        /// <summary>
        /// Drawn on the Installing and Uninstalling pages; the begin methods set the first values
        /// directly, and later updates come from the worker through SetProgress.
        /// </summary>
        private int _statusPct = 0;
        private string _statusTitle = "Installing AllaLia...";
        private string _statusSub = "Preparing installation files";

        // Finished page controls
        private FlatButton _btnDone;
        private FlatButton _btnLaunch;

        // Uninstall page
        private AmoledCheckBox _chkRemoveData;
        private FlatButton _btnUninstallCancel;
        private FlatButton _btnUninstallConfirm;

        // Error page controls
        private FlatButton _btnErrorClose;
        /// <summary>
        /// Holds only the Message of the exception that ended install or uninstall; DrawCenteredSub
        /// wraps it on the Error page.
        /// </summary>
        private string _errorMessage = "";

        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96, used by S() to scale every hard-coded layout
        /// coordinate, for example 1.5 at 144 DPI.
        /// </summary>
        private float _dpiScale = 1.0f;

        public InstallerForm(bool uninstallMode)
        {
            _isUninstallMode = uninstallMode;
            // The mode picks the first page; Welcome and Uninstall are never shown in the same
            // run, because no code moves between the two flows.
            _page = uninstallMode ? UiPage.Uninstall : UiPage.Welcome;

            _appIcon = LoadIconResource();
            _logoImg = LoadImageResource();

            Text = uninstallMode ? "Uninstall AllaLia" : "Install AllaLia";
            Icon = _appIcon;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.BgCanvas;
            DoubleBuffered = true;

            // DPI is read once here, so the layout keeps this scale even if the window later moves
            // to a screen with a different DPI.
            using (Graphics g = this.CreateGraphics())
            {
                _dpiScale = g.DpiX / 96.0f;
            }

            // At a scale of 1.5 this gives 720 by 818 pixels (545 × 1.5 = 817.5, which Math.Round
            // takes to the even 818).
            Size = new Size(S(480), S(545));

            // BuildControls places the header buttons from Width, so the size must be set before
            // it runs.
            BuildControls();
            // Hides every control that does not belong to the starting page.
            UpdatePageVisibility();
        }

        /// <summary>
        /// Rounds to the nearest integer, with midpoints going to the even value (the Math.Round
        /// default): S(7) at 1.5 is 10, because 10.5 rounds down to 10.
        /// </summary>
        private int S(int px)
        {
            return (int)Math.Round(px * _dpiScale);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs each time a native handle is created, so the window styling is applied again if
            // the handle is ever recreated.
            NativeWin.ApplyDarkWindow(Handle);
        }

        // Loads the embedded icon resource
        private static Icon LoadIconResource()
        {
            // A missing "allalia.ico" resource or any load failure falls back to the stock
            // application icon, so the form always has one.
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream("allalia.ico"))
                {
                    if (stream != null)
                    {
                        return new Icon(stream);
                    }
                }
            }
            catch
            {
            }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Returns null when "logo.png" is absent or cannot be decoded; OnPaint checks for null and
        /// then skips both logo draws.
        /// </summary>
        private static Image LoadImageResource()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream("logo.png"))
                {
                    if (stream != null)
                    {
                        // GDI+ needs an image's stream open for as long as the image lives; this
                        // one closes on return, so a copy that owns its pixels is returned.
                        using (Image image = Image.FromStream(stream))
                        {
                            return new Bitmap(image);
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        // ============================================================
        // Construct all UI controls
        // ============================================================
        private void BuildControls()
        {
            // Header buttons
            _btnMin = new HeaderWinButton();
            // Header buttons are placed from the right edge: at a scale of 1 the minimize button
            // starts at x=402 (480−78) and close at x=438 (480−42), each 28 wide.
            _btnMin.IsClose = false;
            _btnMin.Size = new Size(S(28), S(28));
            _btnMin.Location = new Point(Width - S(78), S(14));
            _btnMin.Click += (s, e) => { WindowState = FormWindowState.Minimized; };
            Controls.Add(_btnMin);

            _btnClose = new HeaderWinButton();
            _btnClose.IsClose = true;
            _btnClose.Size = new Size(S(28), S(28));
            _btnClose.Location = new Point(Width - S(42), S(14));
            // Besides the Enabled flag set by UpdatePageVisibility, the handler itself refuses to
            // close while a worker task is running.
            _btnClose.Click += (s, e) => { if (_page != UiPage.Installing && _page != UiPage.Uninstalling) Close(); };
            Controls.Add(_btnClose);

            // Welcome checkboxes
            _chkDesktop = new AmoledCheckBox();
            _chkDesktop.Text = "Create Desktop icon (Home screen shortcut)";
            _chkDesktop.Checked = true;
            // The three rows at y=322, 352 and 382 sit inside the folder box that OnPaint draws
            // from y=310 to 418 on the Welcome page.
            _chkDesktop.Bounds = new Rectangle(S(52), S(322), S(376), S(26));
            Controls.Add(_chkDesktop);

            _chkStartMenu = new AmoledCheckBox();
            _chkStartMenu.Text = "Add AllaLia to Start Menu";
            _chkStartMenu.Checked = true;
            _chkStartMenu.Bounds = new Rectangle(S(52), S(352), S(376), S(26));
            Controls.Add(_chkStartMenu);

            _chkAutoStart = new AmoledCheckBox();
            _chkAutoStart.Text = "Launch automatically on Windows startup";
            _chkAutoStart.Checked = false;
            _chkAutoStart.Bounds = new Rectangle(S(52), S(382), S(376), S(26));
            Controls.Add(_chkAutoStart);

            _btnCancel = new FlatButton();
            _btnCancel.Text = "Cancel";
            _btnCancel.NormalBg = Theme.BtnNeutral;
            _btnCancel.HoverBg = Theme.BtnNeutralHover;
            _btnCancel.BorderColor = Theme.BorderSubtle;
            _btnCancel.NormalFg = Theme.TextSecondary;
            // Cancel, Done and the uninstall Cancel share this left slot, and Install Now, Launch
            // and Uninstall share the right one; only one page's pair is visible at a time.
            _btnCancel.Bounds = new Rectangle(S(44), S(454), S(146), S(44));
            _btnCancel.Click += (s, e) => Close();
            Controls.Add(_btnCancel);

            _btnInstallNow = new FlatButton();
            _btnInstallNow.Text = "Install Now";
            _btnInstallNow.ShowDownloadGlyph = true;
            _btnInstallNow.Bounds = new Rectangle(S(202), S(454), S(234), S(44));
            // The async void call is not awaited; BeginInstallAsync catches its own exceptions and
            // switches the page itself.
            _btnInstallNow.Click += (s, e) => BeginInstallAsync();
            Controls.Add(_btnInstallNow);

            // Progress bar
            _progressBar = new AmoledProgressBar();
            _progressBar.Bounds = new Rectangle(S(56), S(364), S(368), S(10));
            Controls.Add(_progressBar);

            // Finished buttons
            _btnDone = new FlatButton();
            _btnDone.Text = "Done";
            _btnDone.NormalBg = Theme.BtnNeutral;
            _btnDone.HoverBg = Theme.BtnNeutralHover;
            _btnDone.BorderColor = Theme.BorderSubtle;
            _btnDone.NormalFg = Theme.TextSecondary;
            _btnDone.Bounds = new Rectangle(S(44), S(454), S(146), S(44));
            // Used on both the Finished and Uninstalled pages; UpdatePageVisibility moves it to
            // the centred slot for Uninstalled.
            _btnDone.Click += (s, e) => Close();
            Controls.Add(_btnDone);

            _btnLaunch = new FlatButton();
            _btnLaunch.Text = "Launch AllaLia";
            _btnLaunch.ShowPlayGlyph = true;
            _btnLaunch.Bounds = new Rectangle(S(202), S(454), S(234), S(44));
            _btnLaunch.Click += (s, e) =>
            {
                // The app is started before the form closes; LaunchInstalledApp swallows any
                // failure, so Close always runs.
                LaunchInstalledApp();
                Close();
            };
            Controls.Add(_btnLaunch);

            // Uninstall page
            _chkRemoveData = new AmoledCheckBox();
            _chkRemoveData.Text = "Also delete saved Google sign-in & local app cache";
            _chkRemoveData.Checked = false;
            // Lies inside the box drawn by OnPaint on the Uninstall page, from y=326 to 382.
            _chkRemoveData.Bounds = new Rectangle(S(52), S(340), S(376), S(28));
            Controls.Add(_chkRemoveData);

            _btnUninstallCancel = new FlatButton();
            _btnUninstallCancel.Text = "Cancel";
            _btnUninstallCancel.NormalBg = Theme.BtnNeutral;
            _btnUninstallCancel.HoverBg = Theme.BtnNeutralHover;
            _btnUninstallCancel.BorderColor = Theme.BorderSubtle;
            _btnUninstallCancel.NormalFg = Theme.TextSecondary;
            _btnUninstallCancel.Bounds = new Rectangle(S(44), S(454), S(146), S(44));
            _btnUninstallCancel.Click += (s, e) => Close();
            Controls.Add(_btnUninstallCancel);

            _btnUninstallConfirm = new FlatButton();
            _btnUninstallConfirm.Text = "Uninstall AllaLia";
            _btnUninstallConfirm.NormalBg = Theme.DangerRed;
            _btnUninstallConfirm.HoverBg = Theme.DangerRedHover;
            _btnUninstallConfirm.Bounds = new Rectangle(S(202), S(454), S(234), S(44));
            _btnUninstallConfirm.Click += (s, e) => BeginUninstallAsync();
            Controls.Add(_btnUninstallConfirm);

            // Error page
            _btnErrorClose = new FlatButton();
            _btnErrorClose.Text = "Close";
            _btnErrorClose.NormalBg = Theme.BtnNeutral;
            _btnErrorClose.HoverBg = Theme.BtnNeutralHover;
            _btnErrorClose.BorderColor = Theme.BorderSubtle;
            // Centred: x=140 plus half of the 200 width is 240, which is half of the unscaled 480
            // window width.
            _btnErrorClose.Bounds = new Rectangle(S(140), S(454), S(200), S(44));
            _btnErrorClose.Click += (s, e) => Close();
            Controls.Add(_btnErrorClose);
        }

        /// <summary>
        /// Visibility of every control derives only from _page, so each page change needs just
        /// _page plus this call; it touches controls, so it must run on the UI thread.
        /// </summary>
        private void UpdatePageVisibility()
        {
            _chkDesktop.Visible = (_page == UiPage.Welcome);
            _chkStartMenu.Visible = (_page == UiPage.Welcome);
            _chkAutoStart.Visible = (_page == UiPage.Welcome);
            _btnCancel.Visible = (_page == UiPage.Welcome);
            _btnInstallNow.Visible = (_page == UiPage.Welcome);

            _progressBar.Visible = (_page == UiPage.Installing || _page == UiPage.Uninstalling);

            _btnDone.Visible = (_page == UiPage.Finished || _page == UiPage.Uninstalled);
            _btnLaunch.Visible = (_page == UiPage.Finished);
            if (_page == UiPage.Uninstalled)
            {
                // Uninstalled has no Launch button, so Done moves to the centred slot; the else
                // branch puts it back on the left for Finished.
                _btnDone.Bounds = new Rectangle(S(140), S(454), S(200), S(44));
            }
            else
            {
                _btnDone.Bounds = new Rectangle(S(44), S(454), S(146), S(44));
            }

            _chkRemoveData.Visible = (_page == UiPage.Uninstall);
            _btnUninstallCancel.Visible = (_page == UiPage.Uninstall);
            _btnUninstallConfirm.Visible = (_page == UiPage.Uninstall);

            _btnErrorClose.Visible = (_page == UiPage.Error);

            // Blocks the header close button during the busy pages, so the worker cannot be cut
            // off midway through file and registry changes.
            _btnClose.Enabled = (_page != UiPage.Installing && _page != UiPage.Uninstalling);

            // Page text is painted rather than held in controls, so a full redraw is needed after
            // every page change.
            Invalidate();
        }

        // ============================================================
        // Window dragging and custom drawing
        // ============================================================
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only presses on the form's own surface arrive here; presses on child controls go to
            // those controls, so dragging starts only from empty areas.
            if (e.Button == MouseButtons.Left)
            {
                _dragging = true;
                _dragStart = e.Location;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging)
            {
                Point p = PointToScreen(e.Location);
                // Keeps the grab point under the cursor: a press at (100,20) followed by a move to
                // screen point (600,320) puts the form at (500,300).
                Location = new Point(p.X - _dragStart.X, p.Y - _dragStart.Y);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any button release ends the drag.
            _dragging = false;
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Draw AMOLED background
            g.Clear(Theme.BgCanvas);

            // Draw outer thin border
            DrawUtil.DrawRoundedRect(g, Color.FromArgb(36, 36, 46), new Rectangle(0, 0, Width - 1, Height - 1), 1, 1f);

            // Draw brand header (using the embedded logo.png)
            if (_logoImg != null)
            {
                // Small 22-pixel header logo at (20,17), with the title text drawn from x=48 to
                // its right.
                g.DrawImage(_logoImg, S(20), S(17), S(22), S(22));
            }
            using (Font f = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (SolidBrush b = new SolidBrush(Theme.TextPrimary))
            {
                g.DrawString("AllaLia Setup", f, b, S(48), S(19));
            }

            // Version badge
            Rectangle badge = new Rectangle(S(160), S(19), S(48), S(18));
            // The badge has a fixed x of 160; it is not measured from the title width, so a longer
            // title or larger font could overlap it.
            DrawUtil.FillRoundedRect(g, Theme.BgSubtle, badge, 9);
            DrawUtil.DrawRoundedRect(g, Theme.BorderSubtle, badge, 9, 1f);
            using (Font fb = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            using (SolidBrush bb = new SolidBrush(Theme.TextSecondary))
            using (StringFormat sfb = new StringFormat())
            {
                sfb.Alignment = StringAlignment.Center;
                sfb.LineAlignment = StringAlignment.Center;
                g.DrawString("v" + AppVersion, fb, bb, badge, sfb);
            }

            // Content panel background
            Rectangle panelRect = new Rectangle(S(20), S(56), Width - S(40), Height - S(76));
            // The content panel is inset 20 on each side and runs from y=56 to 20 above the bottom
            // edge (56 + 20 = 76).
            DrawUtil.FillRoundedRect(g, Theme.BgCard, panelRect, S(20));
            DrawUtil.DrawRoundedRect(g, Theme.BorderSubtle, panelRect, S(20), 1f);

            // Horizontal centre shared by the large logo, the chips, the status pills and the
            // percentage text.
            int cx = Width / 2;

            // Main logo in the center of the content panel
            if (_logoImg != null)
            {
                int imgSize = S(68);
                // Centred on cx: at a scale of 1, the 68-pixel logo starts at x = 240 − 34 = 206.
                g.DrawImage(_logoImg, cx - imgSize / 2, S(84), imgSize, imgSize);
            }

            if (_page == UiPage.Welcome)
            {
                DrawCenteredTitle(g, "Install AllaLia", S(166), 19f);
                DrawCenteredSub(g, "Stream unlimited ad-free music on your PC with full PWA features, desktop shortcut, and system tray controls.", S(200), S(380));

                DrawFeatureChips(g, cx, S(264));

                Rectangle folderBox = new Rectangle(S(40), S(310), Width - S(80), S(108));
                DrawUtil.FillRoundedRect(g, Theme.BgSubtle, folderBox, S(14));
                DrawUtil.DrawRoundedRect(g, Theme.BorderSubtle, folderBox, S(14), 1f);

                // Path ellipsis shortens a long install path in its middle instead of wrapping it,
                // keeping it on the single 20-pixel line.
                DrawCenteredMuted(g, "Install location: " + InstallDir, S(427));
            }
            else if (_page == UiPage.Installing || _page == UiPage.Uninstalling)
            {
                // Installing and Uninstalling share this layout; only _statusTitle, _statusSub and
                // _statusPct differ.
                DrawCenteredTitle(g, _statusTitle, S(178), 18f);
                DrawCenteredSub(g, _statusSub, S(218), S(360));

                using (Font f = new Font("Segoe UI", 22f, FontStyle.Bold))
                using (SolidBrush b = new SolidBrush(Theme.PrimaryRed))
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    // Only horizontal alignment is set, so S(310) is the top of the percentage
                    // text, not its centre.
                    g.DrawString(_statusPct + "%", f, b, cx, S(310), sf);
                }
            }
            else if (_page == UiPage.Finished)
            {
                // Finished and Error share the pill position at y=170, with green or red as the
                // accent.
                DrawStatusPill(g, cx, S(170), "INSTALLATION COMPLETE", Theme.SuccessGreen);

                DrawCenteredTitle(g, "AllaLia is Ready!", S(206), 19f);
                DrawCenteredSub(g, "AllaLia has been installed on your PC. Open it anytime from your Desktop icon, Start Menu, or System Tray.", S(246), S(370));

                Rectangle box = new Rectangle(S(48), S(320), Width - S(96), S(92));
                DrawUtil.FillRoundedRect(g, Theme.BgSubtle, box, S(14));
                DrawUtil.DrawRoundedRect(g, Theme.BorderSubtle, box, S(14), 1f);

                using (Font f = new Font("Segoe UI", 9.5f, FontStyle.Regular))
                using (SolidBrush b = new SolidBrush(Theme.TextSecondary))
                {
                    g.DrawString("• Keeps playing smoothly in the System Tray", f, b, S(68), S(337));
                    g.DrawString("• Ctrl+K quick search & F11 fullscreen ready", f, b, S(68), S(360));
                    g.DrawString("• Auto-synced with live allalia.example updates", f, b, S(68), S(383));
                }
            }
            else if (_page == UiPage.Uninstall)
            {
                DrawCenteredTitle(g, "Uninstall AllaLia", S(172), 19f);
                DrawCenteredSub(g, "This will remove the AllaLia desktop app and its shortcuts from your PC.", S(210), S(370));

                Rectangle box = new Rectangle(S(40), S(326), Width - S(80), S(56));
                DrawUtil.FillRoundedRect(g, Theme.BgSubtle, box, S(14));
                DrawUtil.DrawRoundedRect(g, Theme.BorderSubtle, box, S(14), 1f);
            }
            else if (_page == UiPage.Uninstalled)
            {
                DrawCenteredTitle(g, "AllaLia Uninstalled", S(186), 19f);
                DrawCenteredSub(g, "AllaLia desktop app and shortcuts have been removed from your PC.", S(228), S(360));
            }
            else if (_page == UiPage.Error)
            {
                DrawStatusPill(g, cx, S(170), "SETUP FAILED", Theme.DangerRed);

                DrawCenteredTitle(g, "Something went wrong", S(206), 18f);
                // DrawCenteredSub clips to a box S(90) high, so a long exception message may be
                // cut off.
                DrawCenteredSub(g, _errorMessage, S(246), S(370));
            }
        }

        /// <summary>
        /// Drawn at a point with centre alignment, so a title is never wrapped; a title wider than
        /// the window is cut off at the edges.
        /// </summary>
        private void DrawCenteredTitle(Graphics g, string text, int y, float sizePt)
        {
            using (Font f = new Font("Segoe UI", sizePt, FontStyle.Bold))
            using (SolidBrush br = new SolidBrush(Theme.TextPrimary))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                g.DrawString(text, f, br, Width / 2f, y, sf);
            }
        }

        /// <summary>
        /// Wraps within a maxW-wide box centred on the window: at a scale of 1 with maxW 380, the
        /// box starts at x=50 and is 90 high.
        /// </summary>
        private void DrawCenteredSub(Graphics g, string text, int y, int maxW)
        {
            using (Font f = new Font("Segoe UI", 9.8f, FontStyle.Regular))
            using (SolidBrush br = new SolidBrush(Theme.TextSecondary))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                RectangleF r = new RectangleF((Width - maxW) / 2f, y, maxW, S(90));
                g.DrawString(text, f, br, r, sf);
            }
        }

        /// <summary>
        /// Spans the full width minus S(32) margins on each side, on a single line that is S(20)
        /// high.
        /// </summary>
        private void DrawCenteredMuted(Graphics g, string text, int y)
        {
            using (Font f = new Font("Segoe UI", 8.2f, FontStyle.Regular))
            using (SolidBrush br = new SolidBrush(Theme.TextMuted))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                RectangleF r = new RectangleF(S(32), y, Width - S(64), S(20));
                sf.Trimming = StringTrimming.EllipsisPath;
                g.DrawString(text, f, br, r, sf);
            }
        }

        /// <summary>
        /// Lays out three fixed chips centred on cx: at a scale of 1 the total width is 3 × 122 + 2
        /// × 8 = 382, so the first chip starts at 240 − 191 = 49.
        /// </summary>
        private void DrawFeatureChips(Graphics g, int cx, int y)
        {
            string[] chips = new string[] { "AMOLED Black", "System Tray", "Ad-Free PWA" };
            int chipW = S(122);
            int gap = S(8);
            int totalW = (chipW * 3) + (gap * 2);
            int startX = cx - totalW / 2;

            using (Font f = new Font("Segoe UI", 8.3f, FontStyle.Bold))
            using (SolidBrush tb = new SolidBrush(Theme.TextPrimary))
            using (SolidBrush db = new SolidBrush(Theme.PrimaryRed))
            {
                for (int i = 0; i < chips.Length; i++)
                {
                    Rectangle r = new Rectangle(startX + i * (chipW + gap), y, chipW, S(28));
                    DrawUtil.FillRoundedRect(g, Theme.BgSubtle, r, S(14));
                    DrawUtil.DrawRoundedRect(g, Theme.BorderSubtle, r, S(14), 1f);

                    SizeF txtSize = g.MeasureString(chips[i], f);
                    float dotDia = S(6);
                    float gapDot = S(6);
                    float totalSegW = dotDia + gapDot + txtSize.Width;
                    // Chooses the dot's x so that the dot, its 6-pixel gap and the measured text
                    // together sit centred in the chip.
                    float dotX = r.X + (r.Width - totalSegW) / 2f;

                    g.FillEllipse(db, dotX, r.Y + (r.Height - dotDia) / 2f, dotDia, dotDia);
                    g.DrawString(chips[i], f, tb, dotX + dotDia + gapDot, r.Y + (r.Height - txtSize.Height) / 2f);
                }
            }
        }

        private void DrawStatusPill(Graphics g, int cx, int y, string text, Color accent)
        {
            int pillW = S(170);
            int pillH = S(24);
            Rectangle r = new Rectangle(cx - pillW / 2, y, pillW, pillH);
            // Fills with the accent at alpha 26 and outlines it at alpha 90; a corner radius of
            // half the height gives fully round ends.
            DrawUtil.FillRoundedRect(g, Color.FromArgb(26, accent.R, accent.G, accent.B), r, pillH / 2);
            DrawUtil.DrawRoundedRect(g, Color.FromArgb(90, accent.R, accent.G, accent.B), r, pillH / 2, 1f);

            using (Font f = new Font("Segoe UI", 7.8f, FontStyle.Bold))
            using (SolidBrush b = new SolidBrush(accent))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                g.DrawString(text, f, b, r, sf);
            }
        }

        /// <summary>
        /// Called from the worker thread; BeginInvoke queues the update for the UI thread without
        /// waiting. If the form is disposed or has no handle, the update is dropped silently.
        /// </summary>
        private void SetProgress(int pct, string sub)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke((Action)(() =>
            {
                _statusPct = pct;
                _statusSub = sub;
                _progressBar.Value = pct;
                Invalidate();
            }));
        }

        // ============================================================
        // INSTALLATION CORE
        // ============================================================
        private async void BeginInstallAsync()
        {
            // Checkbox states are copied here on the UI thread, so the worker lambda reads these
            // locals and never touches the controls.
            bool createDesktop = _chkDesktop.Checked;
            bool createStartMenu = _chkStartMenu.Checked;
            bool addAutoStart = _chkAutoStart.Checked;

            // The busy page is shown before the worker starts, which disables the close button at
            // once.
            _page = UiPage.Installing;
            _statusTitle = "Installing AllaLia...";
            _statusPct = 5;
            _progressBar.Value = 5;
            UpdatePageVisibility();

            try
            {
                // Runs on a pool thread in a fixed order: stop instances, runtime, files,
                // installer copy, shortcuts, registry. Any exception escapes the await into the
                // catch below, leaving earlier steps in place.
                await Task.Run(() =>
                {
                    SetProgress(12, "Stopping any running AllaLia windows...");
                    StopRunningAllaLia();

                    SetProgress(25, "Checking Microsoft Edge WebView2 Runtime...");
                    // A failed download or runtime start throws here, so the app files are never
                    // written.
                    EnsureWebView2Runtime();

                    SetProgress(50, "Installing AllaLia PC application files...");
                    if (!Directory.Exists(InstallDir))
                    {
                        Directory.CreateDirectory(InstallDir);
                    }

                    // A missing resource throws FileNotFoundException, and its message is then
                    // shown on the Error page.
                    ExtractResourceToFile("AllaLia.exe", Path.Combine(InstallDir, "AllaLia.exe"));
                    ExtractResourceToFile("WebView2Loader.dll", Path.Combine(InstallDir, "WebView2Loader.dll"));
                    ExtractResourceToFile("allalia.ico", Path.Combine(InstallDir, "allalia.ico"));

                    // The installer copies itself into InstallDir as AllaLia-Setup.exe, which both
                    // the uninstall shortcut and UninstallString start with --uninstall. When the
                    // running file already is that target, the copy is skipped, because that would
                    // copy a file onto itself.
                    string selfPath = Assembly.GetExecutingAssembly().Location;
                    string uninstallerTarget = Path.Combine(InstallDir, "AllaLia-Setup.exe");
                    if (!string.Equals(Path.GetFullPath(selfPath), Path.GetFullPath(uninstallerTarget), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(selfPath, uninstallerTarget, true);
                    }

                    SetProgress(76, "Creating Desktop & Start Menu shortcuts...");
                    string appExe = Path.Combine(InstallDir, "AllaLia.exe");
                    string icoPath = Path.Combine(InstallDir, "allalia.ico");

                    // Desktop
                    if (createDesktop)
                    {
                        string deskLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AllaLia.lnk");
                        // CreateShortcut returns silently when WScript.Shell is unavailable, so
                        // install still reaches Finished without any shortcut.
                        CreateShortcut(deskLnk, appExe, InstallDir, icoPath, "AllaLia - Free Music Online Without Ads");
                    }

                    // Start Menu
                    if (createStartMenu)
                    {
                        string programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AllaLia");
                        if (!Directory.Exists(programsDir))
                        {
                            Directory.CreateDirectory(programsDir);
                        }
                        string startLnk = Path.Combine(programsDir, "AllaLia.lnk");
                        CreateShortcut(startLnk, appExe, InstallDir, icoPath, "AllaLia - Free Music Online Without Ads");

                        string uninstallLnk = Path.Combine(programsDir, "Uninstall AllaLia.lnk");
                        // The uninstall shortcut is only created together with the Start Menu
                        // option, inside the same folder.
                        CreateShortcut(uninstallLnk, uninstallerTarget, InstallDir, icoPath, "Uninstall AllaLia", "--uninstall");
                    }

                    // Startup
                    string startupLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "AllaLia.lnk");
                    // When auto-start is unchecked, a Startup shortcut left by an earlier install
                    // is deleted, so a reinstall follows the current choice; a failed delete is
                    // ignored.
                    if (addAutoStart)
                    {
                        CreateShortcut(startupLnk, appExe, InstallDir, icoPath, "AllaLia");
                    }
                    else if (File.Exists(startupLnk))
                    {
                        try { File.Delete(startupLnk); } catch { }
                    }

                    SetProgress(90, "Registering AllaLia with Windows...");
                    RegisterUninstallAndProtocol(appExe, uninstallerTarget, icoPath);

                    SetProgress(100, "Installation complete!");
                    // Keeps the worker busy briefly, so the queued 100% update can paint before
                    // the page switches.
                    System.Threading.Thread.Sleep(250);
                });

                // The continuation after await resumes on the UI thread through the captured
                // WinForms context, so the page and controls are changed directly here.
                _page = UiPage.Finished;
                UpdatePageVisibility();
            }
            catch (Exception ex)
            {
                // Only the message is kept; the exception type and stack trace are discarded.
                _errorMessage = ex.Message;
                _page = UiPage.Error;
                UpdatePageVisibility();
            }
        }

        /// <summary>
        /// First asks running instances to quit by writing "QUIT" to a named pipe and waiting 500
        /// ms, then kills any process still named AllaLia and waits up to 3 s for each. Every error
        /// is swallowed, so a failure here never aborts; a locked file fails later instead.
        /// </summary>
        private static void StopRunningAllaLia()
        {
            try
            {
                Process[] existing = Process.GetProcessesByName("AllaLia");
                // Returns at once when nothing is running, so the pipe wait and the 500 ms sleep
                // are only spent when needed.
                if (existing.Length == 0) return;

                try
                {
                    using (System.IO.Pipes.NamedPipeClientStream client = new System.IO.Pipes.NamedPipeClientStream(
                        ".", "AllaLia_Desktop_IPC_Pipe", System.IO.Pipes.PipeDirection.Out))
                    {
                        // Waits up to 800 ms for the pipe server; a timeout throws into the empty
                        // catch, skipping the sleep and going straight to the kill loop.
                        client.Connect(800);
                        byte[] msg = System.Text.Encoding.UTF8.GetBytes("QUIT");
                        client.Write(msg, 0, msg.Length);
                        client.Flush();
                    }
                    System.Threading.Thread.Sleep(500);
                }
                catch { }

                Process[] after = Process.GetProcessesByName("AllaLia");
                foreach (Process p in after)
                {
                    try
                    {
                        if (!p.HasExited)
                        {
                            p.Kill();
                            p.WaitForExit(3000);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static bool IsWebView2Installed()
        {
            string[] clientKeys = new string[]
            {
                @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"HKEY_CURRENT_USER\Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
            };

            foreach (string key in clientKeys)
            {
                object val = Registry.GetValue(key, "pv", null);
                if (val != null && !string.IsNullOrWhiteSpace(val.ToString()) && val.ToString() != "0.0.0.0")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When the check fails, it downloads an installer to the temp folder, runs it with
        /// "/silent /install", waits for it and deletes the file. Download and start errors
        /// propagate to the install catch; the installer's exit code is not checked.
        /// </summary>
        private void EnsureWebView2Runtime()
        {
            if (IsWebView2Installed()) return;

            SetProgress(30, "Downloading Microsoft Edge WebView2 Runtime...");
            // Sets the process-wide protocol list to TLS 1.2 only, before the WebClient request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            string tempPath = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                client.DownloadFile(WebView2DownloadUrl, tempPath);
            }

            SetProgress(42, "Installing WebView2 Runtime (one-time setup)...");
            ProcessStartInfo psi = new ProcessStartInfo(tempPath, "/silent /install");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;

            Process p = Process.Start(psi);
            if (p != null)
            {
                // Waits with no timeout, so the install stays on the progress page for as long as
                // the runtime installer runs.
                p.WaitForExit();
            }
            try { File.Delete(tempPath); } catch { }
        }

        private static void ExtractResourceToFile(string resourceName, string targetPath)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    // The message names the resource, and the Error page shows that text.
                    throw new FileNotFoundException("Embedded resource missing: " + resourceName);
                }
                // FileMode.Create truncates an existing file, so a reinstall overwrites the old
                // binaries in place; this only works once StopRunningAllaLia has released them.
                using (FileStream fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(fs);
                }
            }
        }

        /// <summary>
        /// Sets shortcut properties through late-bound reflection calls on the WScript.Shell COM
        /// object, and Save writes the .lnk file. Arguments is only set when one is given, as for
        /// the uninstall shortcut.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath, string workingDir, string iconPath, string description, string arguments = null)
        {
            // Without the WScript.Shell COM class the shortcut is skipped silently, not reported
            // as an error; a lookup that throws (Mono has no COM activation) counts as missing.
            Type shellType = null;
            try { shellType = Type.GetTypeFromProgID("WScript.Shell"); } catch { }
            if (shellType == null) return;

            object shell = Activator.CreateInstance(shellType);
            object shortcutObj = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                null,
                shell,
                new object[] { shortcutPath });

            Type shortcutType = shortcutObj.GetType();
            shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcutObj, new object[] { targetPath });
            shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcutObj, new object[] { workingDir });
            // ",0" selects the first icon in the .ico file.
            shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcutObj, new object[] { iconPath + ",0" });
            shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcutObj, new object[] { description });

            if (!string.IsNullOrEmpty(arguments))
            {
                shortcutType.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcutObj, new object[] { arguments });
            }

            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcutObj, null);
        }

        /// <summary>
        /// Writes two per-user HKCU entries: the uninstall entry for the Windows app list, and the
        /// allalia URL scheme. CreateSubKey opens existing keys as well, so a reinstall overwrites
        /// the values in place.
        /// </summary>
        private static void RegisterUninstallAndProtocol(string appExe, string uninstallerPath, string icoPath)
        {
            string uninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AllaLia";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstallKeyPath))
            {
                if (key != null)
                {
                    key.SetValue("DisplayName", "AllaLia");
                    key.SetValue("DisplayVersion", AppVersion);
                    key.SetValue("Publisher", "AllaLia");
                    key.SetValue("DisplayIcon", icoPath);
                    key.SetValue("InstallLocation", InstallDir);
                    // The path is quoted so that spaces in it survive; the argument matches the
                    // one the Start Menu uninstall shortcut passes.
                    key.SetValue("UninstallString", "\"" + uninstallerPath + "\" --uninstall");
                    key.SetValue("URLInfoAbout", "https://allalia.example");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    key.SetValue("EstimatedSize", 3500, RegistryValueKind.DWord);
                }
            }

            using (RegistryKey clsKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\allalia"))
            {
                if (clsKey != null)
                {
                    // The default value of the scheme key is its display name.
                    clsKey.SetValue("", "URL:AllaLia Protocol");
                    // An empty "URL Protocol" value is what marks the allalia key as a URL scheme
                    // handler.
                    clsKey.SetValue("URL Protocol", "");

                    using (RegistryKey iconKey = clsKey.CreateSubKey(@"DefaultIcon"))
                    {
                        if (iconKey != null)
                        {
                            // Quoted icon path with index 0, the same icon file that the shortcuts
                            // use.
                            iconKey.SetValue("", "\"" + icoPath + "\",0");
                        }
                    }

                    using (RegistryKey cmdKey = clsKey.CreateSubKey(@"shell\open\command"))
                    {
                        if (cmdKey != null)
                        {
                            // "%1" is quoted so the whole allalia: link reaches the app as a
                            // single argument.
                            cmdKey.SetValue("", "\"" + appExe + "\" \"%1\"");
                        }
                    }
                }
            }
        }

        // ============================================================
        // UNINSTALL ACTION
        // ============================================================
        private async void BeginUninstallAsync()
        {
            // Read on the UI thread before the worker starts, like the install options.
            bool removeUserData = _chkRemoveData.Checked;

            _page = UiPage.Uninstalling;
            _statusTitle = "Uninstalling AllaLia...";
            _statusPct = 10;
            _progressBar.Value = 10;
            UpdatePageVisibility();

            try
            {
                await Task.Run(() =>
                {
                    // Instances are stopped first, so their files are not locked when they are
                    // deleted below.
                    SetProgress(20, "Closing running AllaLia processes...");
                    StopRunningAllaLia();

                    SetProgress(45, "Removing Desktop & Start Menu shortcuts...");
                    DeleteFileIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AllaLia.lnk"));
                    // The Startup shortcut is removed whether or not auto-start was chosen at
                    // install.
                    DeleteFileIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "AllaLia.lnk"));

                    string programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AllaLia");
                    if (Directory.Exists(programsDir))
                    {
                        // Recursive delete, which also removes the uninstall shortcut in that
                        // folder; failures are ignored.
                        try { Directory.Delete(programsDir, true); } catch { }
                    }

                    SetProgress(70, "Removing Windows registration...");
                    // Passing false means a missing key does not throw; any other error is
                    // swallowed too.
                    try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AllaLia", false); } catch { }
                    try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\allalia", false); } catch { }

                    SetProgress(90, "Cleaning up application files...");
                    // Deletes only these named files; UserData stays unless it was chosen below,
                    // and DeleteFileIfExists ignores files that are still locked.
                    DeleteFileIfExists(Path.Combine(InstallDir, "AllaLia.exe"));
                    DeleteFileIfExists(Path.Combine(InstallDir, "WebView2Loader.dll"));
                    DeleteFileIfExists(Path.Combine(InstallDir, "allalia.ico"));
                    DeleteFileIfExists(Path.Combine(InstallDir, "window-state.json"));

                    if (removeUserData)
                    {
                        string userData = Path.Combine(InstallDir, "UserData");
                        if (Directory.Exists(userData))
                        {
                            try { Directory.Delete(userData, true); } catch { }
                        }
                    }

                    // When running from inside InstallDir (the copied installer), this process
                    // cannot delete its own file. A hidden cmd waits about 2 s for the process to
                    // exit, then removes the whole folder when user data is also removed, or just
                    // this exe otherwise.
                    string selfPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                    if (selfPath.StartsWith(Path.GetFullPath(InstallDir), StringComparison.OrdinalIgnoreCase))
                    {
                        // Without user data removal, only the running exe is deleted, so the
                        // InstallDir folder itself and its UserData remain.
                        string cmdArgs = removeUserData
                            ? string.Format("/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{0}\"", InstallDir)
                            : string.Format("/c timeout /t 2 /nobreak >nul & del /f /q \"{0}\"", selfPath);

                        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", cmdArgs);
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        psi.CreateNoWindow = true;
                        // The cmd process is not waited on; it keeps running after the form
                        // closes.
                        Process.Start(psi);
                    }

                    SetProgress(100, "Uninstall complete.");
                    System.Threading.Thread.Sleep(200);
                });

                // Back on the UI thread after the await; the Uninstalled page shows only the
                // centred Done button.
                _page = UiPage.Uninstalled;
                UpdatePageVisibility();
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
                _page = UiPage.Error;
                UpdatePageVisibility();
            }
        }

        /// <summary>
        /// Swallows every error, so a locked or access-denied file never stops the uninstall.
        /// </summary>
        private static void DeleteFileIfExists(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the installed exe through the shell, with InstallDir as its working directory
        /// like the shortcuts; it does nothing when the exe is missing and swallows start errors.
        /// </summary>
        private void LaunchInstalledApp()
        {
            try
            {
                string appExe = Path.Combine(InstallDir, "AllaLia.exe");
                if (File.Exists(appExe))
                {
                    ProcessStartInfo psi = new ProcessStartInfo(appExe);
                    psi.WorkingDirectory = InstallDir;
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
            }
            catch { }
        }
    }
}
