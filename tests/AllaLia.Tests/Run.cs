using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The programs share one LocalApplicationData, working folder, registry and pipe name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AllaLia.Tests
{
    /// <summary>
    /// Starts a program's Main on its own STA thread, as Windows starts it, with LocalApplicationData
    /// (XDG_DATA_HOME) and the working folder in a fresh temporary folder; plays the user on its forms.
    /// </summary>
    internal sealed class Run : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _oldDirectory = Environment.CurrentDirectory;

        public Run()
        {
            DataHome = Path.Combine(Path.GetTempPath(), "allalia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            // Under Mono the Programs and Startup folders are "", so setup's shortcut folders land
            // in the working folder: one of its own, apart from LocalApplicationData.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(DataHome, "work")).FullName;
        }

        public string DataHome { get; private set; }

        public string AppDir
        {
            get { return Path.Combine(DataHome, "AllaLia"); }
        }

        /// <summary>
        /// Runs Main on a new STA thread, as Windows starts a program; done once the thread has
        /// ended, and with it the program's hold on its single-instance mutex.
        /// </summary>
        public static Task Main(Type programType, params string[] args)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    SynchronizationContext.SetSynchronizationContext(new ThreadContext());
                    programType.Assembly.EntryPoint.Invoke(null, new object[] { args });
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return Task.Run(() =>
            {
                thread.Join();
                if (error != null) throw error;
            });
        }

        /// <summary>
        /// What WinForms' own context does on Windows: posts to the thread that made it. Mono's
        /// posts every program's await continuations to the first UI thread of the process, which
        /// is gone once the first test's program has ended.
        /// </summary>
        private sealed class ThreadContext : SynchronizationContext
        {
            private readonly Control _thread = new Control();

            public ThreadContext()
            {
                _thread.CreateControl();
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _thread.BeginInvoke(d, state);
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                _thread.Invoke(d, state);
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        public static T Form<T>() where T : Form
        {
            T form = null;
            Until(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault()) != null && form.IsHandleCreated);
            return form;
        }

        public static void Until(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        public static T On<T>(Control control, Func<T> read)
        {
            return (T)control.Invoke(read);
        }

        public static void On(Control control, Action act)
        {
            control.Invoke(act);
        }

        /// <summary>A mouse click on a control: its OnClick, on its UI thread.</summary>
        public static void Press(Control control)
        {
            On(control, () => Call(control, "OnClick", EventArgs.Empty));
        }

        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo info = null;
            for (Type t = type; info == null; t = t.BaseType) info = t.GetMethod(method, Any);
            return info.Invoke(target is Type ? null : target, args);
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, Any).GetValue(target);
        }

        /// <summary>One message to the app's pipe, as setup and a second launch send it; false if no app listens.</summary>
        public static bool Send(string message, int timeoutMs = 3000)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "AllaLia_Desktop_IPC_Pipe", PipeDirection.Out))
                {
                    pipe.Connect(timeoutMs);
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    pipe.Write(bytes, 0, bytes.Length);
                }
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldDirectory;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            try { Directory.Delete(DataHome, true); } catch { }
        }
    }
}
