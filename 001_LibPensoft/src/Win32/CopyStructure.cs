using System;
using System.Runtime.InteropServices;

namespace LibPensoft.Win32
{
    /// <summary>
    /// Field order and int size must match the Win32 RECT layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    internal struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public Int32 cbData;
        public IntPtr lpData;
    }

}
