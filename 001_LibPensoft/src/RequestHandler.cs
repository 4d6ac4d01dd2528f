using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using LibPensoft.Win32;

namespace LibPensoft
{
    /// <summary>
    /// Runs queued Pensoft requests in order on one worker thread, and sends commands to the
    /// Pensoft and PS Tool windows.
    /// </summary>
    class RequestHandler
    {
        // 起動・終了を待つ上限
        private const int WaitTimeoutMilliseconds = 10000;
        private const int WaitIntervalMilliseconds = 100;

        /// <summary>
        /// The queue is also the lock that guards _worker and _stopRequested.
        /// </summary>
        private readonly Queue<PensoftAPI.ePensoftControlCommand> _requests = new Queue<PensoftAPI.ePensoftControlCommand>();
        private Thread _worker = null;
        private bool _stopRequested = false;

        public void Start()
        {
            lock (_requests) {
                // A second Start while the worker runs does nothing.
                if (_worker != null) {
                    return;
                }
                // Reset here so that a Start after Stop runs requests again.
                _stopRequested = false;
                _worker = new Thread(Run);
                _worker.IsBackground = true;
                _worker.Start();
            }
        }

        public void Stop()
        {
            Thread worker;
            lock (_requests) {
                worker = _worker;
                // Cleared under the lock so a later Start can create a fresh worker.
                _worker = null;
                _stopRequested = true;
                // Pending requests are dropped, not run.
                _requests.Clear();
                Monitor.PulseAll(_requests);
            }
            // Join runs outside the lock because the worker needs the lock to see the stop. Join
            // waits for the current request, which can wait up to 10 s per wait, so a reboot can
            // take about 20 s.
            if (worker != null) {
                worker.Join();
            }
        }

        public void RequestExecPensoft()
        {
            Enqueue(PensoftAPI.ePensoftControlCommand.eExecPensoft);
        }

        public void RequestExecTransparentPensoft()
        {
            Enqueue(PensoftAPI.ePensoftControlCommand.eExecTransPensoft);
        }

        public void RequestTerminatePensoft()
        {
            Enqueue(PensoftAPI.ePensoftControlCommand.eQuitApp);
        }

        public void RequestRebootPensoft()
        {
            Enqueue(PensoftAPI.ePensoftControlCommand.eRebootPensoft);
        }

        private void Enqueue(PensoftAPI.ePensoftControlCommand request)
        {
            lock (_requests) {
                _requests.Enqueue(request);
                Monitor.PulseAll(_requests);
            }
        }

        private void Run()
        {
            while (true) {
                PensoftAPI.ePensoftControlCommand request;
                lock (_requests) {
                    // The loop guards against wake-ups that leave the queue empty.
                    while (!_stopRequested && _requests.Count == 0) {
                        Monitor.Wait(_requests);
                    }
                    // A stop wins over requests still queued.
                    if (_stopRequested) {
                        return;
                    }
                    // The request is dequeued under the lock but run outside it, so Enqueue never
                    // blocks during the long waits.
                    request = _requests.Dequeue();
                }

                // 要求の失敗でワーカーは終了しない
                try {
                    switch (request) {
                        case PensoftAPI.ePensoftControlCommand.eExecPensoft:
                            ExecPensoft();
                            break;
                        case PensoftAPI.ePensoftControlCommand.eExecTransPensoft:
                            ExecTransparentPensoft();
                            break;
                        case PensoftAPI.ePensoftControlCommand.eQuitApp:
                            TerminatePensoft();
                            break;
                        case PensoftAPI.ePensoftControlCommand.eRebootPensoft:
                            RebootPensoft();
                            break;
                    }
                }
                catch (Exception e) {
                    Trace.WriteLine("RequestHandler " + request + ": " + e.Message);
                }
            }
        }

        // Pensoft起動
        public static void ExecPensoft()
        {
            StartPensoft();
        }

        // Transparent Pensoft起動
        public static void ExecTransparentPensoft()
        {
            // Sent only when this call started Pensoft, so a Pensoft that is already running keeps
            // its mode.
            if (StartPensoft()) {
                SendCommand(PensoftAPI.ePensoftControlCommand.eTransModeOnOff, 0);
            }
        }

