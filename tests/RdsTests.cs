using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LibRds;
using LibRds.command;
using LibRds.net;
using Xunit;

namespace Tests
{
    public class RdsTests : IDisposable
    {
        /// <summary>
        /// One command as a viewer reads it off the wire.
        /// </summary>
        public class Frame
        {
            /// <summary>
            /// Fields are in wire order.
            /// </summary>
            public int Id, Number, X, Y, Width, Height;
            public byte[] Data;
        }

        /// <summary>
        /// A viewer connected over loopback, joined to the manager as the program joins one.
        /// </summary>
        sealed class Viewer : IDisposable
        {
            public readonly TcpClient Socket = new TcpClient();
            public readonly RDClient Client;
            readonly NetworkStream stream;

            public Viewer(TcpListener listener, ClientManager manager)
            {
                // Accepting starts before connecting, so Connect does not wait on an unstarted
                // accept. Result then waits for the server side.
                var accepted = listener.AcceptTcpClientAsync();
                Socket.Connect((IPEndPoint)listener.LocalEndpoint);
                Client = new RDClient(manager, accepted.Result);
                // The manager begins sending to a client only once it is joined and marked
                // available.
                manager.JoinClient(Client);
                manager.SetAvailable(Client, true);
                stream = Socket.GetStream();
                // A frame that never comes fails after 20 s instead of hanging the run.
                stream.ReadTimeout = 20000;
            }

            public static Frame Read(Stream stream)
            {
                // Initializers run in textual order, which matches the wire: six big-endian ints,
                // then the data length and the data.
                var frame = new Frame { Id = ReadInt(stream), Number = ReadInt(stream), X = ReadInt(stream), Y = ReadInt(stream), Width = ReadInt(stream), Height = ReadInt(stream) };
                frame.Data = ReadBytes(stream, ReadInt(stream));
                return frame;
            }

            static int ReadInt(Stream stream)
            {
                return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadBytes(stream, 4), 0));
            }

            static byte[] ReadBytes(Stream stream, int count)
            {
                var buffer = new byte[count];
                // Read may return fewer bytes than asked. Zero means the peer closed.
                for (int read = 0; read < count; )
                {
                    int n = stream.Read(buffer, read, count - read);
                    if (n <= 0) throw new EndOfStreamException();
                    read += n;
                }
                return buffer;
            }

            public Frame Read()
            {
                return Read(stream);
            }

            public Frame ReadUntil(Func<Frame, bool> wanted)
            {
                // Gives up after 1000 frames that don't match.
                for (int i = 0; i < 1000; i++)
                {
                    Frame frame = Read();
                    if (wanted(frame)) return frame;
                }
                throw new TimeoutException();
            }

            /// <summary>
            /// Drains until the peer closes, which returns true. A timeout or reset raises
            /// IOException and returns false.
            /// </summary>
            public bool ReadsEndOfStream()
            {
                var buffer = new byte[65536];
                try
                {
                    while (stream.Read(buffer, 0, buffer.Length) > 0) { }
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }

            public void Dispose()
            {
                Socket.Close();
            }
        }

        /// <summary>
        /// Port 0 lets the system choose a free port.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly ClientManager manager = new ClientManager();
        readonly Rectangle screen = Screen.PrimaryScreen.Bounds;

        public RdsTests()
        {
            listener.Start();
        }

        public void Dispose()
        {
            // Viewers are disconnected before the listener stops.
            manager.DisconnectAll();
            listener.Stop();
        }

        static void AssertJpeg(byte[] data)
        {
            // Every JPEG starts with the FF D8 marker.
            Assert.True(data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8);
        }

        [Fact]
        public void ViewerGetsFullScreenThenChangedBlocks()
        {
            using (var viewer = new Viewer(listener, manager))
            {
                Frame full = viewer.Read();
                Assert.Equal(1, full.Id);
                Assert.Equal(ScreenCommand.FULLSCREEN_FRAMENUMBER, full.Number);
                Assert.Equal(new Rectangle(0, 0, screen.Width, screen.Height), new Rectangle(full.X, full.Y, full.Width, full.Height));
                AssertJpeg(full.Data);
                // The full screen is followed by the last-frame marker.
                Assert.Equal(ScreenCommand.LAST_FRAMENUMBER, viewer.Read().Number);

                var shown = new ManualResetEvent(false);
                // A red form at a known place changes the screen, so changed blocks follow.
                var form = new Form { BackColor = Color.Red, StartPosition = FormStartPosition.Manual, Location = new Point(100, 100), Size = new Size(400, 300) };
                form.Shown += (s, e) => shown.Set();
                // The form needs its own message loop, so the test thread can keep reading frames.
                var ui = new Thread(() => Application.Run(form));
                ui.Start();
                try
                {
                    Assert.True(shown.WaitOne(10000));
                    Frame block = viewer.ReadUntil(f => f.Number > 0);
                    Assert.InRange(block.Number, 1, 64);
                    Assert.True(screen.Contains(new Rectangle(block.X, block.Y, block.Width, block.Height)));
                    AssertJpeg(block.Data);
                }
                finally
                {
                    // Close must run on the form's thread. Join waits for Application.Run to
                    // return.
                    form.Invoke((Action)form.Close);
                    ui.Join();
                }
            }
        }

