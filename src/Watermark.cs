using System;
using System.Security.Cryptography;
using System.Text;

namespace Rendario.Imaging.RawImage
{
    /// <summary>
    /// The checksum that PngFile and TiffFile store with an image and check when they open one.
    /// It uses no WPF type, so it loads on any runtime.
    /// </summary>
    internal static class Watermark
    {
        /// <summary>
        /// Returns the MD5 of the given bytes as 32 lower-case hexadecimal digits, the form of an
        /// EXIF ImageUniqueID.
        /// </summary>
        internal static String Calculate(Byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                Byte[] hash = md5.ComputeHash(data);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (Byte b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Returns the watermark of the image at half size: every second pixel of every second
        /// row, starting with the first, rows being data.Length / height bytes apart.
        /// </summary>
        internal static String CalculateHalf(Byte[] data, int width, int height)
        {
            int rowSize = data.Length / height;
            int pixelSize = rowSize / width;
            int halfWidth = (width + 1) / 2;
            int halfHeight = (height + 1) / 2;
            Byte[] half = new Byte[halfWidth * halfHeight * pixelSize];

            int j = 0;
            for (int y = 0; y < height; y += 2)
            {
                for (int x = 0; x < width; x += 2)
                {
                    Array.Copy(data, y * rowSize + x * pixelSize, half, j, pixelSize);
                    j += pixelSize;
                }
            }
            return Calculate(half);
        }
    }
}
