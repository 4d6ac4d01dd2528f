using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using LibPensoft;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Installs the SharpPen stand-in on a fresh window folder, with no custom save buttons, and
    /// puts the registry back as it was found.
    /// </summary>
    public sealed class PensoftFixture : IDisposable
    {
        /// <summary>
        /// Both hives' copies of this key are saved and put back by the fixture, not just the
        /// subkey it deletes.
        /// </summary>
        const string Sharp = @"SOFTWARE\SHARP";
        readonly Action restore;

        public readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public string LogPath { get { return Path.Combine(Folder, "SharpPen.log"); } }

        /// <summary>Returns what writes the key's values and subkeys, as they are now, into another key.</summary>
        static Action<RegistryKey> Copy(RegistryKey key)
        {
            // Starts as an empty delegate so that += can chain writes onto it. A combined delegate
            // runs its parts in the order they were added, so values are written before subkeys.
            Action<RegistryKey> write = target => { };
            foreach (string name in key.GetValueNames())
            {
                // Leaves expandable strings unexpanded, so the text written back is the stored
                // text and not what it expands to on this machine.
                object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind kind = key.GetValueKind(name);
                // The value and kind are read now, so later changes to the key do not alter what
                // is put back.
                write += target => target.SetValue(name, value, kind);
            }
            foreach (string name in key.GetSubKeyNames())
                using (RegistryKey subKey = key.OpenSubKey(name))
                {
                    // The subkey is copied while it is still open. Only the resulting delegate
                    // outlives the using block.
                    Action<RegistryKey> writeSubKey = Copy(subKey);
                    write += target => { using (RegistryKey targetSubKey = target.CreateSubKey(name)) writeSubKey(targetSubKey); };
                }
            return write;
        }

        /// <summary>Returns what puts the key back as it is now, or removes it when there is none.</summary>
        static Action Keep(RegistryKey hive, string path)
        {
            // Stays null when the key does not exist, and then restoring only deletes.
            Action<RegistryKey> write = null;
            using (RegistryKey key = hive.OpenSubKey(path))
                if (key != null) write = Copy(key);
            return () =>
            {
                // Deleting the whole tree first removes keys the tests added. With false, a
                // missing key does not throw.
                hive.DeleteSubKeyTree(path, false);
                if (write != null)
                    using (RegistryKey key = hive.CreateSubKey(path)) write(key);
            };
        }

        public PensoftFixture()
        {
            // Each fixture gets its own temp folder, so windows left by an earlier run are not
            // seen.
            Environment.SetEnvironmentVariable("USER32_STUB_DIR", Path.Combine(Path.GetTempPath(), "user32-tests-" + Guid.NewGuid().ToString("N")));
            // Snapshots are taken before anything is deleted or installed, so restore returns both
            // hives to the state found.
            restore = Keep(Registry.LocalMachine, Sharp) + Keep(Registry.CurrentUser, Sharp);
            // Removing this key leaves no custom save buttons before the stub installs.
            Registry.LocalMachine.DeleteSubKeyTree(Sharp + @"\PenSoftwareEx", false);
            // Waiting for the install to exit means the tests never race it.
            RunSharpPen("--install").WaitForExit();
        }

        public Process RunSharpPen(string args)
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(Folder, "SharpPen.exe"), args) { UseShellExecute = false });
        }

        public void Dispose()
        {
            // Pen software is stopped before the registry it reads is restored.
            PensoftAPI.TerminatePensoft(true);
            restore();
        }
    }

    public class PensoftTests : IClassFixture<PensoftFixture>, IDisposable
    {
        [DllImport("user32.dll")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        readonly PensoftFixture fixture;

        public PensoftTests(PensoftFixture fixture)
        {
            this.fixture = fixture;
            // Each test asserts against its own log lines only.
            File.Delete(fixture.LogPath);
        }

        public void Dispose()
        {
            // Every test ends with nothing running and no queue, so tests do not leak state into
            // each other.
            PensoftAPI.TerminatePensoft(true);
            PensoftAPI.Shutdown();
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about 10 s. The condition is checked once more after
        /// the loop, so a late success still counts.
        /// </summary>
        static bool WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        string[] Log()
        {
            // A log the stub never wrote reads as empty.
            return File.Exists(fixture.LogPath) ? File.ReadAllLines(fixture.LogPath) : new string[0];
        }

        [Fact]
        public void ExecAndTerminateSync()
        {
            PensoftAPI.ExecPensoft(true);
            Assert.True(PensoftAPI.IsPensoftRunning());
            Assert.NotEqual(IntPtr.Zero, PensoftAPI.FindPensoftWindow());
            Rectangle rect;
            PensoftAPI.GetPensoftToolbarLocation(out rect);
            Assert.Equal(new Rectangle(960, 100, 64, 500), rect);

            PensoftAPI.TerminatePensoft(true);
            Assert.False(PensoftAPI.IsPensoftRunning());
            PensoftAPI.GetPensoftToolbarLocation(out rect);
            // Once terminated, the toolbar location reads as an empty rectangle.
            Assert.Equal(Rectangle.Empty, rect);
        }

        [Fact]
        public void QueuedRequestsRunOnlyBetweenInitializeAndShutdown()
        {
            PensoftAPI.Initialize();
            // With false the request is queued and runs later, hence the polling.
            PensoftAPI.ExecPensoft(false);
            Assert.True(WaitUntil(PensoftAPI.IsPensoftRunning));
            PensoftAPI.TerminatePensoft(false);
            Assert.True(WaitUntil(() => !PensoftAPI.IsPensoftRunning()));

            PensoftAPI.Shutdown();
            // After Shutdown a queued request never runs. The sleep gives it time to show if it
            // did.
            PensoftAPI.ExecPensoft(false);
            Thread.Sleep(1500);
            Assert.False(PensoftAPI.IsPensoftRunning());

            // After Shutdown, remote commands and pastes return false, even following a
            // synchronous start.
            PensoftAPI.ExecPensoft(true);
            Assert.False(PensoftAPI.PensoftRemote(PensoftAPI.ePensoftControlCommand.eUndo, 0));
            using (var bitmap = new Bitmap(8, 8))
                Assert.False(PensoftAPI.PasteBitmapToPensoft(bitmap));
        }

        [Fact]
        public void PensoftRemoteSendsCommandAndOption()
        {
            PensoftAPI.Initialize();
            uint option = PensoftAPI.PensoftPenType(PensoftAPI.ePensoftControlPenType.eTransparentPen,
                PensoftAPI.ePensoftControlPenSize.eBoldLine, PensoftAPI.ePensoftControlPenColor.eRed);
            // Fails while pen software is not running, even after Initialize.
            Assert.False(PensoftAPI.PensoftRemote(PensoftAPI.ePensoftControlCommand.eSelectPen, option));

            PensoftAPI.ExecPensoft(true);
            Assert.True(PensoftAPI.PensoftRemote(PensoftAPI.ePensoftControlCommand.eSelectPen, option));
            // The logged option is the same packed value asserted in PackingAndWords.
            Assert.Contains("command 1 option 0x80030001", Log());
        }

        [Fact]
        public void PasteBitmapSendsJpegFile()
        {
            PensoftAPI.Initialize();
            PensoftAPI.ExecPensoft(true);
            using (var bitmap = new Bitmap(64, 48))
                Assert.True(PensoftAPI.PasteBitmapToPensoft(bitmap));

            string line = Assert.Single(Log(), l => l.StartsWith("jpeg "));
            // The line reads "jpeg <path> <w>x<h>". Cutting from after the 5-character prefix to
            // the last space keeps paths that contain spaces intact.
            string path = line.Substring(5, line.LastIndexOf(' ') - 5);
            Assert.Equal(PensoftAPI.GetPensoftJPEGFolderPath(), Path.GetDirectoryName(path));
            Assert.EndsWith(" 64x48", line);
            // The stub leaves the pasted JPEG behind, so it is removed here.
            File.Delete(path);
        }

        [Fact]
        public void TransparentAndReboot()
        {
            PensoftAPI.ExecTransparentPensoft(true);
            Assert.True(PensoftAPI.IsPensoftRunning());
            // Transparent mode opens the alpha board window and no white board window.
            Assert.NotEqual(IntPtr.Zero, FindWindow("SHARP_PenSoftware_AlphaBoardWnd", null));
            Assert.Equal(IntPtr.Zero, FindWindow("SHARP_PenSoftware_WhiteBoardWnd", null));

            IntPtr toolbar = PensoftAPI.FindPensoftToolbarWindow();
            PensoftAPI.RebootPensoft(true);
            Assert.True(PensoftAPI.IsPensoftRunning());
            // After the reboot the toolbar is a different window.
            Assert.NotEqual(toolbar, PensoftAPI.FindPensoftToolbarWindow());
            // The log holds exactly these two commands, in this order. The transparent start logs
            // nothing.
            Assert.Equal(new[] { "command 40 option 0x00000000", "command 39 option 0x00000000" }, Log());
        }

        [Fact]
        public void PSToolStatusAndRemote()
        {
            // Before Initialize and with no PS tool running, the status is unknown.
            Assert.False(PensoftAPI.IsPSToolActive());
            Assert.Equal(PensoftAPI.ePSToolStatus.eUnknown, PensoftAPI.GetPSToolStatus());

            PensoftAPI.Initialize();
            using (Process psTool = fixture.RunSharpPen("--pstool"))
            {
                Assert.True(WaitUntil(PensoftAPI.IsPSToolActive));
                Assert.Equal(PensoftAPI.ePSToolStatus.eActive, PensoftAPI.GetPSToolStatus());
                PensoftAPI.ExecPensoft(true);
                Assert.True(WaitUntil(() => PensoftAPI.GetPSToolStatus() == PensoftAPI.ePSToolStatus.eActiveWithPensoftMode));

                Assert.True(PensoftAPI.PSToolRemote(PensoftAPI.ePSToolControlCommand.eNextSheet));
                // The stub logs the next-sheet request as "button 2".
                Assert.True(WaitUntil(() => Array.IndexOf(Log(), "button 2") >= 0));
                Assert.True(PensoftAPI.PSToolRemote(PensoftAPI.ePSToolControlCommand.eBnClickedButtonQuit));
                // Quit makes the PS tool exit, within 10 s.
                Assert.True(psTool.WaitForExit(10000));
            }
            Assert.False(PensoftAPI.IsPSToolActive());
            Assert.False(PensoftAPI.PSToolRemote(PensoftAPI.ePSToolControlCommand.eNextSheet));
        }

        static PensoftAPI.CustomSaveButtonInfo SaveButton(string id, string title)
        {
            // Only the id and title vary. Every other field is fixed so slot values can be
            // asserted.
            return new PensoftAPI.CustomSaveButtonInfo(id, PensoftAPI.ePensoftCustomSaveButtonSaveMode.ePathForDirectory, "/tmp/save",
                PensoftAPI.ePensoftCustomSaveButtonSaveFormat.eSws, "cmd", PensoftAPI.ePensoftCustomSaveButtonWaitCommand.eWaitProcess,
                title, "icon", "small", PensoftAPI.ePensoftCustomSaveButtonVisibledInSubMenu.eInvisibled,
                PensoftAPI.ePensoftCustomSaveButtonBoardType.eTransparentBoardOnly);
        }

        static object Slot(string slot, string name)
        {
            // Yields null when the slot key is missing as well as when the value is.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SHARP\PenSoftwareEx\" + slot))
                return key == null ? null : key.GetValue(name);
        }

        [Fact]
        public void CustomSaveButtons()
        {
            Assert.True(PensoftAPI.RegisterCustomSaveButton(SaveButton("test.a", "A")));
            Assert.True(PensoftAPI.RegisterCustomSaveButton(SaveButton("test.b", "B")));
            Assert.True(PensoftAPI.IsCustomSaveButtonRegistered("test.a"));
            // Buttons take slots in registration order: SaveFile00, then SaveFile01.
            Assert.Equal("test.a", Slot("SaveFile00", "CommandID"));
            Assert.Equal("B", Slot("SaveFile01", "Title"));
            // These enums are stored as the integers asserted here.
            Assert.Equal(1, Slot("SaveFile01", "SaveFormat"));
            Assert.Equal(2, Slot("SaveFile01", "BoardType"));
            Assert.Equal(1, Slot("SaveFile01", "Hide"));

            // Registering an existing id again rewrites its slot and takes no new one.
            Assert.True(PensoftAPI.RegisterCustomSaveButton(SaveButton("test.a", "A2")));
            Assert.Equal("A2", Slot("SaveFile00", "Title"));
            Assert.Null(Slot("SaveFile02", "CommandID"));

            Assert.True(PensoftAPI.UnregisterCustomSaveButton("test.a"));
            Assert.False(PensoftAPI.IsCustomSaveButtonRegistered("test.a"));
            // Unregistering clears the slot. A second unregister of the same id returns false.
            Assert.Null(Slot("SaveFile00", "CommandID"));
            Assert.False(PensoftAPI.UnregisterCustomSaveButton("test.a"));
            Assert.True(PensoftAPI.RegisterCustomSaveButton(SaveButton("test.c", "C")));
            // A freed slot is reused before a new one is taken.
            Assert.Equal("test.c", Slot("SaveFile00", "CommandID"));

            // The result is not asserted. Neither a null nor an empty id ever reports as
            // registered.
            PensoftAPI.RegisterCustomSaveButton(SaveButton(null, "none"));
            Assert.False(PensoftAPI.IsCustomSaveButtonRegistered(null));
            Assert.False(PensoftAPI.IsCustomSaveButtonRegistered(""));
        }

        [Fact]
        public void FromIndexConversions()
        {
            Assert.Equal(PensoftAPI.ePensoftControlPenType.eNormalPen, PensoftAPI.PensoftPenTypeFromIndex(0));
            Assert.Equal(PensoftAPI.ePensoftControlPenType.eTransparentPen, PensoftAPI.PensoftPenTypeFromIndex(1));
            Assert.Throws<ArgumentException>(() => PensoftAPI.PensoftPenTypeFromIndex(2));
            Assert.Equal(PensoftAPI.ePensoftControlPenSize.eUltraThinLine, PensoftAPI.PensoftPenSizeFromIndex(0));
            Assert.Equal(PensoftAPI.ePensoftControlPenSize.eUltraBoldLine, PensoftAPI.PensoftPenSizeFromIndex(4));
            Assert.Throws<ArgumentException>(() => PensoftAPI.PensoftPenSizeFromIndex(5));
            Assert.Equal(PensoftAPI.ePensoftControlPenColor.eBlack, PensoftAPI.PensoftPenColorFromIndex(0));
            Assert.Equal(PensoftAPI.ePensoftControlPenColor.eWhite, PensoftAPI.PensoftPenColorFromIndex(5));
            Assert.Throws<ArgumentException>(() => PensoftAPI.PensoftPenColorFromIndex(6));
            // Negative indexes throw as well as indexes past the end.
            Assert.Throws<ArgumentException>(() => PensoftAPI.PensoftPenColorFromIndex(-1));
        }

        [Fact]
        public void CommandFromIndexFollowsListOrder()
        {
            var listed = (PensoftAPI.ePensoftControlCommand[])Enum.GetValues(typeof(PensoftAPI.ePensoftControlCommand));
            // Index i maps to the i-th smallest command value from 1 to 60. There are 45 of them,
            // so 45 is out of range.
            var expected = Array.FindAll(listed, c => (int)c >= 1 && (int)c <= 60);
            Array.Sort(expected);
            Assert.Equal(45, expected.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], PensoftAPI.PensoftCommandFromIndex(i));
            Assert.Throws<ArgumentException>(() => PensoftAPI.PensoftCommandFromIndex(45));
        }

        [Fact]
        public void PackingAndWords()
        {
            Assert.Equal(0x80030001u, PensoftAPI.PensoftPenType(PensoftAPI.ePensoftControlPenType.eTransparentPen,
                PensoftAPI.ePensoftControlPenSize.eBoldLine, PensoftAPI.ePensoftControlPenColor.eRed));
            // The size goes in the top byte and RGB in the low three: size 3 and blue 255 give
            // 0x030000FF.
            Assert.Equal(0x030000FFu, PensoftAPI.PensoftCustomPenType(PensoftAPI.ePensoftControlPenType.eNormalPen, 3, 0, 0, 255));
            // Size 128 fills the top byte with 0x80, and 0x11, 0x22, 0x33 become 0x112233.
            Assert.Equal(0x80112233u, PensoftAPI.PensoftCustomPenType(PensoftAPI.ePensoftControlPenType.eNormalPen, 128, 0x11, 0x22, 0x33));
            // The second argument is the high word: 0x1234 << 16 | 0x5678.
            Assert.Equal(0x12345678L, PensoftAPI.MakeLong(0x5678, 0x1234));
            // High word 0x8000 sets the sign bit, so 0x80000001 comes back as the negative int
            // -2147483647.
            Assert.Equal(-2147483647L, PensoftAPI.MakeLong(1, 0x8000));
            Assert.Equal(0x00020008L, PensoftAPI.MakeWParam(8, 2));
            // Only bits 16 to 31 are taken, so the 0x99 above them is dropped.
            Assert.Equal(0x1234, PensoftAPI.HiWord(0x9912345678L));
            Assert.Equal(0x5678, PensoftAPI.LoWord(0x12345678L));
        }
    }
}
