using System;
using System.Runtime.InteropServices;

namespace LibPensoft.Win32
{
    /// <summary>
    /// Window lookup and messaging. Strings use the ANSI entry points.
    /// </summary>
    class User32
    {
        internal const uint WM_COPYDATA = 0x004A;
        internal const uint WM_COMMAND = 0x0111;

        /// <summary>
        /// Without a CharSet, strings marshal as ANSI, so class names outside the system code page
        /// may not match.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Declared only for WM_COPYDATA: lParam is marshalled as a pointer to the struct.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        internal static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    }
}
