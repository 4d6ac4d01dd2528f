using System;
using System.Net.Sockets;
using System.Threading;
using LibRds.command;
using LibRds.net;

namespace LibRds
{
    /// <summary>
    /// One connected viewer. A background thread reads the connection until the viewer goes away,
    /// then disconnects the viewer from its manager.
    /// </summary>
    public class RDClient
    {
        readonly CommandManager CmdManager;
        internal readonly ClientScreenSender ScrSender;

        volatile Boolean _Available;
        public Boolean Available
        {
            get
            {
                return _Available;
            }
            set
            {
                _Available = value;
            }
        }

        Boolean _IsClosed;
        public Boolean IsClosed
        {
            get
            {
                return _IsClosed;
            }
        }

        public RDClient(ClientManager manager, TcpClient client)
        {
            CmdManager = new CommandManager(new NetworkStreamWrap(client.GetStream()));
            ScrSender = new ClientScreenSender(CmdManager);
            ScrSender.Init();

            var reader = new Thread(() =>
            {
                try
                {
                    CmdManager.Run();
                }
                catch (Exception e)
                {
                    Log.Verbose("RDClient " + e.Message);
                }
                manager.DisconnectClient(this);
            });
            reader.IsBackground = true;
            reader.Start();
        }

        /// <summary>
        /// The sender's thread closes the stream as it ends. A second call does nothing.
        /// </summary>
        public void Close()
        {
            lock (CmdManager)
            {
                if (_IsClosed)
                {
                    return;
                }
                _IsClosed = true;
            }
            ScrSender.Shutdown();
        }
    }
}
