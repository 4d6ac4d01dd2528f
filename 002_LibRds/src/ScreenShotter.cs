using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LibRds.command;

namespace LibRds
{
    /// <summary>
    /// Captures the primary screen on one thread, scales it, cuts it into a fixed grid of blocks
    /// numbered 1..n row by row, and reports the blocks that changed since the previous capture.
    /// The first capture, and one whose size differs from the previous, is reported as one full
    /// screen block instead.
    /// </summary>
    class ScreenShotter
    {
        /// <summary>
        /// blockXYCount is the grid size, always 64 here.
        /// </summary>
        public delegate void ScreenBlockUpdated(ScreenBlock[] blocks, int blockXYCount);

        /// <summary>
        /// The capture rate asked for by ClientManager. 0 leaves the shotter's own default.
        /// </summary>
        public class FrameRate
        {
            public double Fps { get; set; }
        }

        /// <summary>
        /// One capture thread's state. Exit and InCallback are read and written under Sync.
        /// </summary>
        class CaptureState
        {
            public Thread Thread;
            public Boolean Exit;
            public Boolean InCallback;
        }

        /// <summary>
        /// Gives 8×8 = 64 blocks; a 1920-pixel-wide screen gives columns of 240 px.
        /// </summary>
        const int BLOCK_COLUMNS = 8;
        const int BLOCK_ROWS = 8;
        const double DEFAULT_FPS = 2;
        const double MAX_FPS = 5;

        public double CompressImageQuality { get; set; }
        public double CompressImageLowQuality { get; set; }
        public double ImageScale { get; set; }
        public readonly FrameRate Fps;

        readonly Object Sync;
        /// <summary>
        /// Screen capture is not safe from two threads at once.
        /// </summary>
        readonly Object CaptureLock;
        /// <summary>
        /// Null when no thread runs. Stop clears it before the old thread ends, so Start may launch
        /// a new thread while the old one finishes.
        /// </summary>
        CaptureState Current;

        public ScreenShotter()
        {
            CompressImageQuality = 0.9;
            CompressImageLowQuality = 0.6;
            ImageScale = 1.0;
            Fps = new FrameRate();
            Sync = new Object();
            CaptureLock = new Object();
        }

        /// <summary>
        /// Does nothing while a capture thread is running.
        /// </summary>
        public void Start(ScreenBlockUpdated callback)
        {
            lock (Sync)
            {
                if (Current != null)
                {
                    return;
                }
                var state = new CaptureState();
                // Each thread owns its state, so an old thread that is still ending reads its own
                // Exit, never the new one's.
                state.Thread = new Thread(() => Run(state, callback));
                state.Thread.IsBackground = true;
                Current = state;
                state.Thread.Start();
            }
        }

        /// <summary>
        /// Ends the capture thread and waits for it. A thread that is inside the callback, which
        /// may be waiting for a lock that the caller of Stop holds, is not waited for: it ends as
        /// soon as the callback returns.
        /// </summary>
        public void Stop()
        {
            lock (Sync)
            {
                CaptureState state = Current;
                if (state == null)
                {
                    return;
                }
                Current = null;
                state.Exit = true;
                Monitor.PulseAll(Sync);
                // The wait is re-checked every 50 ms at most. A Stop called from the callback, on
                // the capture thread itself, must not wait for itself.
                while (state.Thread.IsAlive && !state.InCallback && state.Thread != Thread.CurrentThread)
                {
                    Monitor.Wait(Sync, 50);
                }
            }
        }

        /// <summary>
        /// Returns null when the screen cannot be captured.
        /// </summary>
        public ScreenBlock GetCurrentFullScreenBlock()
        {
            Bitmap bitmap = Capture();
            if (bitmap == null)
            {
                return null;
            }
            using (bitmap)
            {
                // Gets the full-screen number rather than a grid number 1..64.
                return MakeBlock(ScreenCommand.FULLSCREEN_FRAMENUMBER, bitmap, new Rectangle(Point.Empty, bitmap.Size));
            }
        }

