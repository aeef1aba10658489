using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.IO;

namespace Rendario.Imaging.RawImage
{
    public partial class PngFile 
    {
        /// <summary>
        /// Decodes the first frame of a PNG, keeps its pixels and dimensions, and records whether
        /// the checksum in its text metadata matches the pixels.
        /// </summary>
        public PngFile(Stream stream)
        {
            // Create a PNG decoder for the source image, and get its first image
            PngBitmapDecoder sourceDecoder =
                new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            BitmapFrame source = sourceDecoder.Frames[0];


            // Access metadata of source frame (it's read-only)
            BitmapMetadata sourceMetadata = (BitmapMetadata)source.Metadata;
            String metadataQueryString = (String)sourceMetadata.GetQuery(RENDARIO_METADATA_KEY);
            String fileRendarioPvtChecksum = null;

            // Extract the Rendario specific private data from the xml document in the metadataqueryString.
            if (metadataQueryString != null)
            {
                String match = "<PrivateChecksum>";
                int sindx = metadataQueryString.IndexOf(match);
                int eindx = metadataQueryString.IndexOf("</PrivateChecksum>");
                // If either tag is missing the checksum stays null and the image is reported as
                // not valid. Only the first occurrence of each tag is used.
                if (sindx != -1 && eindx != -1)
                {
                    // Length of the text between the tags. For
                    // "<PrivateChecksum>ab</PrivateChecksum>", sindx 0 and eindx 19 give 19 - 0 -
                    // 17 = 2 characters.
                    int len = eindx - sindx - match.Length;
                    int start = match.Length + sindx;
                    fileRendarioPvtChecksum = metadataQueryString.Substring(start, len);
                }
            }

            // Save image info
            m_width = source.PixelWidth;
            m_height = source.PixelHeight;
            m_pixelFormat = source.Format;
            
            // Only Gray8, Indexed8 and Bgr24 are accepted. Any other format throws before pixel
            // data is read.
            if(m_pixelFormat != PixelFormats.Gray8)
            {
                if(m_pixelFormat != PixelFormats.Indexed8)
                {
                    if(m_pixelFormat != PixelFormats.Bgr24)
                        throw new NotSupportedException("Pixel format " + m_pixelFormat.ToString() + " not supported");
                }
            }

           
            // Assumes rows are tightly packed with no padding. For example, 100 Bgr24 pixels give
            // 100 * 24 / 8 = 300 bytes per row.
            int stride = source.PixelWidth * source.Format.BitsPerPixel / 8;
            m_pixelData = new byte[source.PixelHeight * stride];
            source.CopyPixels(m_pixelData, stride, 0);

            // The checksum is computed from the pixels as stored, before the null check, so a
            // missing tag still costs a full pass.
            String generatedRendarioPvtChecksum = CalculateWatermark();

            // No stored checksum means the image is never treated as valid, whatever the pixels
            // contain.
            if ( fileRendarioPvtChecksum == null)
            {
                m_isValidRendarioImage = false;
                return;
            }

            m_isValidRendarioImage = (generatedRendarioPvtChecksum == fileRendarioPvtChecksum);
        }

        /// <summary>
        /// Saves a Rendario-specific PNG image to the given stream.
        /// </summary>
        /// <param name="stream"></param>
        public void Save(Stream stream)
        {
            // Create a new metadata block which will define the Rendario-specific metadata to store
            // in the final image.
            BitmapMetadata metadata =
                new BitmapMetadata("png");

            
            // Create encoder
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            
            // Must use the same packed-row formula as the constructor so that the buffer length
            // matches m_height * stride.
            int stride = (m_width * m_pixelFormat.BitsPerPixel / 8);

            // The Gray256 palette is passed whatever the pixel format is.
            BitmapSource bmp = BitmapSource.Create(
            m_width,
            m_height,
            100, 100,
            m_pixelFormat,
            BitmapPalettes.Gray256,
            m_pixelData,
            stride);

            ReadOnlyCollection<ColorContext> colorContextCollection
                = new ReadOnlyCollection<ColorContext>(new List<ColorContext>());

            // Create a full png
            BitmapFrame destination =
                BitmapFrame.Create(
                bmp,
                null,
                metadata,
                colorContextCollection);

            // Add the frames to the encoder
            encoder.Frames.Add(destination);

            // Set the watermark -- a checksum of some specific data in the image.
            String pvtChecksum = CalculateWatermark();
            
            // The checksum is set after the frame has been added to the encoder, so it goes into
            // the same metadata object that the frame refers to.
            metadata.SetQuery(RENDARIO_METADATA_KEY, "<PrivateChecksum>" + pvtChecksum + "</PrivateChecksum>");

            // Save the image
            encoder.Save(stream);
        }

        /// <summary>
        /// Returns true if the png file is a valid Rendario image.
        /// </summary>
        public Boolean IsValidRendarioImage
        {
            get
            {
                return m_isValidRendarioImage;
            }
        }


        /// <summary>
        /// Returns the watermark of the pixels as stored.
        /// </summary>
        private String CalculateWatermark()
        {
            return Watermark.Calculate(m_pixelData);
        }

        /// <summary>
        /// WIC query path for a PNG text chunk. Save writes the checksum here between
        /// PrivateChecksum tags, where the constructor looks for it.
        /// </summary>
        static String RENDARIO_METADATA_KEY = "/Text/RendarioXmlPrivateData";

        private Byte[] m_pixelData;
        private int m_width;
        private int m_height;
        private PixelFormat m_pixelFormat;
        private Boolean m_isValidRendarioImage;
    }
}
