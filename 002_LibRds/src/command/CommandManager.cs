/*
 * Writes commands to a NetworkStreamWrap as an integer id followed by the command's body, flushed
 * per command. One lock covers Send and Shutdown, so commands from different threads never
 * interleave and closing waits for a write in progress. Run reads and discards incoming bytes
 * until ReadByte returns -1.
 */
using System;
using LibRds.net;

namespace LibRds.command
{
    public class CommandManager
    {
        readonly NetworkStreamWrap Stream;
        readonly Object LockOutput;

        public CommandManager(NetworkStreamWrap stream)
        {
            Stream = stream;
            LockOutput = new Object();
        }

        public void Shutdown()
        {
            lock (LockOutput)
            {
                Stream.Close();
            }
        }

        public void Send(Command command)
        {
            lock (LockOutput)
            {
                Stream.WriteInt(command.Id);
                command.SendBody(Stream);
                Stream.Flush();
            }
        }

        public void Run()
        {
            while (Stream.ReadByte() != -1) ;
        }
    }
}
