/*
 * Drives the installer form end to end under xUnit: each test starts the installer's Main through
 * the Run helper, presses buttons found by private field name, polls the private _page value, then
 * checks files in the app folder and keys under the current user's registry. The constructor
 * writes a WebView2 runtime version so installs skip the download. Dispose deletes the uninstall
 * and protocol keys and restores the earlier runtime value. Tests that end the form press a
 * closing button and require Main's task to finish.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalnoNo;
using Microsoft.Win32;
using Xunit;

namespace AllaLia.Tests
{
    public class SetupTests : IDisposable
    {
        private const string EdgeClient = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AllaLia";
        private const string ProtocolKey = @"Software\Classes\allalia";
        private readonly Run _run = new Run();
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the value from before
        /// the test, or null if there was none; CreateSubKey also creates the key when it is
        /// missing.
        /// </summary>
        private readonly object _runtime = Registry.CurrentUser.CreateSubKey(EdgeClient).GetValue("pv");
        private Task _main;

        public SetupTests()
        {
            // What stubs/webview2-runtime.sh records: the runtime is there, so no download.
            Registry.CurrentUser.CreateSubKey(EdgeClient).SetValue("pv", "1.0.2903.40");
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, false);
            // With no earlier value the whole key goes, rather than leaving the test's version
            // behind; otherwise the old value is written back.
            if (_runtime == null) Registry.CurrentUser.DeleteSubKeyTree(EdgeClient, false);
            else Registry.CurrentUser.CreateSubKey(EdgeClient).SetValue("pv", _runtime);
            _run.Dispose();
        }

        private InstallerForm Open(params string[] args)
        {
            // The task is kept so PressToClose can wait for Main to return once the form closes.
            _main = Run.Main(typeof(InstallerForm), args);
            return Run.Form<InstallerForm>();
        }

        private static string Page(InstallerForm form)
        {
            // The page is read through Run.On and compared by its ToString text, such as "Welcome"
            // or "Finished".
            return Run.On(form, () => Run.Field<object>(form, "_page").ToString());
        }

        private static void Press(InstallerForm form, string button)
        {
            Run.Press(Run.Field<Control>(form, button));
        }

        private void PressToClose(InstallerForm form, string button)
        {
            Press(form, button);
            // Fails the test if Main has not returned within 10000 ms of the press.
            Assert.True(_main.Wait(10000));
        }

        private InstallerForm Install()
        {
            InstallerForm form = Open();
            Press(form, "_btnInstallNow");
            // Waits only for "Finished", so an install that lands on the error page never
            // satisfies this.
            Run.Until(() => Page(form) == "Finished");
            return form;
        }

        private string InApp(string name)
        {
            return Path.Combine(_run.AppDir, name);
        }

        [Theory]
        [InlineData("Welcome", "_btnCancel")]
        [InlineData("Uninstall", "_btnUninstallCancel", "--uninstall")]
        public void OpensOnItsPageAndCancelCloses(string page, string cancel, params string[] args)
        {
            InstallerForm form = Open(args);
            Assert.Equal(page, Page(form));
            PressToClose(form, cancel);
        }

        [Fact]
        public void InstallPutsTheAppAndItsRegistrationInPlace()
        {
            InstallerForm form = Install();

            // The installed files must be byte-for-byte copies of the built app assembly and of
            // the installer assembly itself.
            Assert.Equal(File.ReadAllBytes(typeof(TorneDex.MainForm).Assembly.Location), File.ReadAllBytes(InApp("AllaLia.exe")));
            Assert.Equal(File.ReadAllBytes(typeof(InstallerForm).Assembly.Location), File.ReadAllBytes(InApp("AllaLia-Setup.exe")));
            Assert.True(File.Exists(InApp("WebView2Loader.dll")));
            Assert.True(File.Exists(InApp("allalia.ico")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                Assert.Equal("1.0.6", key.GetValue("DisplayVersion"));
                // The path is quoted so spaces in the folder survive, and --uninstall opens the
                // Uninstall page, as the first theory shows.
                Assert.Equal("\"" + InApp("AllaLia-Setup.exe") + "\" --uninstall", key.GetValue("UninstallString"));
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ProtocolKey + @"\shell\open\command"))
            {
                // The key's default value runs the app with the link passed as one quoted
                // argument.
                Assert.Equal("\"" + InApp("AllaLia.exe") + "\" \"%1\"", key.GetValue(""));
            }
            PressToClose(form, "_btnDone");
        }

        [Fact]
        public void LaunchStartsTheInstalledApp()
        {
            PressToClose(Install(), "_btnLaunch");

            // The installed copy runs in a process of its own: it answers on the pipe, and quits
            // leaving its window placement in the install folder.
            Run.Until(() => Run.Send("QUIT", 1000), 60);
            Run.Until(() => File.Exists(InApp("window-state.json")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallRemovesTheAppAndUserDataOnlyWhenTicked(bool removeUserData)
        {
            PressToClose(Install(), "_btnDone");
            Directory.CreateDirectory(InApp("UserData"));
            File.WriteAllText(InApp("window-state.json"), "{}");

            InstallerForm form = Open("--uninstall");
            if (removeUserData) Press(form, "_chkRemoveData");
            Press(form, "_btnUninstallConfirm");
            Run.Until(() => Page(form) == "Uninstalled");

            // Only the setup executable may remain among the top-level files, so window-state.json
            // is removed either way; only the UserData folder depends on the checkbox.
            Assert.Equal(new[] { "AllaLia-Setup.exe" }, Array.ConvertAll(Directory.GetFiles(_run.AppDir), Path.GetFileName));
            Assert.Equal(!removeUserData, Directory.Exists(InApp("UserData")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(ProtocolKey));
            PressToClose(form, "_btnDone");
        }

        [Theory]
        [InlineData("1.0.2903.40", true)]
        [InlineData("0.0.0.0", false)]
        public void FailureEndsOnTheErrorPage(string runtimeVersion, bool fileInPlaceOfInstallDir)
        {
            // Either a file where the install folder should be, or no runtime, whose download
            // fails offline.
            Registry.CurrentUser.CreateSubKey(EdgeClient).SetValue("pv", runtimeVersion);
            // A file at the install folder's path makes creating that folder fail.
            if (fileInPlaceOfInstallDir) File.WriteAllText(_run.AppDir, "");

            InstallerForm form = Open();
            Press(form, "_btnInstallNow");
            Run.Until(() => Page(form) == "Error");
            // The error page must carry a message, not just switch pages.
            Assert.NotEmpty(Run.Field<string>(form, "_errorMessage"));
            PressToClose(form, "_btnErrorClose");
        }
    }
}
