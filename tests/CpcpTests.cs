using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using CpcpAPI;
using Xunit;

namespace Tests
{
    public class CpcpTests : IDisposable
    {
        const string AppType = "NoteApp";
        const string DeviceType = "PenBoard";

        ProvidedDeviceMetadata metadata = new ProvidedDeviceMetadata { deviceName = "Board 1", deviceType = DeviceType, modelName = "M1" };
        SaveFileInfo saveInfo;
        /// <summary>
        /// Not null at the start, so Assert.Null later proves the callback stored null.
        /// </summary>
        string receivedMetadata = "unset";
        /// <summary>
        /// Not null at the start, so Assert.Null later proves the callback stored null.
        /// </summary>
        byte[] received = new byte[0];
        /// <summary>
        /// A unique folder for each test, deleted recursively in Dispose.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "cpcp-tests-" + Guid.NewGuid().ToString("N"));
        readonly ManualResetEvent asyncDone = new ManualResetEvent(false);
        FileStatusInfo asyncStatus;
        string foundHandle;
        uint foundIdentifier;
        int foundCount;

        public CpcpTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        Cpcp Open(CommChannel channel = null, string handle = null)
        {
            var callbacks = new ApplicationCallbacks(
                () => metadata,
                (type, version, deviceHandle, identifier) => { foundHandle = deviceHandle; foundIdentifier = identifier; foundCount++; },
                (sender, meta, data) =>
                {
                    receivedMetadata = meta;
                    received = data;
                    // The reply is the data reversed plus one length byte: {1,2,3} gives
                    // {3,2,1,3}.
                    return data == null ? null : data.Reverse().Concat(new byte[] { (byte)data.Length }).ToArray();
                },
                (sender, meta, file) => saveInfo,
                status => { },
                status =>
                {
                    asyncStatus = status;
                    // Only a final status sets the event, so waiters skip progress reports.
                    if (status.status != FileStatus.CPCP_FILE_IN_PROGRESS) asyncDone.Set();
                });
            // A null channel means ANY.
            return new Cpcp("Notes", AppType, channel ?? new CommChannel(CommChannel.ANY), callbacks, ref handle);
        }

        static Cpcp.CpcpError ErrorOf(Action action)
        {
            return Assert.Throws<CpcpException>(action).errorType;
        }

        [Fact]
        public void RegistersOneInstanceAtATime()
        {
            using (Cpcp cpcp = Open())
            {
                Guid guid;
                Assert.True(Guid.TryParse(cpcp.GetDeviceHandle(), out guid));
                Assert.True(Guid.TryParse(cpcp.GetApplicationHandle(), out guid));
                Assert.NotEqual(cpcp.GetDeviceHandle(), cpcp.GetApplicationHandle());
                // A second instance fails while the first is open.
                Assert.Equal(Cpcp.CpcpError.CPCP_ALREADY_INITIALIZED, ErrorOf(() => Open()));
            }
            // A given GUID becomes the device handle.
            string handle = Guid.NewGuid().ToString();
            using (Cpcp cpcp = Open(null, handle))
                Assert.Equal(handle, cpcp.GetDeviceHandle());
        }

        [Fact]
        public void FindsItsOwnDevice()
        {
            using (Cpcp cpcp = Open())
            {
                ulong identifier = cpcp.FindDeviceAsync(null, 5);
                // Counted right after the call, so the found callback must have run before
                // FindDeviceAsync returns.
                Assert.Equal(1, foundCount);
                Assert.Equal(cpcp.GetDeviceHandle(), foundHandle);
                Assert.Equal(identifier, foundIdentifier);

                // Another device type finds nothing, so the count stays 1.
                cpcp.FindDeviceAsync("Toaster", 5);
                Assert.Equal(1, foundCount);
            }
        }

