/*
 * Keeps the set of connected viewers and drives one shared ScreenShotter for them: capture starts
 * when the first viewer joins while enabled, and stops when DisconnectClient removes the last one.
 * Each capture callback reaches OnScreenBlockUpdated, which hands the blocks to every available
 * viewer's ClientScreenSender and sums the send rates those senders report. Every five seconds, if
 * at least five viewers reported, those sums retune the shotter's frame rate and a bandwidth
 * factor that multiplies the quality-based image scale. The Clients list also serves as the lock
 * for membership and delivery, and ScreenQuality indexes three parallel tables to set compression
 * and scale.
 */
using System;
using LibRds.net;

namespace LibRds
{
    public class ClientManager
    {
        /// <summary>
        /// Predicate for LookupClient; the first client for which it returns true is returned.
        /// </summary>
        public delegate Boolean CompareRDClientDelegate(RDClient client);

        const double MAX_FPS = 5; // 5fps
        const double MIN_FPS = 0.5; // 0.5fps
        const double RECOMMEND_FPS = 2; // 2fps

        /// <summary>
        /// Compared with differences of DateTime.Now.Ticks, which count 100 ns units, so 5 *
        /// 10,000,000 ticks is the five-second window.
        /// </summary>
        const long FPS_CHECK_INTERVAL = 5 * 10000000; // 5 sec
        /// <summary>
        /// A window adjusts rate and scale only when the callback that closes it saw at least this
        /// many viewers with a positive send rate; otherwise the shotter frame rate is set to 0.
        /// </summary>
        const int FPS_CHECK_START_USERS = 5; // # of users

        const double IMAGE_SCALE_FOR_BANDWIDTH_MAX = 1.0; // default scale 1.0
        const double IMAGE_SCALE_FOR_BANDWIDTH_MIN = 0.5; // mininum scale 0.5
        const double IMAGE_SCALE_FOR_BANDWIDTH_STEP_UP = 0.05; // 5%
        const double IMAGE_SCALE_FOR_BANDWIDTH_STEP_DOWN = 0.2; // 20%

        /// <summary>
        /// Start of the current check window in ticks; reset by StartShotter and whenever a window
        /// closes.
        /// </summary>
        long CheckFpsPrevTime;
        /// <summary>
        /// Count of positive-rate reports over all callbacks in the window; it divides
        /// FpsCurrentBandWidth to get the average rate per report.
        /// </summary>
        int FpsCheckUserCount;
        /// <summary>
        /// Sum of reported send rates in the window, compared with FpsMinimumBandWidth, which adds
        /// RECOMMEND_FPS for each report, to choose the scale step.
        /// </summary>
        double FpsCurrentBandWidth;
        double FpsMinimumBandWidth;
        /// <summary>
        /// Factor kept within 0.5..1.0 and multiplied into the shotter's image scale; a window
        /// lowers it by 0.2 or raises it by 0.05.
        /// </summary>
        double ImageScaleForBandWidth;

        readonly System.Collections.Generic.List<RDClient> Clients;
        readonly ScreenShotter Shotter;
        /// <summary>
        /// Set while DisconnectClient holds the Clients lock around Shotter.Stop, so a callback
        /// arriving during Stop delivers without taking the lock again.
        /// </summary>
        bool checkAlreadyLocked;

        /// <summary>
        /// Index 0..9 into the three quality tables below.
        /// </summary>
        int ScreenShotterQuality;

        /// <summary>
        /// The three tables are read at the same index; for example quality 4 gives compression
        /// 0.75, low-quality compression 0.3 and image scale 0.8.
        /// </summary>
        readonly double[] CompressImageLowQualities = {
            0.3, 0.3, 0.3, 0.3, 0.3, 0.3, 0.4, 0.4, 0.5, 0.6
        };

        readonly double[] CompressImageQualities = {
            0.7, 0.7, 0.7, 0.7, 0.75, 0.75, 0.8, 0.8, 0.85, 0.9
        };
        readonly double[] ImageScales = {
            0.5, 0.6, 0.7, 0.8, 0.8, 0.9, 0.9, 1.0, 1.0, 1.0
        };

        const int ScreenShotterQualityMin = 0;
        const int ScreenShotterQualityMax = 9;

        /// <summary>
        /// When false, a joining viewer does not start capture and a viewer that becomes available
        /// is paused instead of sent a screen.
        /// </summary>
        Boolean ShotterEnabled = true;

        public ClientManager()
        {
            Clients = new System.Collections.Generic.List<RDClient>();
            Shotter = new ScreenShotter();
            ScreenShotterQuality = ScreenShotterQualityMax;
            ImageScaleForBandWidth = IMAGE_SCALE_FOR_BANDWIDTH_MAX;
        }

