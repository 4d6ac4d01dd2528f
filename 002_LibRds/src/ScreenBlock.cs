/*
 * Holds one captured screen region: its block number, rectangle, and two encoded images, normal
 * and low quality, from which ClientScreenSender picks per send. The rectangle-only constructor
 * leaves both images null, and the copy constructor reuses the source's byte arrays instead of
 * duplicating them.
 */
using System.Drawing;

namespace LibRds
{
    public class ScreenBlock
    {
        public readonly int BlockNumber;
        public readonly Rectangle BlockRect;
        public readonly byte[] ImageData;
        public readonly byte[] LowQualityImageData;

        public ScreenBlock(int blockNumber, Rectangle rect)
        {
            BlockNumber = blockNumber;
            BlockRect = rect;
            ImageData = null;
            LowQualityImageData = null;
        }

        public ScreenBlock(int blockNumber, Rectangle rect, byte[] imageData, byte[] lowQualityImageData)
        {
            BlockNumber = blockNumber;
            BlockRect = rect;
            ImageData = imageData;
            LowQualityImageData = lowQualityImageData;
        }

        public ScreenBlock(ScreenBlock block)
        {
            BlockNumber = block.BlockNumber;
            BlockRect = block.BlockRect;
            ImageData = block.ImageData;
            LowQualityImageData = block.LowQualityImageData;
        }
    }
}
