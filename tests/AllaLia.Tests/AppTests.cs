using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TorneDex;
using Xunit;

namespace AllaLia.Tests
{
    /// <summary>
    /// AllaLia started as Windows starts it, with the WebView2 stand-in: its Page... methods play
    /// the site, whose every navigation fails here (allalia.example does not resolve).
    /// </summary>
    public class AppTests : IDisposable
    {
        private const string Home = "https://allalia.example/";
        private readonly Run _run = new Run();
        private Task _main;

        /// <summary>Each test's app ends as setup ends it, with QUIT over the pipe.</summary>
        public void Dispose()
        {
            if (_main != null && !_main.IsCompleted) Quit();
            _run.Dispose();
        }

        private MainForm Start(params string[] args)
        {
            _main = Run.Main(typeof(Program), args);
            MainForm form = Run.Form<MainForm>();
            Run.Until(() => Core(form) != null && Core(form).PageText.Contains("You're Offline"));
            return form;
        }

        private static CoreWebView2 Core(Form form)
        {
            return Run.On(form, () => form.Controls.OfType<WebView2>().First().CoreWebView2);
        }

        /// <summary>The last address navigated to, the offline page aside.</summary>
        private static string LastPage(CoreWebView2 core)
        {
            return core.Navigations.Last(u => u != "about:blank");
        }

        private void Quit()
        {
            // QUIT can land on a server that an earlier window of this process left behind, so it
            // is sent until the app has ended.
            Run.Until(() => _main.IsCompleted || (Run.Send("QUIT", 1000) && _main.Wait(1000)), 15);
            Ended();
        }

        private void Ended()
        {
            Assert.True(_main.Wait(10000));
            // The pipe thread may have opened one more server before the exit took effect; empty
            // messages end it, as the next window needs the pipe name.
            while (Run.Send("", 500))
            {
            }
        }

        private string Saved(string name)
        {
            return Path.Combine(_run.AppDir, name);
        }

        [Theory]
        [InlineData(Home, false)]
        [InlineData(Home + "album/7", false, "allalia://album/7")]
        [InlineData(Home, false, "allalia://focus")]
        [InlineData(Home + "charts", false, Home + "charts")]
        [InlineData(Home, true, "--devtools")]
        public void StartsOnItsLinkBehindTheSplashThenShowsTheOfflinePage(string first, bool devTools, params string[] args)
        {
            MainForm form = Start(args);
            Assert.Equal(first, Core(form).Navigations[0]);
            Assert.Equal(devTools, Core(form).Settings.AreDevToolsEnabled);
            Assert.Empty(Run.On(form, () => form.Controls.OfType<SplashOverlayPanel>().ToArray()));
        }

