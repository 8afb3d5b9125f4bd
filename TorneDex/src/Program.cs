/*
 * Runs the desktop app as one instance per session. Command-line arguments give an optional start
 * URL and a dev-tools flag, and a named mutex decides whether this process is the first. Only the
 * first process builds the main window; a later launch sends its URL, or a plain show request,
 * over a named pipe and exits.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorneDex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string startUrl = null;
            bool openDevTools = false;

            if (args != null)
            {
                // Each matching argument overwrites startUrl, so the last one wins; unmatched
                // arguments are ignored.
                foreach (string arg in args)
                {
                    if (string.Equals(arg, "--devtools", StringComparison.OrdinalIgnoreCase))
                    {
                        openDevTools = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(arg) && (arg.StartsWith("https://allalia.example", StringComparison.OrdinalIgnoreCase)))
                    {
                        startUrl = arg;
                    }
                    else if (!string.IsNullOrWhiteSpace(arg) && arg.StartsWith("allalia://", StringComparison.OrdinalIgnoreCase))
                    {
                        string payload = arg.Substring("allalia://".Length).TrimStart('/');
                        string trimmed = payload.TrimEnd('/');
                        if (!string.Equals(trimmed, "focus", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(trimmed))
                        {
                            startUrl = "https://allalia.example/" + trimmed;
                        }
                    }
                }
            }

            bool isNew;
            // The using block holds the mutex through Application.Run, so later launches see isNew
            // false until the window closes.
            using (Mutex mutex = new Mutex(true, "Local\\AllaLia_Desktop_App_Mutex", out isNew))
            {
                if (!isNew)
                {
                    NotifyRunningInstance(startUrl);
                    return;
                }

                EmbeddedResources.Initialize();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(startUrl, openDevTools));
            }
        }

        private static void NotifyRunningInstance(string url)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "AllaLia_Desktop_IPC_Pipe", PipeDirection.Out))
                {
                    // Waits at most 1500 ms; a timeout or any other failure is swallowed by the
                    // empty catch, so the second launch exits silently.
                    pipe.Connect(1500);
                    string payload;
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        payload = "SHOW";
                    }
                    else
                    {
                        payload = "OPEN|" + url;
                    }

                    // Raw UTF-8 with no length prefix or terminator, so closing the pipe on
                    // dispose marks the message end.
                    byte[] bytes = Encoding.UTF8.GetBytes(payload);
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                }
            }
            catch { }
        }
    }
}