        /// <summary>
        /// Clears the window sums and the bandwidth factor, so a new capture session does not
        /// inherit old measurements, then starts capture with OnScreenBlockUpdated as the callback.
        /// </summary>
        void StartShotter()
        {
            CheckFpsPrevTime = System.DateTime.Now.Ticks;
            FpsCheckUserCount = 0;
            FpsCurrentBandWidth = 0;
            FpsMinimumBandWidth = 0;
            ImageScaleForBandWidth = IMAGE_SCALE_FOR_BANDWIDTH_MAX;
            Shotter.Start(this.OnScreenBlockUpdated);
        }

        public void JoinClient(RDClient client)
        {
            lock (Clients)
            {
                Clients.Add(client);
                // Only the change from zero to one viewer starts capture; later joins are just
                // added to the delivery list.
                if (Clients.Count == 1 && ShotterEnabled)
                {
                    StartShotter();
                }
            }
        }

        /// <summary>
        /// Sets the availability to the client, and if the client is available, starts to send
        /// the current full screen image.
        /// </summary>
        /// <param name="client">RDClient instance to change its availability</param>
        /// <param name="available"></param>
        public void SetAvailable(RDClient client, Boolean available)
        {
            // Only a change from unavailable to available acts: the viewer is queued the last full
            // screen so it has a complete picture, or is paused if capture is disabled.
            Boolean prev = client.Available;

            if (available && !prev)
            {
                if (ShotterEnabled)
                {
                    ScreenBlock screen = Shotter.GetCurrentFullScreenBlock();
                    // No full screen exists before the first capture; the viewer then waits for
                    // the capture's own blocks.
                    if (screen != null)
                    {
                        client.ScrSender.SendFullScreen(screen);
                    }
                }
                else
                {
                    client.ScrSender.PauseSendScreens(true);
                }
            }

            // Set last, so delivery loops include this viewer only after its full screen has been
            // queued.
            client.Available = available;
        }

        public void DisconnectClient(RDClient client)
        {
            // Marked unavailable before removal so delivery loops skip it.
            client.Available = false;
            lock (Clients)
            {
                Clients.Remove(client);
                if (Clients.Count == 0)
                {
                    checkAlreadyLocked = true;
                    Shotter.Stop();
                    checkAlreadyLocked = false;
                }
            }
            // Runs after the lock is released, so closing the connection does not hold up other
            // users of the Clients lock.
            if (!client.IsClosed)
            {
                client.Close();
            }
        }