        [Fact]
        public void PipeHandsLinksToTheRunningWindow()
        {
            MainForm form = Start();

            // A second launch hands its link over and exits.
            Assert.True(Task.Run(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "allalia://album/7" } })).Wait(10000));
            Run.Until(() => LastPage(Core(form)) == Home + "album/7");

            // OPEN with a link off the site only brings the window back; SHOW brings it back.
            foreach (string link in new[] { "https://other.example/x", null })
            {
                Run.On(form, form.Close);
                Assert.False(Run.On(form, () => form.Visible));
                Run.Call(typeof(Program), "NotifyRunningInstance", link);
                Run.Until(() => Run.On(form, () => form.Visible));
            }
            Assert.Equal(Home + "album/7", LastPage(Core(form)));

            // QUIT, as setup sends it, ends the app.
            Quit();
        }

        [Fact]
        public void TitleAndTrayTipFollowThePage()
        {
            MainForm form = Start();
            NotifyIcon tray = Run.Field<NotifyIcon>(form, "_trayIcon");
            string x = new string('x', 100);
            string[][] cases =
            {
                new[] { "AllaLia - Free Music Streaming", "AllaLia", "AllaLia - Music without limits" },
                new[] { "Album 7", "Album 7 - AllaLia", "AllaLia - Album 7" },
                new[] { "Top 50 - AllaLia", "Top 50 - AllaLia", "AllaLia - Top 50" },
                new[] { x, x.Substring(0, 69) + "... - AllaLia", "AllaLia - " + x.Substring(0, 50) + "..." },
                new[] { "  ", x.Substring(0, 69) + "... - AllaLia", "AllaLia - " + x.Substring(0, 50) + "..." }
            };
            foreach (string[] c in cases)
            {
                Core(form).PageSetTitle(c[0]).Wait();
                Assert.Equal(c[1], Run.On(form, () => form.Text));
                Assert.Equal(c[2], tray.Text);
            }
        }

        [Fact]
        public void MenuOnlyInEditableFieldsAndOnlyClipboardReadAndAutoplayAllowed()
        {
            CoreWebView2 core = Core(Start());
            Assert.False(core.PageRightClick(true).Result.Handled);
            Assert.True(core.PageRightClick(false).Result.Handled);
            foreach (CoreWebView2PermissionKind kind in Enum.GetValues(typeof(CoreWebView2PermissionKind)))
            {
                CoreWebView2PermissionRequestedEventArgs request = core.PageRequestPermission(kind).Result;
                bool allowed = kind == CoreWebView2PermissionKind.ClipboardRead || kind == CoreWebView2PermissionKind.Autoplay;
                Assert.Equal(allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Default, request.State);
                Assert.Equal(allowed, request.Handled);
            }
        }

        [Fact]
        public void TrayMenuDoesEachJobAndClosingHidesToTheTray()
        {
            MainForm form = Start();
            CoreWebView2 core = Core(form);
            ContextMenuStrip menu = Run.Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip;
            Action<string> click = text => Run.On(form, () => menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick());

            foreach (string[] item in new[] { new[] { "Play / Pause", "playPause" }, new[] { "Next Track", "next" }, new[] { "Previous Track", "prev" } })
            {
                click(item[0]);
                Assert.Equal("window.__gtDesktopCmd && window.__gtDesktopCmd('" + item[1] + "');", core.ExecutedScripts.Last());
            }
            click("Always on Top");
            Assert.True(Run.On(form, () => form.TopMost));
            int navigations = core.Navigations.Length;
            click("Reload App");
            Run.Until(() => core.Navigations.Length == navigations + 1);

            Run.On(form, form.Close);
            Assert.False(Run.On(form, () => form.Visible));
            Assert.True(Run.Field<bool>(form, "_trayHintShown"));
            click("Open AllaLia");
            Assert.True(Run.On(form, () => form.Visible));
            click("Quit AllaLia");
            Ended();
        }

        [Fact]
        public void PlaybackMessagesSwitchPlayPause()
        {
            MainForm form = Start();
            ToolStripMenuItem item = Run.Field<ToolStripMenuItem>(form, "_trayPlayPauseItem");
            Core(form).PagePostWebMessage("playback:playing").Wait();
            Assert.Equal("Pause", item.Text);
            Core(form).PagePostWebMessage("playback:paused").Wait();
            Assert.Equal("Play", item.Text);
        }

        [Fact]
        public void SignInWithoutABrowserGivesThePageItsError()
        {
            // Mono can't open the system browser (PLATFORM.md), so the flow ends on its error path.
            MainForm form = Start();
            Core(form).PagePostWebMessage("startDesktopLogin").Wait();
            Assert.StartsWith("window.__gtCompleteDesktopAuth && window.__gtCompleteDesktopAuth({\"error\":", Core(form).ExecutedScripts.Last());
            Assert.Null(Run.On(form, () => Run.Field<object>(form, "_authListener")));
        }

        [Fact]
        public void NewWindowsOpenWhereTheyBelong()
        {
            MainForm form = Start();
            CoreWebView2 core = Core(form);

            // Sign-in hosts and blank popups: a popup window on the same environment, which loads them.
            foreach (string uri in new[] { "https://accounts.google.com/o/oauth2/auth", "about:blank" })
            {
                CoreWebView2NewWindowRequestedEventArgs popup = core.PageOpenWindow(uri).Result;
                AuthPopupForm window = Run.Form<AuthPopupForm>();
                Assert.Same(Core(window), popup.NewWindow);
                Assert.Same(Run.Field<object>(form, "_webViewEnv"), Run.Field<object>(window, "_environment"));
                Assert.Equal(uri, popup.NewWindow.Navigations.Single());
                popup.NewWindow.PageCloseWindow().Wait();
                Assert.True(window.IsDisposed);
            }

            // Site links load in the main view; share.php and other links go to the system.
            foreach (string uri in new[] { Home + "album/3", Home + "share.php?id=3", "https://other.example/", "mailto:someone@example.com" })
            {
                CoreWebView2NewWindowRequestedEventArgs request = core.PageOpenWindow(uri).Result;
                Assert.True(request.Handled);
                Assert.Null(request.NewWindow);
            }
            Assert.Equal(Home + "album/3", LastPage(core));
        }

        [Fact]
        public void F11TogglesFullscreenAndEscLeavesIt()
        {
            MainForm form = Start();
            WebView2 view = Run.On(form, () => form.Controls.OfType<WebView2>().First());
            Action<Keys> key = k => Run.On(view, () => Run.Call(view, "OnKeyDown", new KeyEventArgs(k)));
            Rectangle window = Run.On(form, () => form.Bounds);

            key(Keys.F11);
            Assert.Equal(Run.On(form, () => Screen.FromControl(form).Bounds), Run.On(form, () => form.Bounds));
            Assert.Equal(FormBorderStyle.None, Run.On(form, () => form.FormBorderStyle));
            key(Keys.Escape);
            Assert.Equal(window, Run.On(form, () => form.Bounds));
            Assert.Equal(FormBorderStyle.Sizable, Run.On(form, () => form.FormBorderStyle));
            key(Keys.Escape);
            Assert.Equal(window, Run.On(form, () => form.Bounds));
        }

        [Fact]
        public void PlacementIsSavedOnCloseAndExitAndRestored()
        {
            // Maximised isn't seen here: without a window manager Mono reads every window as Normal.
            MainForm form = Start();
            Run.On(form, () => form.Bounds = new Rectangle(100, 80, 1000, 700));
            Run.On(form, form.Close);
            Assert.Equal("{\"x\":100,\"y\":80,\"w\":1000,\"h\":700,\"max\":false}", File.ReadAllText(Saved("window-state.json")));
            Run.On(form, () => form.Bounds = new Rectangle(120, 60, 900, 600));
            Quit();
            Assert.Contains("\"x\":120,\"y\":60,\"w\":900,\"h\":600", File.ReadAllText(Saved("window-state.json")));

            form = Start();
            Assert.Equal(new Rectangle(120, 60, 900, 600), Run.On(form, () => form.Bounds));
        }

        [Theory]
        [InlineData(100, 80, 879, 700)]
        [InlineData(100, 80, 1000, 559)]
        [InlineData(50000, 80, 1000, 700)]
        public void PlacementTooSmallOrOffEveryScreenIsIgnored(int x, int y, int w, int h)
        {
            Directory.CreateDirectory(_run.AppDir);
            File.WriteAllText(Saved("window-state.json"), "{\"x\":" + x + ",\"y\":" + y + ",\"w\":" + w + ",\"h\":" + h + ",\"max\":false}");
            MainForm form = Start();
            Assert.Equal(new Size(1280, 820), Run.On(form, () => form.Size));
        }

        [Fact]
        public void WebViewStartFailureIsLoggedAndShown()
        {
            // A file where the user data folder should be: the environment can't be made.
            Directory.CreateDirectory(_run.AppDir);
            File.WriteAllText(Saved("UserData"), "");
            _main = Run.Main(typeof(Program));

            Run.Until(() => File.Exists(Saved("last-error.log")));
            Form box = null;
            Run.Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "AllaLia" && !(f is MainForm) && f.Visible)) != null);
            Run.On(box, box.Close);
            // Mono's modal loop swallows an exit that runs inside it: QUIT waits until it has ended.
            Run.Until(() => !box.IsHandleCreated);
        }
    }
}
