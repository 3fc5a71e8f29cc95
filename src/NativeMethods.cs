/*
 * Declares the user32 calls for listing top-level windows, finding each window's owning process
 * and posting a message to a window, plus the quit message constant.
 */
using System;
using System.Runtime.InteropServices;

namespace DalteTec.Configurator
{
    static class NativeMethods
    {
        public const int WM_QUIT = 0x0012;

        /// <summary>
        /// Win32 keeps enumerating while this callback returns true and stops early once it returns
        /// false.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(HandleRef hWnd, int Msg, IntPtr wParam, IntPtr lParam);
    }
}
