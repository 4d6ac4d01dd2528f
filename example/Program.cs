// One short example for each part: Example.exe pensoft | rds PORT | cpcp FILE
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CpcpAPI;
using LibPensoft;
using LibRds;

namespace Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            // No argument falls through to the usage text.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "pensoft":
                    Pensoft();
                    return 0;
                case "rds":
                    // rds and cpcp need a second argument. Without it, args[1] throws, and a port
                    // that is not a number makes int.Parse throw.
                    Rds(int.Parse(args[1]));
                    return 0;
                case "cpcp":
                    Cpcp(args[1]);
                    return 0;
            }
            Console.WriteLine("usage: Example.exe pensoft | rds PORT | cpcp FILE");
            return 1;
        }

        static void Pensoft()
        {
            PensoftAPI.Initialize();
            PensoftAPI.ExecPensoft(true);
            Console.WriteLine("Pensoft running: " + PensoftAPI.IsPensoftRunning());

            // Pen type, size and colour pack into one uint, printed as 8 hex digits.
            uint pen = PensoftAPI.PensoftPenType(PensoftAPI.ePensoftControlPenType.eTransparentPen,
                PensoftAPI.ePensoftControlPenSize.eBoldLine, PensoftAPI.ePensoftControlPenColor.eRed);
            Console.WriteLine("select pen 0x" + pen.ToString("X8") + ": " + PensoftAPI.PensoftRemote(PensoftAPI.ePensoftControlCommand.eSelectPen, pen));

            using (var bitmap = new Bitmap(64, 48))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    g.FillEllipse(Brushes.Red, 8, 8, 48, 32);
                }
                Console.WriteLine("paste bitmap: " + PensoftAPI.PasteBitmapToPensoft(bitmap));
            }

            PensoftAPI.TerminatePensoft(true);
            Console.WriteLine("Pensoft running: " + PensoftAPI.IsPensoftRunning());
            PensoftAPI.Shutdown();
        }

        static void Rds(int port)
        {
            var manager = new ClientManager();
            // Bound to loopback only, so viewers on other machines cannot connect.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient tcp = listener.AcceptTcpClient();
                        var client = new RDClient(manager, tcp);
                        manager.JoinClient(client);
                        manager.SetAvailable(client, true);
                        Console.WriteLine("viewer joined from " + tcp.Client.RemoteEndPoint);
                    }
                }
                catch (SocketException)
                {
                }
            });
            accept.IsBackground = true;
            accept.Start();
            Console.WriteLine("sharing the screen on 127.0.0.1:" + port + ", Enter stops");
            Console.ReadLine();
            listener.Stop();
            // Called after the listener stops, so no viewer can join while the others are
            // disconnected.
            manager.DisconnectAll();
        }

        static void Cpcp(string file)
        {
            string handle = null;
            var callbacks = new ApplicationCallbacks(
                () => new ProvidedDeviceMetadata { deviceName = "Example board", deviceType = "ExampleDevice" },
                (type, version, device, identifier) => Console.WriteLine("found device " + device + " of type " + type),
                (sender, metadata, data) => Encoding.UTF8.GetBytes("got " + (data == null ? 0 : data.Length) + " bytes"),
                (sender, metadata, info) => new SaveFileInfo { save = true, absolutePath = Path.Combine(Path.GetTempPath(), "received-" + info.filename) },
                status => Console.WriteLine("receiving " + status.info.filename + ": " + status.status),
                null);
            // Only one Cpcp may be open at a time. Another throws CPCP_ALREADY_INITIALIZED until
            // this one is disposed.
            using (var cpcp = new Cpcp("ExampleApp", "ExampleType", new CommChannel(CommChannel.ANY), callbacks, ref handle))
            {
                Console.WriteLine("device " + cpcp.GetDeviceHandle() + ", application " + handle);
                // Each found device is reported through the second callback above.
                cpcp.FindDeviceAsync(null, 5);
                DeviceMetadata metadata = cpcp.GetDeviceMetadata(cpcp.GetDeviceHandle());
                Console.WriteLine("metadata: " + metadata.deviceName + ", " + metadata.deviceType + ", " + metadata.commChannel.properties.addr);
                // The reply is whatever the receiving side's data callback returns.
                byte[] reply = cpcp.SendData(handle, "greeting", Encoding.UTF8.GetBytes("hello"));
                Console.WriteLine("reply: " + Encoding.UTF8.GetString(reply));
                // The file must exist, otherwise SendFile throws CPCP_BAD_PARAMETER. A relative
                // name is made absolute first.
                cpcp.SendFile(handle, null, Path.GetFullPath(file));
                foreach (ApplicationDescription app in cpcp.GetApplicationList(cpcp.GetDeviceHandle(), null))
                {
                    Console.WriteLine("application " + app.applicationName + " (" + app.applicationType + ") " + app.applicationHandle);
                }
            }
        }
    }
}
