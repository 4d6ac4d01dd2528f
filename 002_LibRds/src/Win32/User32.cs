/*
 * Declares the user32.dll functions that obtain and release a window's device context.
 */
using System;
using System.Runtime.InteropServices;

namespace LibRds.Win32
{
    class User32
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("user32.dll")]
        internal static extern IntPtr ReleaseDC(IntPtr hwnd, IntPtr hdc);
    }
}
