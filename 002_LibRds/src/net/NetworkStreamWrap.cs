using System;
using System.IO;

namespace LibRds.net
{
    /// <summary>
    /// A viewer's stream with buffered output. Ints go out in network byte order (big-endian).
    /// </summary>
    public class NetworkStreamWrap
    {
        readonly Stream Input;
        readonly BufferedStream Output;

        public NetworkStreamWrap(Stream stream)
        {
            Input = stream;
            Output = new BufferedStream(stream);
        }

        public void WriteInt(int value)
        {
            Output.WriteByte((byte)(value >> 24));
            Output.WriteByte((byte)(value >> 16));
            Output.WriteByte((byte)(value >> 8));
            Output.WriteByte((byte)value);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            Output.Write(buffer, offset, count);
        }

        public void Flush()
        {
            Output.Flush();
        }

        /// <summary>
        /// Returns -1 at the end of the stream.
        /// </summary>
        public int ReadByte()
        {
            return Input.ReadByte();
        }

        public void Close()
        {
            Input.Close();
        }
    }
}
