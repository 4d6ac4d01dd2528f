/*
 * Carries one screen block or a frame marker under command id 1. The body is six integers, frame
 * number, x, y, width, height and data length, followed by the data bytes. Frame-end and pause
 * markers write their number and five zeros whatever the other fields hold. Only sending is
 * supported; RecvBody throws NotSupportedException.
 */
using System;
using LibRds.net;

namespace LibRds.command
{
    public class ScreenCommand : Command
    {
        /// <summary>
        /// Marks a full-screen block; ClientScreenSender keeps it in slot 0 and clears pending
        /// tiles for it.
        /// </summary>
        public const int FULLSCREEN_FRAMENUMBER = -1;
        /// <summary>
        /// Sent after each batch of blocks to end the frame.
        /// </summary>
        public const int LAST_FRAMENUMBER = -101;
        /// <summary>
        /// Sent on every sender wake while the viewer is paused.
        /// </summary>
        public const int PAUSE_FRAMENUMBER = -102;

        protected readonly int FrameNumber;
        protected readonly int PosX;
        protected readonly int PosY;
        protected readonly int Width;
        protected readonly int Height;
        protected readonly byte[] Data;

        public ScreenCommand(int frameNumber, int posX, int posY, int width, int height, byte[] data)
        {
            FrameNumber = frameNumber;
            PosX = posX;
            PosY = posY;
            Width = width;
            Height = height;
            Data = data;
        }

        /// <summary>
        /// Marker form: position, size and data keep their defaults of 0 and null.
        /// </summary>
        public ScreenCommand(int frameNumber)
        {
            FrameNumber = frameNumber;
        }

        public override int Id
        {
            get
            {
                return 1;
            }
        }

        public override void SendBody(NetworkStreamWrap stream)
        {
            if (FrameNumber == LAST_FRAMENUMBER ||
                FrameNumber == PAUSE_FRAMENUMBER)
            {
                stream.WriteInt(FrameNumber);
                stream.WriteInt(0);
                stream.WriteInt(0);
                stream.WriteInt(0);
                stream.WriteInt(0);
                stream.WriteInt(0);
                return;
            }

            stream.WriteInt(FrameNumber);
            stream.WriteInt(PosX);
            stream.WriteInt(PosY);
            stream.WriteInt(Width);
            stream.WriteInt(Height);

            // A null payload still writes a length of 0, so every body has six integers.
            if (Data == null)
            {
                stream.WriteInt(0);
            }
            else
            {
                stream.WriteInt(Data.Length);
                stream.Write(Data, 0, Data.Length);
            }
        }

        public override void RecvBody(NetworkStreamWrap stream)
        {
            throw new NotSupportedException();
        }
    }
}