        [Fact]
        public void DisablingPausesAndEnablingSendsFullScreen()
        {
            using (var viewer = new Viewer(listener, manager))
            {
                // Skips the first full screen so the pause marker is the next thing waited for.
                viewer.ReadUntil(f => f.Number == ScreenCommand.LAST_FRAMENUMBER);
                manager.Enabled = false;
                viewer.ReadUntil(f => f.Number == ScreenCommand.PAUSE_FRAMENUMBER);
                manager.Enabled = true;
                // The first frame after re-enabling is a whole new full screen, not a changed
                // block.
                Frame full = viewer.ReadUntil(f => f.Number != ScreenCommand.PAUSE_FRAMENUMBER);
                Assert.Equal(ScreenCommand.FULLSCREEN_FRAMENUMBER, full.Number);
                AssertJpeg(full.Data);
            }

            // A connection that drops while paused ends the sender, which closes the stream.
            var dropped = new DroppedStream();
            // Every write fails, so the paused sender gives up and disposes the stream.
            var sender = new ClientScreenSender(new CommandManager(new NetworkStreamWrap(dropped)));
            sender.Init();
            sender.PauseSendScreens(true);
            Assert.True(dropped.Closed.WaitOne(5000));
            sender.Shutdown();
        }

        /// <summary>
        /// A connection that has dropped: every write fails.
        /// </summary>
        sealed class DroppedStream : MemoryStream
        {
            public readonly ManualResetEvent Closed = new ManualResetEvent(false);

            public override void Write(byte[] buffer, int offset, int count) { throw new IOException("connection dropped"); }

            protected override void Dispose(bool disposing)
            {
                Closed.Set();
                base.Dispose(disposing);
            }
        }

        [Fact]
        public void LowestQualityHalvesTheScaleAndOutOfRangeIsIgnored()
        {
            using (var viewer = new Viewer(listener, manager))
            {
                manager.ScreenQuality = 0;
                // Waits past full screens sent at the old quality.
                Frame full = viewer.ReadUntil(f => f.Number == ScreenCommand.FULLSCREEN_FRAMENUMBER && f.Width != screen.Width);
                // Quality 0 halves both sides with integer division, e.g. 1920x1080 becomes
                // 960x540.
                Assert.Equal(screen.Width / 2, full.Width);
                Assert.Equal(screen.Height / 2, full.Height);

                // Both out-of-range values are ignored and 0 is kept.
                manager.ScreenQuality = 10;
                manager.ScreenQuality = -1;
                Assert.Equal(0, manager.ScreenQuality);
            }
        }

        static object PrivateField(object owner, string name)
        {
            // A renamed or missing field makes GetField return null and the test throw.
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        [Fact]
        public void ViewersAreRemovedAndDisconnected()
        {
            object shotter = PrivateField(manager, "Shotter");
            using (var leaving = new Viewer(listener, manager))
            {
                // Capture runs while a viewer is joined.
                Assert.NotNull(PrivateField(shotter, "Current"));
                leaving.Socket.Close();
                // Waits up to about 10 s for the manager to notice the closed socket.
                for (int i = 0; i < 100 && !leaving.Client.IsClosed; i++) Thread.Sleep(100);
                Assert.Null(manager.LookupClient(c => c == leaving.Client));
                Assert.True(leaving.Client.IsClosed);
                Assert.Null(PrivateField(shotter, "Current"));
            }

            using (var first = new Viewer(listener, manager))
            using (var second = new Viewer(listener, manager))
            {
                Assert.Same(second.Client, manager.LookupClient(c => c == second.Client));
                manager.DisconnectClient(first.Client);
                // Disconnecting closes the viewer's socket, so it reads end of stream.
                Assert.True(first.ReadsEndOfStream());
                Assert.Null(manager.LookupClient(c => c == first.Client));
                manager.DisconnectAll();
                Assert.True(second.ReadsEndOfStream());
                Assert.Null(manager.LookupClient(c => true));
            }

            // Enabling capture with no viewer joined does not start it.
            manager.Enabled = true;
            Assert.Null(PrivateField(shotter, "Current"));
        }

