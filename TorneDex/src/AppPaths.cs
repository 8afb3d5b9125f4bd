using System;
using System.IO;

namespace TorneDex
{
    /// <summary>
    /// The app's data lives in setup's install folder, under the names its uninstaller removes.
    /// </summary>
    internal static class AppPaths
    {
        public static string LocalDataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AllaLia");
                // A copy started from outside the install folder may run before setup made it.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string WebViewUserDataDir
        {
            get { return Path.Combine(LocalDataDir, "UserData"); }
        }

        public static string WindowStateFile
        {
            get { return Path.Combine(LocalDataDir, "window-state.json"); }
        }
    }
}
