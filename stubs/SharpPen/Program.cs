// Stand-in for the Pensoft pen program and its PS Tool, which need Windows. It is not the
// program: it only owns the windows and registry values that LibPensoft looks for, through the
// user32 stand-in (libuser32.so), and writes one line to SharpPen.log in its own folder for each
// message it takes.
//   SharpPen.exe --install   writes HKLM InstallFolder = this folder, as the installer would
//   SharpPen.exe             Pensoft: toolbar and board windows, takes WM_COPYDATA commands
//   SharpPen.exe --pstool    the PS Tool dialog, takes WM_COMMAND button clicks
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Microsoft.Win32;

namespace SharpPen
{
    static class Program
    {
        const string RegRoot = @"SOFTWARE\SHARP\PenSoftware";
        const string ToolbarClass = "SHARP_PenSoftware_ToolBarWnd";
        const string WhiteBoardClass = "SHARP_PenSoftware_WhiteBoardWnd";
        const string AlphaBoardClass = "SHARP_PenSoftware_AlphaBoardWnd";
        const string PSToolClass = "SHARP_PresentationSupportCtrlDlg";

        const uint WM_COPYDATA = 0x004A;
        const uint WM_COMMAND = 0x0111;
        const int eQuitApp = 39;
        const int eTransModeOnOff = 40;
        const int eJpeg2Pensoft = 81;
        const int MagnificationScrollId = 1008;
        const int eBnClickedButtonQuit = 8;

        [DllImport("user32.dll")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        static extern IntPtr StubCreateWindow(string cls, IntPtr parent, int id, int visible, int left, int top, int right, int bottom);

        [DllImport("user32.dll")]
        static extern int StubShowWindow(IntPtr hWnd, int visible);

        [DllImport("user32.dll")]
        static extern int StubDestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern int StubReceiveMessage(IntPtr hWnd, out uint msg, out IntPtr wParam, out IntPtr dwData, byte[] buffer, int bufferSize);

        static readonly string Folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);

        static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            if (mode == "--install") {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegRoot)) {
                    key.SetValue("InstallFolder", Folder);
                }
                return 0;
            }
            if (mode == "--pstool") {
                RunPSTool();
            }
            else {
                RunPensoft();
            }
            return 0;
        }

        static void Log(string line)
        {
            File.AppendAllText(Path.Combine(Folder, "SharpPen.log"), line + "\n");
        }

        static void RunPensoft()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegRoot)) {
                key.SetValue("strWhiteBoardClass", WhiteBoardClass);
                key.SetValue("strAlphaBoardClass", AlphaBoardClass);
            }
            bool transparent = false;
            IntPtr board = StubCreateWindow(WhiteBoardClass, IntPtr.Zero, 0, 1, 0, 0, 1024, 768);
            IntPtr toolbar = StubCreateWindow(ToolbarClass, IntPtr.Zero, 0, 1, 960, 100, 1024, 600);
            byte[] buffer = new byte[65536];
            while (true) {
                uint msg;
                IntPtr wParam, dwData;
                int size = StubReceiveMessage(toolbar, out msg, out wParam, out dwData, buffer, buffer.Length);
                if (size < 0) {
                    Thread.Sleep(20);
                    continue;
                }
                if (msg != WM_COPYDATA) {
                    continue;
                }
                int command = (int)dwData;
                if (command == eJpeg2Pensoft) {
                    string path = Encoding.Unicode.GetString(buffer, 0, size).TrimEnd('\0');
                    using (Image image = Image.FromFile(path)) {
                        Log("jpeg " + path + " " + image.Width + "x" + image.Height);
                    }
                    continue;
                }
                uint option = size >= 4 ? BitConverter.ToUInt32(buffer, 0) : 0;
                Log("command " + command + " option 0x" + option.ToString("X8"));
                if (command == eTransModeOnOff) {
                    transparent = !transparent;
                    StubDestroyWindow(board);
                    board = StubCreateWindow(transparent ? AlphaBoardClass : WhiteBoardClass, IntPtr.Zero, 0, 1, 0, 0, 1024, 768);
                }
                else if (command == eQuitApp) {
                    StubDestroyWindow(toolbar);
                    StubDestroyWindow(board);
                    return;
                }
            }
        }

        static void RunPSTool()
        {
            IntPtr dialog = StubCreateWindow(PSToolClass, IntPtr.Zero, 0, 1, 300, 0, 700, 60);
            IntPtr scroll = StubCreateWindow("ScrollBar", dialog, MagnificationScrollId, 0, 600, 10, 690, 50);
            bool scrollVisible = false;
            while (true) {
                // The magnification control shows while Pensoft runs.
                bool pensoft = FindWindow(ToolbarClass, null) != IntPtr.Zero;
                if (pensoft != scrollVisible) {
                    scrollVisible = pensoft;
                    StubShowWindow(scroll, pensoft ? 1 : 0);
                }
                uint msg;
                IntPtr wParam, dwData;
                if (StubReceiveMessage(dialog, out msg, out wParam, out dwData, null, 0) < 0) {
                    Thread.Sleep(20);
                    continue;
                }
                if (msg != WM_COMMAND) {
                    continue;
                }
                int button = (int)((long)wParam & 0xFFFF);
                Log("button " + button);
                if (button == eBnClickedButtonQuit) {
                    StubDestroyWindow(scroll);
                    StubDestroyWindow(dialog);
                    return;
                }
            }
        }
    }
}
