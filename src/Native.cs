using System;
using System.Runtime.InteropServices;

namespace PacaScale {
    /// <summary>
    /// P/Invoke declarations for the DPI, dark-title-bar and z-order calls; each returns the raw
    /// Win32 result, so callers must check it themselves.
    /// </summary>
    internal static class Native {
        /// <summary>
        /// Field order L, T, R, B matches the native left, top, right, bottom layout, so the fields
        /// must not be reordered.
        /// </summary>
        public struct RECT { public int L, T, R, B; }

        public const int WM_DPICHANGED = 0x02E0;
        public const uint SWP_NOZORDER = 0x0004;
        public const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        [DllImport("user32.dll")]
        public static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint flags);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        public static extern int SetWindowTheme(IntPtr hWnd, string app, string idList);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after,
            int x, int y, int cx, int cy, uint flags);
    }
}
