using System;
using LibRds.net;

namespace LibRds.command
{
    /// <summary>
    /// A command on the wire is its id as an int followed by its body.
    /// </summary>
    public abstract class Command
    {
        public abstract int Id { get; }

        public abstract void SendBody(NetworkStreamWrap stream);

        public abstract void RecvBody(NetworkStreamWrap stream);
    }
}
