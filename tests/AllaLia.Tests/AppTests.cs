using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TorneDex;
using Xunit;

namespace AllaLia.Tests
{
    public class AppTests
    {
        private const string Offline = "You're Offline";

        /// <summary>Starts AllaLia as Windows does and waits until its first navigation has ended.</summary>
        private static MainForm Start(out Task main, params string[] args)
        {
            main = Run.Main(typeof(Program), args);
            MainForm form = Run.Form<MainForm>();
            Run.Until(() => Core(form) != null && Core(form).PageText.Contains(Offline));
            return form;
        }

        private static CoreWebView2 Core(MainForm form)
        {
            return Run.On(form, () => form.Controls.OfType<WebView2>().First().CoreWebView2);
        }

        /// <summary>What setup sends to end the app.</summary>
        private static void Quit(Task main)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "AllaLia_Desktop_IPC_Pipe", PipeDirection.Out))
            {
                pipe.Connect(3000);
                byte[] bytes = Encoding.UTF8.GetBytes("QUIT");
                pipe.Write(bytes, 0, bytes.Length);
            }
            Assert.True(main.Wait(10000));
            // The pipe thread may have opened one more server before the quit took effect; a last
            // empty connection ends it, as the next window needs the pipe name.
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "AllaLia_Desktop_IPC_Pipe", PipeDirection.Out)) pipe.Connect(500);
            }
            catch (TimeoutException)
            {
            }
        }

        [Fact]
        public void StartsWithSplashThenOfflinePage()
        {
            using (new Run())
            {
                Task main;
                MainForm form = Start(out main);
                Assert.Equal("https://allalia.example/", Core(form).Navigations[0]);
                Assert.Empty(Run.On(form, () => form.Controls.OfType<SplashOverlayPanel>().ToArray()));
                Quit(main);
            }
        }

        [Fact]
        public void SecondLaunchHandsOver()
        {
            using (new Run())
            {
                Task main;
                MainForm form = Start(out main);
                Assert.True(Task.Run(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "allalia://album/7" } })).Wait(10000));
                Run.Until(() => Core(form).Navigations.Last() == "https://allalia.example/album/7");
                Quit(main);
            }
        }
    }
}
