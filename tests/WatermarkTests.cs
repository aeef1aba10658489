/*
 * Checks both watermark forms: the full one is the MD5 as lower-case hex, and the half one is the
 * full watermark of only the picked pixels.
 */
using System;
using System.Text;
using Xunit;

namespace Rendario.Imaging.RawImage.Tests
{
    public class WatermarkTests
    {
        [Fact]
        public void FullWatermarkIsTheMd5AsThirtyTwoHexDigits()
        {
            String watermark = Watermark.Calculate(Encoding.ASCII.GetBytes("abc"));

            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", watermark);
        }

        [Fact]
        public void HalfWatermarkTakesEverySecondPixelOfEverySecondRowFromTheFirst()
        {
            // 3 x 3 pixels of two bytes each; the picked ones are (0,0), (2,0), (0,2) and (2,2).
            Byte[] pixels =
            {
                1, 2,   90, 91,   3, 4,
                92, 93, 94, 95,   96, 97,
                5, 6,   98, 99,   7, 8,
            };

            // Here rowSize is 18 / 3 = 6 bytes and pixelSize is 6 / 3 = 2, so each picked pixel
            // adds two bytes.
            String watermark = Watermark.CalculateHalf(pixels, 3, 3);

            Assert.Equal(Watermark.Calculate(new Byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }), watermark);

            // An Indexed8 TIFF passes its 3 x 3 indices tripled.
            Byte[] tripled = new Byte[27];
            for (int i = 0; i < tripled.Length; i++)
            {
                // Pixel p holds p + 1 in all three bytes, so rowSize is 9, pixelSize is 3, and
                // pixels 0, 2, 6 and 8 give 1, 3, 7 and 9.
                tripled[i] = (Byte)(i / 3 + 1);
            }

            Assert.Equal(Watermark.Calculate(new Byte[] { 1, 1, 1, 3, 3, 3, 7, 7, 7, 9, 9, 9 }),
                Watermark.CalculateHalf(tripled, 3, 3));
        }
    }
}