        public void DisconnectAll()
        {
            // Capture stops before the lock is taken; viewers are then closed and removed from the
            // front until the list is empty.
            Shotter.Stop();

            lock (Clients)
            {
                while (Clients.Count > 0)
                {
                    Clients[0].Available = false;
                    if (!Clients[0].IsClosed)
                    {
                        Clients[0].Close();
                    }
                    Clients.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Turning on starts capture if viewers exist and it was off, then unpauses every available
        /// viewer and queues the current full screen; turning off stops capture and pauses every
        /// available viewer, whose sender then sends pause frames.
        /// </summary>
        public Boolean Enabled
        {
            set
            {
                if (value)
                {
                    // Unpausing must come before SendFullScreen, which drops the block while a
                    // pause is requested. Capture starts only with viewers and when not running.
                    lock (Clients)
                    {
                        if (Clients.Count > 0 && !ShotterEnabled)
                        {
                            StartShotter();
                        }
                        ShotterEnabled = value;
                    }
                    // Read outside the lock; when no full screen exists, no viewer is unpaused
                    // here.
                    ScreenBlock screenBlock = Shotter.GetCurrentFullScreenBlock();
                    if (screenBlock != null)
                    {
                        lock (Clients)
                        {
                            foreach (var client in Clients)
                            {
                                if (client.Available)
                                {
                                    client.ScrSender.PauseSendScreens(false);
                                    client.ScrSender.SendFullScreen(screenBlock);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Shotter.Stop();
                    lock (Clients)
                    {
                        foreach (var client in Clients)
                        {
                            if (client.Available)
                            {
                                client.ScrSender.PauseSendScreens(true);
                            }
                        }
                    }
                }
                ShotterEnabled = value;
            }
            get
            {
                return ShotterEnabled;
            }
        }

        public int ScreenQuality
        {
            set
            {
                // Values equal to the current one or outside 0..9 are ignored without error.
                if (ScreenShotterQuality == value)
                {
                    return;
                }
                if (value < ScreenShotterQualityMin || value > ScreenShotterQualityMax)
                {
                    return;
                }
                // Uses the same lock as OnScreenBlockUpdated when it rewrites ImageScale, so the
                // two writers of the shotter's scale do not interleave.
                lock (this)
                {
                    ScreenShotterQuality = value;
                    if (Shotter != null)
                    {
                        Shotter.CompressImageQuality = CompressImageQualities[value];
                        Shotter.CompressImageLowQuality = CompressImageLowQualities[value];
                        // The shotter scale is the table scale times the bandwidth factor, e.g.
                        // 0.8 * 0.8 = 0.64 for quality 4 after one step down.
                        Shotter.ImageScale = ImageScales[value] * ImageScaleForBandWidth;
                    }
                }
            }
            get
            {
                return ScreenShotterQuality;
            }
        }

        /// <summary>
        /// Scans in join order under the Clients lock; returns null when nothing matches or the
        /// list is empty.
        /// </summary>
        public RDClient LookupClient(CompareRDClientDelegate compare)
        {
            lock (Clients)
            {
                foreach (RDClient client in Clients)
                {
                    if (compare(client))
                    {
                        return client;
                    }
                }
            }
            return null;
        }

        void OnScreenBlockUpdated(ScreenBlock[] blocks, int blockXYCount)
        {
            Boolean scaleChanged = false;

            // This function can be called recursive by Shotter.Stop() called by
            // DisconnectClient(). In this case, we know the Clients object is already
            // locked.

            if (checkAlreadyLocked)
            {
                scaleChanged = SendScreen(blocks, blockXYCount);
            }
            else
            {
                lock (Clients)
                {
                    scaleChanged = SendScreen(blocks, blockXYCount);
                }
            }

            // Only when a window changed the bandwidth factor is the shotter's image scale
            // recomputed for the current quality.
            if (scaleChanged)
            {
                lock (this)
                {
                    Shotter.ImageScale = ImageScales[ScreenShotterQuality] * ImageScaleForBandWidth;
                }

                Log.Debug("Scale is changed: " + ImageScaleForBandWidth);
            }
        }

        /// <summary>
        /// Returns true when a check window closed and changed ImageScaleForBandWidth. Each
        /// available viewer is sent the blocks, and a viewer whose sender reports a positive rate
        /// adds that rate and RECOMMEND_FPS to the window sums.
        /// </summary>
        Boolean SendScreen(ScreenBlock[] blocks, int blockXYCount)
        {
            Boolean ret = false;
            int userCount = 0;

            // SendScreen() may also be called recursively by SendScreen() of RDClient
            // so, lock is impossible.

            foreach (var client in Clients)
            {
                if (client.Available)
                {
                    client.ScrSender.SendScreen(blocks, blockXYCount);
                    double bw = client.ScrSender.SendScreenRate;
                    if (bw > 0)
                    {
                        FpsCurrentBandWidth += bw;
                        FpsMinimumBandWidth += RECOMMEND_FPS;
                        userCount++;
                    }
                }
            }

            FpsCheckUserCount += userCount;

            long curTime = System.DateTime.Now.Ticks;
            // Example: five viewers each reporting 1.5 in one callback give 7.5 against a target
            // of 10; since 7.5 < 9 the factor drops from 1.0 to 0.8, and the average 7.5 / 5 = 1.5
            // sets the shotter to 1.35 fps.
            if (curTime - CheckFpsPrevTime >= FPS_CHECK_INTERVAL)
            {
                double scale = ImageScaleForBandWidth;

                // userCount counts reports from this callback only, not from the whole window.
                if (userCount >= FPS_CHECK_START_USERS)
                {
                    // Recalculate
                    if (FpsCurrentBandWidth > 0)
                    {
                        // Between 90% and 100% of the target the factor stays unchanged.
                        if (FpsCurrentBandWidth < 0.9 * FpsMinimumBandWidth)
                        {
                            scale -= IMAGE_SCALE_FOR_BANDWIDTH_STEP_DOWN;
                        }
                        else if (FpsCurrentBandWidth > FpsMinimumBandWidth)
                        {
                            scale += IMAGE_SCALE_FOR_BANDWIDTH_STEP_UP;
                        }
                    }

                    // FpsCheckUserCount includes this callback's userCount, so it is at least five
                    // here; the average is clamped to 0.5..5 and 90% of it applied.
                    double fps = FpsCurrentBandWidth / FpsCheckUserCount;

                    fps = Math.Max(fps, MIN_FPS);
                    fps = Math.Min(fps, MAX_FPS);

                    Shotter.Fps.Fps = fps * 0.9;
                }
                else
                {
                    Shotter.Fps.Fps = 0;
                }

                // The clamp keeps the factor within 0.5..1.0, e.g. 0.6 - 0.2 = 0.4 becomes 0.5.
                scale = Math.Max(scale, IMAGE_SCALE_FOR_BANDWIDTH_MIN);
                scale = Math.Min(scale, IMAGE_SCALE_FOR_BANDWIDTH_MAX);
                if (ImageScaleForBandWidth != scale)
                {
                    ImageScaleForBandWidth = scale;
                    ret = true;
                }

                // Sums restart so each decision uses only the last window's reports.
                FpsCheckUserCount = 0;
                FpsCurrentBandWidth = 0;
                FpsMinimumBandWidth = 0;
                CheckFpsPrevTime = curTime;
            }

            return ret;
        }
    }
}