        [Fact]
        public void FindsDeviceByUrl()
        {
            using (Cpcp cpcp = Open())
            {
                // "localhost" without a scheme or port is accepted.
                DeviceEntity entity = cpcp.FindDeviceByUrl("localhost", DeviceType);
                Assert.Equal(cpcp.GetDeviceHandle(), entity.deviceHandle);
                Assert.Equal(DeviceType, entity.deviceType);
                // An unmatched type gives null rather than an exception.
                Assert.Same(null, cpcp.FindDeviceByUrl("http://127.0.0.1:3702/", "Toaster"));
                Assert.Equal(Cpcp.CpcpError.CPCP_REMOTE_DEVICE_NOT_FOUND, ErrorOf(() => cpcp.FindDeviceByUrl("otherhost", DeviceType)));
                Assert.Equal(Cpcp.CpcpError.CPCP_REMOTE_DEVICE_NOT_FOUND, ErrorOf(() => cpcp.FindDeviceByUrl("localhost:8080", DeviceType)));
                // An https URL is a bad parameter, unlike an unknown host or port.
                Assert.Equal(Cpcp.CpcpError.CPCP_BAD_PARAMETER, ErrorOf(() => cpcp.FindDeviceByUrl("https://localhost", DeviceType)));
            }
        }

        static string EthernetAddress()
        {
            // First throws when no Ethernet IPv4 interface is up, so the test fails on such hosts.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                .SelectMany(a => a.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
        }

        [Fact]
        public void DeviceMetadataMergesApplicationAndSystemValues()
        {
            string address = EthernetAddress();
            // An empty deviceName and a missing deviceType are replaced by the system values.
            metadata = new ProvidedDeviceMetadata { deviceName = "", modelName = "M1", location = "Room 2" };
            using (Cpcp cpcp = Open(new CommChannel(CommChannel.ETHERNET, address)))
            {
                DeviceMetadata result = cpcp.GetDeviceMetadata(cpcp.GetDeviceHandle());
                Assert.Equal(Environment.MachineName, result.deviceName);
                Assert.Equal("CPCPDeviceType", result.deviceType);
                Assert.Equal("M1", result.modelName);
                Assert.Equal("Room 2", result.location);
                Assert.Equal(1, result.metadataVersion);
                Assert.Equal(CommChannelInfo.ETHERNET, result.commChannel.type);
                Assert.Equal(address, result.commChannel.properties.addr);

                // No application metadata at all gives the system values.
                metadata = null;
                result = cpcp.GetDeviceMetadata(cpcp.GetDeviceHandle());
                Assert.Equal(Environment.MachineName, result.deviceName);
                Assert.Equal("CPCPDeviceType", result.deviceType);
            }
        }

        [Fact]
        public void SendDataGetsTheReceiversReply()
        {
            using (Cpcp cpcp = Open())
            {
                Assert.Equal(new byte[] { 3, 2, 1, 3 }, cpcp.SendData(cpcp.GetApplicationHandle(), "m1", new byte[] { 1, 2, 3 }));
                Assert.Equal("m1", receivedMetadata);
                // The device handle reaches this application too, and null metadata passes
                // through: {5} gives {5,1}.
                Assert.Equal(new byte[] { 5, 1 }, cpcp.SendData(cpcp.GetDeviceHandle(), null, new byte[] { 5 }));
                Assert.Null(receivedMetadata);
                Assert.Null(cpcp.SendData(cpcp.GetApplicationHandle(), null, null));
                Assert.Null(received);
                Assert.Equal(Cpcp.CpcpError.CPCP_REMOTE_APPLICATION_NOT_FOUND,
                    ErrorOf(() => cpcp.SendData(Guid.NewGuid().ToString(), null, null)));
            }
        }

        string SourceFile(int size)
        {
            string path = Path.Combine(folder, "source.bin");
            // Byte i*7 wraps past 255; i=40 gives 24. The varied pattern exposes offset errors.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
            return path;
        }

        [Fact]
        public void SendFileCopiesOrIsRefused()
        {
            string source = SourceFile(5000);
            string target = Path.Combine(folder, "copy.bin");
            using (Cpcp cpcp = Open())
            {
                saveInfo = new SaveFileInfo { save = true, absolutePath = target };
                cpcp.SendFile(cpcp.GetApplicationHandle(), "file", source);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));

