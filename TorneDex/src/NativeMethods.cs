using System;
using System.Runtime.InteropServices;

namespace TorneDex
{
    /// <summary>
    /// Windows calls of both programs. Where a call can't be made (user32 and dwmapi are missing
    /// under Mono) it does nothing and gives the value Windows gives on failure, so the programs
    /// still start there.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessageNative(string lpString);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindowNative(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindowNative(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIconNative(IntPtr hIcon);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        public static uint RegisterWindowMessage(string lpString)
        {
            return Call(() => RegisterWindowMessageNative(lpString), 0u);
        }

        public static bool ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            return Call(() => ShowWindowNative(hWnd, nCmdShow), false);
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            return Call(() => SetForegroundWindowNative(hWnd), false);
        }

        public static bool DestroyIcon(IntPtr hIcon)
        {
            return Call(() => DestroyIconNative(hIcon), false);
        }

        /// <summary>
        /// Dark frame and a black caption: DWMWA_USE_IMMERSIVE_DARK_MODE is 20 from Windows 10
        /// 20H1 and 19 before it; DWMWA_CAPTION_COLOR (35) takes effect on Windows 11 only.
        /// </summary>
        public static void ApplyAmoledTitleBar(IntPtr hwnd)
        {
            int enabled = 1;
            int black = 0;
            Call(() => DwmSetWindowAttribute(hwnd, 20, ref enabled, sizeof(int)) == 0 ||
                       DwmSetWindowAttribute(hwnd, 19, ref enabled, sizeof(int)) == 0, false);
            Call(() => DwmSetWindowAttribute(hwnd, 35, ref black, sizeof(int)), 0);
        }

        private static T Call<T>(Func<T> call, T failure)
        {
            try
            {
                return call();
            }
            catch (TypeLoadException)
            {
                // DllNotFoundException and EntryPointNotFoundException.
                return failure;
            }
        }

        [ComImport]
        [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface ITaskbarList3
        {
            // ITaskbarList and ITaskbarList2: declared only to keep the vtable order.
            [PreserveSig] int HrInit();
            [PreserveSig] int AddTab(IntPtr hwnd);
            [PreserveSig] int DeleteTab(IntPtr hwnd);
            [PreserveSig] int ActivateTab(IntPtr hwnd);
            [PreserveSig] int SetActiveAlt(IntPtr hwnd);
            [PreserveSig] int MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);

            [PreserveSig] int SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);
            [PreserveSig] int SetProgressState(IntPtr hwnd, int tbpFlags);
            [PreserveSig] int RegisterTab(IntPtr hwndTab, IntPtr hwndMDI);
            [PreserveSig] int UnregisterTab(IntPtr hwndTab);
            [PreserveSig] int SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);
            [PreserveSig] int SetTabActive(IntPtr hwndTab, IntPtr hwndMDI, uint dwReserved);
            [PreserveSig] int ThumbBarAddButtons(IntPtr hwnd, uint cButtons, [MarshalAs(UnmanagedType.LPArray)] THUMBBUTTON[] pButton);
            [PreserveSig] int ThumbBarUpdateButtons(IntPtr hwnd, uint cButtons, [MarshalAs(UnmanagedType.LPArray)] THUMBBUTTON[] pButton);
        }

        [ComImport]
        [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
        [ClassInterface(ClassInterfaceType.None)]
        internal class TaskbarListCom
        {
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct THUMBBUTTON
        {
            public uint dwMask;
            public uint iId;
            public uint iBitmap;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szTip;
            public uint dwFlags;
        }
    }
}
