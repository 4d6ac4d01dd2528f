/*
 * Runs one background thread per viewer that writes screen blocks as ScreenCommands through a
 * CommandManager. SendFullScreen and SendScreen only store blocks in PendingScreenBlocks, one slot
 * per block number with slot 0 for the full screen, so a newer block replaces an unsent one, and
 * then signal SenderEvent. Run wakes on that event or after one second, takes and clears the
 * filled slots under the lock, sends them plus a frame-end command, and times the sends to pick
 * low-quality data and to publish SendScreenRate. Init must come first; Shutdown stops and joins
 * the thread, and Run closes the command stream when it ends.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using LibRds.command;

namespace LibRds
{
    class ClientScreenSender
    {
        /// <summary>
        /// The send rate is recomputed every two loop passes.
        /// </summary>
        const int FPS_COUNT = 2;
        /// <summary>
        /// After ten batches, a total send time above two seconds (over 200 ms each on average)
        /// switches the next batches to low-quality data; otherwise they go back to normal quality.
        /// </summary>
        const int QUALITY_JUDGEMENT_COUNT = 10;
        const long QUALITY_JUDGEMENT_TICKS = 2000*TimeSpan.TicksPerMillisecond;
        /// <summary>
        /// A wait longer than one second resets the low-quality choice and its counters.
        /// </summary>
        const long CLEAR_LOW_QUALITY_TICKS = 1000*TimeSpan.TicksPerMillisecond;

        readonly CommandManager CmdManager;

        Thread SenderThread;
        AutoResetEvent SenderEvent;
        /// <summary>
        /// Both flags are written by callers and read by the sender thread without a lock.
        /// </summary>
        Boolean SenderThreadExitRequest;
        Boolean SenderThreadPauseRequest;

        /// <summary>
        /// Slot 0 holds a pending full screen and slot n the pending tile numbered n; the length is
        /// the tile count plus one.
        /// </summary>
        ScreenBlock[] PendingScreenBlocks;
        Object PendingScreenBlocksLock;

        double _SendScreenRate;
        public double SendScreenRate
        {
            get
            {
                return _SendScreenRate;
            }
            private set
            {
                _SendScreenRate = value;
            }
        }

        public ClientScreenSender(CommandManager manager)
        {
            CmdManager = manager;
        }

        /// <summary>
        /// A null block produces the frame-end marker with no data; returns the number of image
        /// bytes sent, 0 for the marker or a block without data.
        /// </summary>
        int SendScreenBlock(ScreenBlock block, Boolean isLowQuality)
        {
            int blockNumber;
            int posX, posY, width, height;
            byte[] imageData;
            
            if (block == null)
            {
                blockNumber = ScreenCommand.LAST_FRAMENUMBER;
                posX = posY = width = height = 0;
                imageData = null;
            }
            else
            {
                blockNumber = block.BlockNumber;
                posX = block.BlockRect.Left;
                posY = block.BlockRect.Top;
                width = block.BlockRect.Width;
                height = block.BlockRect.Height;
                // A null array here makes ScreenCommand send a data length of 0.
                imageData = isLowQuality ? block.LowQualityImageData : block.ImageData;
            }

            CmdManager.Send(new ScreenCommand(blockNumber, posX, posY, width, height, imageData));
            return imageData == null ? 0 : imageData.Length;
        }

        void SendPauseScreen()
        {
            CmdManager.Send(new ScreenCommand(ScreenCommand.PAUSE_FRAMENUMBER));
        }

        /// <summary>
        /// A second call while a thread exists does nothing; otherwise it resets the flags and
        /// rate, creates a one-slot pending array and the event, and starts Run.
        /// </summary>
        public void Init()
        {
            if (SenderThread == null)
            {
                SendScreenRate = 0;
                PendingScreenBlocksLock = new Object();
                PendingScreenBlocks = new ScreenBlock[1];
                SenderThreadExitRequest = false;
                SenderThreadPauseRequest = false;
                SenderThread = new Thread(Run);
                SenderEvent = new AutoResetEvent(false);
                SenderThread.Start();
            }
        }

        /// <summary>
        /// Sets the exit flag, wakes the thread and joins it before closing the event, so the
        /// thread is no longer waiting on it; a thread that already ended on its own is just
        /// cleared.
        /// </summary>
        public void Shutdown()
        {
            if (SenderThread != null)
            {
                if (SenderThread.IsAlive)
                {
                    SenderThreadExitRequest = true;
                    SenderEvent.Set();
                    SenderThread.Join();
                }
                SenderThread = null;
                SenderEvent.Close();
                SenderEvent = null;
                PendingScreenBlocks = null;
                PendingScreenBlocksLock = null;

                SendScreenRate = 0;
            }
        }

        /// <param name="block">To be released</param>
        public void SendFullScreen(ScreenBlock block)
        {
            if (SenderThreadExitRequest || SenderThreadPauseRequest)
            {
                return;
            }

            lock (PendingScreenBlocksLock)
            {
                // A full screen supersedes any pending tiles, so they are dropped.
                PendingScreenBlocks[0] = block;
                for (int i = 1; i < PendingScreenBlocks.Length; i++)
                {
                    PendingScreenBlocks[i] = null;
                }
            }

            SenderEvent.Set();
        }

        /// <param name="blocks">To be released</param>
        public void SendScreen(ScreenBlock[] blocks, int blockSize)
        {
            if (SenderThreadExitRequest || SenderThreadPauseRequest)
            {
                return;
            }

            lock (PendingScreenBlocksLock)
            {
                // Resized when the tile count changes, keeping only a pending full screen; e.g.
                // blockSize 16 gives 17 slots.
                if (PendingScreenBlocks.Length - 1 != blockSize)
                {
                    var fullScreenBlock = PendingScreenBlocks[0];
                    PendingScreenBlocks = new ScreenBlock[blockSize + 1];
                    PendingScreenBlocks[0] = fullScreenBlock;
                }
                
                foreach (var b in blocks)
                {
                    if (b != null)
                    {
                        if (b.BlockNumber == ScreenCommand.FULLSCREEN_FRAMENUMBER)
                        {
                            // A full screen clears tiles stored so far, but tiles after it in the
                            // same array are still stored.
                            PendingScreenBlocks[0] = b;
                            for (int i = 1; i < PendingScreenBlocks.Length; i++)
                            {
                                PendingScreenBlocks[i] = null;
                            }
                        }
                        else
                        {
                            // The tile number is the slot index; a number above blockSize throws
                            // IndexOutOfRangeException.
                            PendingScreenBlocks[b.BlockNumber] = b;
                        }
                    }
                }
            }

            SenderEvent.Set();
        }

        public void PauseSendScreens(Boolean paused)
        {
            if (SenderThreadExitRequest)
            {
                return;
            }

            // Pending blocks are dropped on both pause and resume, so nothing queued before the
            // change goes out after it.
            lock (PendingScreenBlocksLock)
            {
                for (int i = 0; i < PendingScreenBlocks.Length; i++)
                {
                    PendingScreenBlocks[i] = null;
                }
            }

            SenderThreadPauseRequest = paused;
            SenderEvent.Set();
        }

        void Run()
        {
            ScreenBlock[] pendingScreenBlocksCopy = null;

            Boolean sendLowQuality = false;
            long qualityJudgementTotalTicks = 0;
            int qualityJudgementCount = 0;

            long curSenderJudgementTicks = DateTime.Now.Ticks;
            int curSenderFPS = 0;

            while (SenderThreadExitRequest == false)
            {
                long waitStartTicks = DateTime.Now.Ticks;
                // With the one-second timeout the loop runs even without new blocks, so pause
                // frames repeat and the rate keeps updating.
                Boolean waitExpired = (!SenderEvent.WaitOne(1000));
                if (SenderThreadExitRequest)
                {
                    break;
                }
                if (SenderThreadPauseRequest)
                {
                    // While paused, a pause frame goes out on every wake. A rate of 0 makes
                    // ClientManager skip this viewer. A send failure ends the loop.
                    try
                    {
                        SendPauseScreen();
                    }
                    catch (Exception e)
                    {
                        Log.Verbose("ScreenSender " + e.Message);
                        SenderThreadExitRequest = true;
                    }
                    SendScreenRate = 0;
                    continue;
                }
                long waitEndTicks = DateTime.Now.Ticks;
                
                long waitTicks = waitEndTicks - waitStartTicks;

                if (waitTicks > CLEAR_LOW_QUALITY_TICKS)
                {
                    qualityJudgementTotalTicks = 0;
                    qualityJudgementCount = 0;
                    sendLowQuality = false;
                }

                // Adding the wait to the reference point makes the rate below exclude time spent
                // waiting.
                curSenderJudgementTicks += waitTicks;
                
                int pendingScreenBlocksCopyCount = 0;
                
                // After a timeout nothing is taken from the pending array.
                if (waitExpired == false)
                {
                    lock (PendingScreenBlocksLock)
                    {
                        if (pendingScreenBlocksCopy == null || pendingScreenBlocksCopy.Length != PendingScreenBlocks.Length)
                        {
                            pendingScreenBlocksCopy = new ScreenBlock[PendingScreenBlocks.Length];
                        }

                        // Copies in slot order, so a full screen in slot 0 goes before tiles, and
                        // clears each slot so it is sent once.
                        for (int i = 0; i < PendingScreenBlocks.Length; i++)
                        {
                            if (PendingScreenBlocks[i] != null)
                            {
                                pendingScreenBlocksCopy[pendingScreenBlocksCopyCount] = PendingScreenBlocks[i];
                                ++pendingScreenBlocksCopyCount;
                                PendingScreenBlocks[i] = null;
                            }
                        }
                    }
                }

                if (pendingScreenBlocksCopyCount > 0)
                {
                    // The verdict on the previous ten batches applies from this batch on.
                    if (qualityJudgementCount >= QUALITY_JUDGEMENT_COUNT)
                    {
                        if (qualityJudgementTotalTicks > QUALITY_JUDGEMENT_TICKS)
                        {
                            sendLowQuality = true;
                        }
                        else
                        {
                            sendLowQuality = false;
                        }
                        qualityJudgementTotalTicks = 0;
                        qualityJudgementCount = 0;
                    }

                    try
                    {
                        long sendStartTicks = DateTime.Now.Ticks;

                        // We have to use pendingScreenBlocksCopyCount for network performance
                        // if pendingScreenBlocksCopyCount == 1 then we don't waste the network packet for sending very small fullscreen.
                        for (int i = 0; i < pendingScreenBlocksCopyCount && !SenderThreadExitRequest; ++i)
                        {
                            ScreenBlock block = pendingScreenBlocksCopy[i];
                            // Full screens always use normal-quality data; only tiles follow the
                            // low-quality choice.
                            SendScreenBlock(block,
                                                    (block.BlockNumber == ScreenCommand.FULLSCREEN_FRAMENUMBER) ? false: sendLowQuality);
                        }

                        SendScreenBlock(null, sendLowQuality);          // Send frame finish

                        long sendFinishedTicks = DateTime.Now.Ticks;
                        qualityJudgementTotalTicks += (sendFinishedTicks - sendStartTicks);
                        ++qualityJudgementCount;
                    }
                    catch (IOException ie)
                    {
                        if (ie.InnerException is SocketException)
                        {
                            SocketException se = (SocketException)(ie.InnerException);
                            Log.Verbose("ScreenSender socketError=" + se.ErrorCode + " " + se.Message);
                            SenderThreadExitRequest = true;
                        }
                        else
                        {
                            Log.Verbose("ScreenSender " + ie.Message);
                            SenderThreadExitRequest = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Verbose("ScreenSender " + e.Message);
                        SenderThreadExitRequest = true;
                    }
                    finally
                    {
                        // References are cleared whether or not sending succeeded, so the batch's
                        // blocks are not held until the next one.
                        for (int i = 0; i < pendingScreenBlocksCopyCount; ++i)
                        {
                            pendingScreenBlocksCopy[i] = null;
                        }
                    }
                }
                
                curSenderFPS++;

                // Example: two passes whose time outside waits totals 0.5 s give SendScreenRate =
                // 2 / 0.5 = 4.
                if (curSenderFPS >= FPS_COUNT)
                {
                    long curTicks = DateTime.Now.Ticks;
                    long elapsedTicks = curTicks - curSenderJudgementTicks;
                    // Guards the division when no time has passed since the last measurement.
                    if (elapsedTicks <= 0)
                    {
                        SendScreenRate = 0;
                    }
                    else
                    {
                        SendScreenRate = curSenderFPS / (elapsedTicks / (double)TimeSpan.TicksPerSecond);
                    }

                    curSenderJudgementTicks = curTicks;
                    curSenderFPS = 0;
                }
            }

            // Reached only after an exit request from Shutdown or a send error; closes this
            // viewer's stream.
            CmdManager.Shutdown();
        }
    }
}