        /// <summary>
        /// Holds the first write until the gate opens, so blocks can be queued behind it.
        /// </summary>
        sealed class GatedStream : Stream
        {
            public readonly MemoryStream Written = new MemoryStream();
            public readonly ManualResetEvent Entered = new ManualResetEvent(false);
            public readonly ManualResetEvent Gate = new ManualResetEvent(false);

            /// <summary>
            /// Entered tells the test the sender thread is inside a write. Once the gate opens it
            /// stays open, so later writes pass straight through.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                Entered.Set();
                Gate.WaitOne();
                // Locked because Frames reads Written from the test thread.
                lock (Written) Written.Write(buffer, offset, count);
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }

        static ScreenBlock Block(int number, int width)
        {
            // One pixel high, with the block number as its only data byte, so frames can be told
            // apart by number and width.
            return new ScreenBlock(number, new Rectangle(0, 0, width, 1), new byte[] { (byte)number }, new byte[] { 0 });
        }

        static List<Frame> Frames(MemoryStream written)
        {
            var frames = new List<Frame>();
            lock (written)
            {
                var stream = new MemoryStream(written.ToArray());
                while (stream.Position < stream.Length) frames.Add(Viewer.Read(stream));
            }
            return frames;
        }

        [Fact]
        public void PendingBlocksAreMerged()
        {
            var stream = new GatedStream();
            var sender = new ClientScreenSender(new CommandManager(new NetworkStreamWrap(stream)));
            sender.Init();
            sender.SendFullScreen(Block(ScreenCommand.FULLSCREEN_FRAMENUMBER, 10));
            Assert.True(stream.Entered.WaitOne(5000));

            // Queued while the first full screen is being written.
            sender.SendScreen(new[] { Block(1, 1), Block(2, 1) }, 4);
            sender.SendScreen(new[] { Block(3, 1), Block(ScreenCommand.FULLSCREEN_FRAMENUMBER, 20) }, 4);
            sender.SendScreen(new[] { Block(4, 1) }, 4);
            sender.SendScreen(new[] { Block(5, 1) }, 8);
            stream.Gate.Set();

            // Waits up to about 5 s for the five expected frames.
            for (int i = 0; i < 100 && Frames(stream.Written).Count < 5; i++) Thread.Sleep(50);
            sender.Shutdown();
            List<Frame> frames = Frames(stream.Written);
            Assert.Equal(new[] { -1, -101, -1, 5, -101 }, frames.Select(f => f.Number));
            Assert.Equal(new[] { 10, 0, 20, 1, 0 }, frames.Select(f => f.Width));
        }

        static byte[] Ints(params int[] values)
        {
            // Big-endian, as on the wire.
            return values.SelectMany(v => BitConverter.GetBytes(IPAddress.HostToNetworkOrder(v))).ToArray();
        }

        [Fact]
        public void ScreenCommandBodyLayout()
        {
            var written = new MemoryStream();
            var stream = new NetworkStreamWrap(written);
            new ScreenCommand(3, 1, 2, 30, 40, new byte[] { 9, 8 }).SendBody(stream);
            new ScreenCommand(ScreenCommand.LAST_FRAMENUMBER).SendBody(stream);
            new ScreenCommand(ScreenCommand.PAUSE_FRAMENUMBER).SendBody(stream);
            new ScreenCommand(ScreenCommand.FULLSCREEN_FRAMENUMBER, 0, 0, 5, 6, null).SendBody(stream);
            stream.Flush();

            // A body starts at the frame number; the Id that Frame.Read reads first is not part of
            // it. Markers and null data write zeros and a data length of 0.
            var expected = Ints(3, 1, 2, 30, 40, 2).Concat(new byte[] { 9, 8 })
                .Concat(Ints(-101, 0, 0, 0, 0, 0))
                .Concat(Ints(-102, 0, 0, 0, 0, 0))
                .Concat(Ints(-1, 0, 0, 5, 6, 0));
            Assert.Equal(expected, written.ToArray());
            // A pause marker carries the same command Id as screen commands.
            Assert.Equal(1, new ScreenCommand(ScreenCommand.PAUSE_FRAMENUMBER).Id);
            // Screen commands are only sent. Receiving one throws.
            Assert.Throws<NotSupportedException>(() => new ScreenCommand(1).RecvBody(stream));
        }
    }
}