        // Pensoft終了
        public static void TerminatePensoft()
        {
            if (PensoftAPI.IsPensoftRunning()) {
                SendCommand(PensoftAPI.ePensoftControlCommand.eQuitApp, 0);
                // The result is ignored. This returns after about 10 s even if Pensoft is still
                // running.
                WaitFor(false);
            }
        }

        // Pensoft再起動
        public static void RebootPensoft()
        {
            // Termination waits for the exit first. Otherwise StartPensoft would still see Pensoft
            // running and start nothing.
            TerminatePensoft();
            ExecPensoft();
        }

        /// <summary>
        /// Returns true only when this call started Pensoft and it came up in time.
        /// </summary>
        private static bool StartPensoft()
        {
            if (PensoftAPI.IsPensoftRunning()) {
                return false;
            }
            // The process handle is disposed at once. Liveness is judged only through
            // IsPensoftRunning.
            using (Process.Start(PensoftAPI.GetPensoftExecutablePath())) {
            }
            return WaitFor(true);
        }

        private static bool WaitFor(bool running)
        {
            // Polls every 100 ms: up to 100 checks, plus one final check after the loop.
            for (int waited = 0; waited < WaitTimeoutMilliseconds; waited += WaitIntervalMilliseconds) {
                if (PensoftAPI.IsPensoftRunning() == running) {
                    return true;
                }
                Thread.Sleep(WaitIntervalMilliseconds);
            }
            return PensoftAPI.IsPensoftRunning() == running;
        }

        public bool PensoftRemote(PensoftAPI.ePensoftControlCommand command, uint option)
        {
            return SendCommand(command, option);
        }

        // Pensoftへのビットマップ貼り付け
        public bool PasteBitmapToPensoft(Bitmap bmpSource)
        {
            if (!PensoftAPI.IsPensoftRunning()) {
                return false;
            }
            string folder = PensoftAPI.GetPensoftJPEGFolderPath();
            Directory.CreateDirectory(folder);
            // A new name for each paste, so earlier files are never overwritten. The file is not
            // deleted here.
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".jpg");
            bmpSource.Save(path, ImageFormat.Jpeg);

            // The path goes as UTF-16 with a terminating NUL; "C:\a.jpg" gives 18 bytes.
            return SendCopyData(PensoftAPI.ePensoftControlCommand.eJpeg2Pensoft, Encoding.Unicode.GetBytes(path + "\0"));
        }

        // PS Toolのボタン押下を送る
        public bool PSToolRemote(PensoftAPI.ePSToolControlCommand command)
        {
            IntPtr hWnd = PensoftAPI.FindPSToolWindow();
            if (hWnd == IntPtr.Zero) {
                return false;
            }
            // The command goes in the low word, and 0 in the high word.
            IntPtr wParam = new IntPtr(PensoftAPI.MakeWParam((ushort)command, 0));
            // PostMessage does not wait for the click to be handled, so true only means the
            // message was queued.
            return User32.PostMessage(hWnd, User32.WM_COMMAND, wParam, IntPtr.Zero);
        }

        private static bool SendCommand(PensoftAPI.ePensoftControlCommand command, uint option)
        {
            // The option travels as 4 bytes in machine byte order.
            return SendCopyData(command, BitConverter.GetBytes(option));
        }

        /// <summary>
        /// Sends WM_COPYDATA to the toolbar window with the command as dwData.
        /// </summary>
        private static bool SendCopyData(PensoftAPI.ePensoftControlCommand command, byte[] data)
        {
            IntPtr hWnd = PensoftAPI.FindPensoftToolbarWindow();
            if (hWnd == IntPtr.Zero) {
                return false;
            }
            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = new IntPtr((int)command);
            cds.cbData = data.Length;
            cds.lpData = Marshal.AllocHGlobal(data.Length);
            try {
                Marshal.Copy(data, 0, cds.lpData, data.Length);
                // WM_COPYDATA must be sent, not posted. SendMessage blocks until the window has
                // handled it, so the buffer is freed only after use. A zero result counts as
                // failure.
                return User32.SendMessage(hWnd, User32.WM_COPYDATA, IntPtr.Zero, ref cds) != IntPtr.Zero;
            }
            finally {
                Marshal.FreeHGlobal(cds.lpData);
            }
        }
    }
}
