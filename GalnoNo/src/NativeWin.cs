using System;

namespace GalnoNo
{
    internal static class NativeWin
    {
        /// <summary>
        /// The same dark window frame as the app's, through its one helper.
        /// </summary>
        public static void ApplyDarkWindow(IntPtr hwnd)
        {
            TorneDex.NativeMethods.ApplyAmoledTitleBar(hwnd);
        }
    }
}