        void Run(CaptureState state, ScreenBlockUpdated callback)
        {
            Size previousSize = Size.Empty;
            byte[] previousPixels = null;

            while (true)
            {
                // Taken before the capture, so the wait below subtracts capture and callback time.
                DateTime start = DateTime.Now;
                ScreenBlock[] blocks = null;
                Bitmap bitmap = Capture();
                if (bitmap != null)
                {
                    using (bitmap)
                    {
                        byte[] pixels = GetPixels(bitmap);
                        // Pixel arrays are only comparable at the same size, so a resize sends the
                        // whole screen.
                        if (previousPixels == null || bitmap.Size != previousSize)
                        {
                            blocks = new ScreenBlock[] {
                                MakeBlock(ScreenCommand.FULLSCREEN_FRAMENUMBER, bitmap, new Rectangle(Point.Empty, bitmap.Size))
                            };
                        }
                        else
                        {
                            blocks = GetChangedBlocks(bitmap, previousPixels, pixels);
                        }
                        previousSize = bitmap.Size;
                        // Kept even if the callback throws, so each change is reported only once.
                        previousPixels = pixels;
                    }
                }

                lock (Sync)
                {
                    if (state.Exit)
                    {
                        return;
                    }
                    // An empty diff skips the callback. The flag is set under Sync so Stop can see
                    // it.
                    state.InCallback = (blocks != null && blocks.Length > 0);
                }
                if (state.InCallback)
                {
                    try
                    {
                        callback(blocks, BLOCK_COLUMNS * BLOCK_ROWS);
                    }
                    catch (Exception e)
                    {
                        Log.Verbose("ScreenShotter " + e.Message);
                    }
                }

                // Fps 0 gives 2, so 500 ms per frame. Fps 10 is capped to 5, so 200 ms.
                double fps = Fps.Fps > 0 ? Math.Min(Fps.Fps, MAX_FPS) : DEFAULT_FPS;
                // At 2 fps with 350 ms spent, the wait is 150 ms. A negative wait skips waiting.
                int wait = (int)(1000 / fps - (DateTime.Now - start).TotalMilliseconds);
                lock (Sync)
                {
                    state.InCallback = false;
                    if (!state.Exit && wait > 0)
                    {
                        Monitor.Wait(Sync, wait);
                    }
                    if (state.Exit)
                    {
                        // Wakes a Stop that is waiting for this thread to end.
                        Monitor.PulseAll(Sync);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The primary screen scaled by ImageScale, or null when it cannot be captured.
        /// </summary>
        Bitmap Capture()
        {
            lock (CaptureLock)
            {
                try
                {
                    Rectangle bounds = Screen.PrimaryScreen.Bounds;
                    var screen = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(screen))
                    {
                        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    }
                    // Never below 1, so a tiny scale still gives a valid bitmap. A width of 1920
                    // at 0.5 gives 960.
                    int width = Math.Max(1, (int)(bounds.Width * ImageScale));
                    int height = Math.Max(1, (int)(bounds.Height * ImageScale));
                    if (width == bounds.Width && height == bounds.Height)
                    {
                        // At scale 1.0 the capture itself is returned, with no copy.
                        return screen;
                    }
                    using (screen)
                    {
                        var scaled = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(scaled))
                        {
                            g.DrawImage(screen, 0, 0, width, height);
                        }
                        return scaled;
                    }
                }
                catch (Exception e)
                {
                    Log.Verbose("ScreenShotter capture " + e.Message);
                    return null;
                }
            }
        }

        static byte[] GetPixels(Bitmap bitmap)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var pixels = new byte[bitmap.Width * bitmap.Height * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    // Rows are copied one by one through Stride, so the array holds exactly
                    // Width*4 bytes per row, with no padding.
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bitmap.Width * 4, bitmap.Width * 4);
                }
                return pixels;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        ScreenBlock[] GetChangedBlocks(Bitmap bitmap, byte[] previousPixels, byte[] pixels)
        {
            var changed = new System.Collections.Generic.List<ScreenBlock>();
            for (int row = 0; row < BLOCK_ROWS; row++)
            {
                for (int column = 0; column < BLOCK_COLUMNS; column++)
                {
                    // Integer division spreads the remainder. A width of 1366 gives columns of 170
                    // or 171 px, and the last ends exactly at 1366.
                    int left = bitmap.Width * column / BLOCK_COLUMNS;
                    int top = bitmap.Height * row / BLOCK_ROWS;
                    var rect = new Rectangle(left, top,
                        bitmap.Width * (column + 1) / BLOCK_COLUMNS - left,
                        bitmap.Height * (row + 1) / BLOCK_ROWS - top);
                    // Bitmaps narrower or shorter than 8 px give empty blocks, which are skipped.
                    if (rect.Width > 0 && rect.Height > 0 && IsChanged(bitmap.Width, rect, previousPixels, pixels))
                    {
                        // Numbered 1..64 row by row: row 2, column 3 is block 20.
                        changed.Add(MakeBlock(row * BLOCK_COLUMNS + column + 1, bitmap, rect));
                    }
                }
            }
            return changed.ToArray();
        }

        static Boolean IsChanged(int width, Rectangle rect, byte[] previousPixels, byte[] pixels)
        {
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                // Both arrays hold Width*4 bytes per row, so this indexes the block's first byte
                // in row y.
                int offset = (y * width + rect.Left) * 4;
                for (int i = 0; i < rect.Width * 4; i++)
                {
                    if (previousPixels[offset + i] != pixels[offset + i])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        ScreenBlock MakeBlock(int blockNumber, Bitmap bitmap, Rectangle rect)
        {
            // 24 bpp drops alpha, which JPEG cannot store.
            using (Bitmap part = bitmap.Clone(rect, PixelFormat.Format24bppRgb))
            {
                // Each block is encoded twice: once at high quality and once at low quality.
                return new ScreenBlock(blockNumber, rect, Encode(part, CompressImageQuality), Encode(part, CompressImageLowQuality));
            }
        }

        /// <summary>
        /// Quality 0..1 gives JPEG quality 0..100.
        /// </summary>
        static byte[] Encode(Bitmap bitmap, double quality)
        {
            ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), codec => codec.FormatID == ImageFormat.Jpeg.Guid);
            using (var parameters = new EncoderParameters(1))
            using (var stream = new MemoryStream())
            {
                // Clamped before scaling: 0.9 gives 90, and 1.5 gives 100.
                long value = (long)Math.Round(Math.Max(0, Math.Min(1, quality)) * 100);
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, value);
                bitmap.Save(stream, jpeg, parameters);
                return stream.ToArray();
            }
        }
    }
}