                // save=false refuses the file.
                saveInfo = new SaveFileInfo { save = false, absolutePath = Path.Combine(folder, "refused.bin") };
                Assert.Equal(Cpcp.CpcpError.CPCP_FILE_REJECTED, ErrorOf(() => cpcp.SendFile(cpcp.GetApplicationHandle(), null, source)));
                Assert.Equal(Cpcp.CpcpError.CPCP_BAD_PARAMETER,
                    ErrorOf(() => cpcp.SendFile(cpcp.GetApplicationHandle(), null, Path.Combine(folder, "missing.bin"))));
            }
        }

        [Fact]
        public void SendFileAsyncCompletes()
        {
            string source = SourceFile(3000);
            string target = Path.Combine(folder, "async.bin");
            using (Cpcp cpcp = Open())
            {
                saveInfo = new SaveFileInfo { save = true, absolutePath = target };
                FileDescription description = cpcp.SendFileAsync(cpcp.GetApplicationHandle(), null, source);
                // Bounded at 10 s, so a lost status fails the test instead of hanging it.
                Assert.True(asyncDone.WaitOne(10000));
                Assert.Equal(FileStatus.CPCP_FILE_COMPLETED, asyncStatus.status);
                Assert.Equal(description.identifier, asyncStatus.info.identifier);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));

                FileStatusInfo status = cpcp.GetFileStatus(description);
                Assert.Equal(FileStatus.CPCP_FILE_COMPLETED, status.status);
                // 3000 bytes count as 2, so the count is in whole 1024-byte units, rounded down.
                Assert.Equal(2u, status.kBytesTransferred);
                // Cancelling a finished transfer returns its completed status without an error.
                Assert.Equal(FileStatus.CPCP_FILE_COMPLETED, cpcp.CancelSendFile(description).status);
                // Identifiers that were never issued are bad parameters.
                var unknown = new FileDescription(description.identifier + 100, "x", 0);
                Assert.Equal(Cpcp.CpcpError.CPCP_BAD_PARAMETER, ErrorOf(() => cpcp.CancelSendFile(unknown)));
                Assert.Equal(Cpcp.CpcpError.CPCP_BAD_PARAMETER, ErrorOf(() => cpcp.GetFileStatus(unknown)));
            }
        }

        [Fact]
        public void ListsItsApplications()
        {
            using (Cpcp cpcp = Open())
            {
                ApplicationDescription app = Assert.Single(cpcp.GetApplicationList(cpcp.GetDeviceHandle(), null));
                Assert.Equal("Notes", app.applicationName);
                Assert.Equal(AppType, app.applicationType);
                Assert.Equal(cpcp.GetApplicationHandle(), app.applicationHandle);
                // A type filter with no match gives an empty list.
                Assert.Empty(cpcp.GetApplicationList(cpcp.GetDeviceHandle(), "Other"));
            }
        }

        [Fact]
        public void RejectsBadParameters()
        {
            Assert.Equal(Cpcp.CpcpError.CPCP_BAD_PARAMETER, ErrorOf(() => Open(null, "not-a-guid")));
            // ETHERNET rejects an IPv6 address.
            Assert.Equal(Cpcp.CpcpError.CPCP_BAD_COMM_CHANNEL, ErrorOf(() => Open(new CommChannel(CommChannel.ETHERNET, "::1"))));
            // A malformed IPv4 address is rejected even for ANY.
            Assert.Equal(Cpcp.CpcpError.CPCP_BAD_COMM_CHANNEL, ErrorOf(() => Open(new CommChannel(CommChannel.ANY, "300.1.1"))));
            // An unknown channel type is rejected.
            Assert.Equal(Cpcp.CpcpError.CPCP_BAD_COMM_CHANNEL, ErrorOf(() => Open(new CommChannel(7))));
            using (Cpcp cpcp = Open())
            {
                // Handles that are not GUIDs, braced text included, are bad parameters.
                Assert.Equal(Cpcp.CpcpError.CPCP_BAD_PARAMETER, ErrorOf(() => cpcp.GetDeviceMetadata("device")));
                Assert.Equal(Cpcp.CpcpError.CPCP_BAD_PARAMETER, ErrorOf(() => cpcp.SendData("{bad}", null, null)));
            }
        }
    }
}
