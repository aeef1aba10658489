using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace Rendario.Imaging.RawImage
{
    public partial class TiffFile 
    {
        /// <summary>
        /// Decodes the first TIFF frame, normalises Bgr24 to Rgb24 and Indexed8 to Gray8, checks
        /// the EXIF ImageUniqueID watermark, and reads the four private IFD tags.
        /// </summary>
        public TiffFile(Stream stream)
        {
            // Create a TIFF decoder for the source image, and get its first image
            TiffBitmapDecoder sourceDecoder =
                new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            BitmapFrame source = sourceDecoder.Frames[0];

            // Access metadata of source frame (it's read-only)
            BitmapMetadata sourceMetadata = (BitmapMetadata)source.Metadata;
            String originalWaterMark = (String)sourceMetadata.GetQuery(EXIFTAG_IMAGEUNIQUEID);

            // Save image info
            m_width = source.PixelWidth;
            m_height = source.PixelHeight;
            m_pixelFormat = source.Format;
            
            // Accepts Indexed8, Gray8, Gray16, Rgb24 and Bgr24. Anything else throws before pixel
            // data is copied.
            if(m_pixelFormat != PixelFormats.Indexed8) 
            {
                if(m_pixelFormat != PixelFormats.Gray8) 
                {
                    if(m_pixelFormat != PixelFormats.Gray16) 
                    {
                        if(m_pixelFormat != PixelFormats.Rgb24)
                        {
                            if(m_pixelFormat != PixelFormats.Bgr24) 
                            {
                                throw new NotSupportedException("Only supports Indexed8, Gray8, Gray16, RGB24, and BGR24 pixel formats");
                            }
                        }
                    }
                }
                
            }

            // Convert Bgr24 data to Rgb24
            
            int stride = source.PixelWidth * source.Format.BitsPerPixel / 8;
            // Assumes tightly packed rows. For example, a 10 x 4 Gray16 image gives a stride of 20
            // and a length of 80 bytes.
            int length = source.PixelHeight * stride;
            m_pixelData = new byte[length];
            source.CopyPixels(m_pixelData, stride, 0);
            byte[] dstPixelData = m_pixelData;

            if(m_pixelFormat == PixelFormats.Bgr24)
            {
                dstPixelData = new byte[length];
                // Swaps the first and third byte of every 3-byte pixel across the whole buffer.
                // The loop relies on length being a multiple of 3.
                uint cnt = (uint)(length/3);
                for(int i = 2; cnt > 0; i+=3)
                {
                    dstPixelData[i - 2] = m_pixelData[i];
                    dstPixelData[i - 1] = m_pixelData[i - 1];
                    dstPixelData[i] = m_pixelData[i - 2];
                    cnt--;
                }

                m_pixelData = dstPixelData;
                m_pixelFormat = PixelFormats.Rgb24;
            }
            


            // Indexed8 bytes are copied as they are into three bytes each, so the palette is never
            // applied. For example, index 7 becomes 7,7,7.
            if(m_pixelFormat == PixelFormats.Indexed8)
            {
                // This expanded buffer is used only for the watermark check. m_pixelData keeps the
                // one-byte-per-pixel data, which is relabelled below as Gray8.
                dstPixelData = new byte[length*3];

                int i = 0;
                int j = 0;
                while(i < length) 
                {
                    dstPixelData[j] = m_pixelData[i];
                    dstPixelData[j+1] = m_pixelData[i];
                    dstPixelData[j+2] = m_pixelData[i];
                    j += 3; i += 1;
                }

                m_pixelFormat = PixelFormats.Gray8;
            }

            // For Indexed8 sources the checksum covers the tripled buffer. For all other formats
            // it covers m_pixelData.
            String generatedWaterMark = CalculateWatermark(dstPixelData);

            // Without an ImageUniqueID the image is never valid, and the half-size check is
            // skipped.
            if ( originalWaterMark == null)
            {
                m_validRendarioImage = false;
            }
            else
            {
                m_validRendarioImage = (generatedWaterMark == originalWaterMark);

                // If not full size, check watermark from half-sized image -- for
                // backwards compatibility
                if (!m_validRendarioImage)
                {
                    // Falls back to the half-size watermark when the full-size one does not match.
                    // The row stride of the source is passed in.
                    generatedWaterMark = CalculateHalfWatermark(dstPixelData, m_width, m_height, stride);
                }

                // This repeats the comparison for whichever watermark was computed last. When the
                // first one matched it was not replaced, so the result stays true.
                m_validRendarioImage = (generatedWaterMark == originalWaterMark);
            }

            // Read the Rendario-specific private metadata
            m_rendarioXlPrivateData = ReadRendarioSpecificMetadata(sourceMetadata, Tag34680);
            m_rendarioXpPrivateData = ReadRendarioSpecificMetadata(sourceMetadata, Tag34681);
            m_rendarioXtPrivateData = ReadRendarioSpecificMetadata(sourceMetadata, Tag34682);
            m_rendarioXmlPrivateData = ReadRendarioSpecificMetadata(sourceMetadata, Tag34683);
        }

        /// <summary>
        /// Saves a Rendario-specific Tiff image to the given stream.
        /// </summary>
        /// <param name="stream"></param>
        public void Save(Stream stream)
        {
            // Encoder
            TiffBitmapEncoder encoder = new TiffBitmapEncoder();

            // Destination

            int stride = (m_width * m_pixelFormat.BitsPerPixel / 8);

            BitmapSource bmp = BitmapSource.Create(
            m_width, 
            m_height, 
            100, 
            100, 
            m_pixelFormat, 
            null, 
            m_pixelData,
            stride);
            
            // Create metadata block; insert Rendario-specific data in the meta-data marked 'ImageUniqueId'
            BitmapMetadata metadata =
                new BitmapMetadata("tiff");
            ReadOnlyCollection<ColorContext> colorContextCollection
                = new ReadOnlyCollection<ColorContext>(new List<ColorContext>());

            // Create uncompressed, complete frame Tiff image
            BitmapFrame destination =
                BitmapFrame.Create(
                bmp,
                null,
                metadata,
                colorContextCollection);

            // Add frame to encoder
            encoder.Frames.Add(destination);

            // Calculate watermark
            String waterMark = CalculateWatermark(m_pixelData);

            // Adds the EXIF sub-IFD (pointer tag 34665) before writing a tag inside it.
            if(!metadata.ContainsQuery(EXIFTAG_IMAGEUNIQUEID))
            {
                BitmapMetadata exifContainer = new BitmapMetadata("exif");
                metadata.SetQuery("/ifd/{ushort=34665}", exifContainer);
            }

            // On save the watermark is computed from m_pixelData, which after loading is in Rgb24
            // or Gray8 layout, so it matches what the constructor checks for those formats.
            metadata.SetQuery(EXIFTAG_IMAGEUNIQUEID, waterMark);

            // add private tags

            WriteRendarioSpecificMetadata(metadata, Tag34680, m_rendarioXlPrivateData);
            // Each tag is written only when its value is non-null. A null value removes any
            // existing entry.
            WriteRendarioSpecificMetadata(metadata, Tag34681, m_rendarioXpPrivateData);
            WriteRendarioSpecificMetadata(metadata, Tag34682, m_rendarioXtPrivateData);
            WriteRendarioSpecificMetadata(metadata, Tag34683, m_rendarioXmlPrivateData);

            // Save the TIFF
            encoder.Save(stream);
        }

        #region private functions

        // Reads a certain type of XML-encoded Rendario-specific metadata.  
        private string ReadRendarioSpecificMetadata(BitmapMetadata metadata, string tag)
        {
            // Read Rendario-specific meta-data stored in private IFD feature tag.
            // The tag is defined as an integer in the range 0-65535, matching 
            // the normal range for an IFD directory item.
             
            return metadata.GetQuery(
                    "/ifd/{ushort=" + tag + "}") as String;
        }

        /// <summary>
        /// Sets the private IFD tag when value is non-null, and otherwise removes it if present. An
        /// empty string is still written.
        /// </summary>
        private void WriteRendarioSpecificMetadata(
            BitmapMetadata metadata,
            String tag,
            String value)
        {
            // Write XML-encoded Rendario-specific metadata.  
            // Only write if the string is non-null, and remove any existing metadata if the
            // new value is null.

            // Write Rendario-specific meta-data stored in private IFD feature tag.
            // The tag is defined as an integer in the range 0-65535, matching 
            // the normal range for an IFD directory item.

            String s = "/ifd/{ushort=" + tag + "}";

            if (value != null)
            {
                metadata.SetQuery(s, value);
            }
            else if (metadata.ContainsQuery(s))
            {
                metadata.RemoveQuery(s);                    // remove property if new value is empty
            }
        }

        /// <summary>
        /// Returns the watermark of the given pixels.
        /// </summary>
        private String CalculateWatermark(Byte[] data)
        {
            return Watermark.Calculate(data);
        }

        /// <summary>
        /// Returns the watermark of the given pixels at half size, as older files have it. The
        /// stride is not used: an Indexed8 image hands on its indices tripled with the source's
        /// one-byte stride, so the rows are taken from the data.
        /// </summary>
        private String CalculateHalfWatermark(Byte[] data, int width, int height, int stride)
        {
            return Watermark.CalculateHalf(data, width, height);
        }

        /// <summary>
        /// Strings for the various Rendario private TAGS with the public Tiff
        /// </summary>
        const string Tag34680 = "34680";
        const string Tag34681 = "34681";
        const string Tag34682 = "34682";
        const string Tag34683 = "34683";

        #endregion

        /// <summary>
        /// Path to the EXIF ImageUniqueID tag (42016) inside the EXIF sub-IFD (34665).
        /// </summary>
        static String EXIFTAG_IMAGEUNIQUEID = "/ifd/{ushort=34665}/{ushort=42016}";

        #region Properties

        public String RendarioXlPrivateData
        {
            get 
            {
                return m_rendarioXlPrivateData;
            }

            set
            {
                m_rendarioXlPrivateData = value;
            }
        }

        public String RendarioXpPrivateData
        {
            get 
            {
                return m_rendarioXpPrivateData;
            }

            set
            {
                m_rendarioXpPrivateData = value;
            }
        }
        public String RendarioXtPrivateData
        {
            get 
            {
                return m_rendarioXtPrivateData;
            }

            set
            {
                m_rendarioXtPrivateData = value;
            }
        }
        public String RendarioXmlPrivateData
        {
            get 
            {
                return m_rendarioXmlPrivateData;
            }

            set
            {
                m_rendarioXmlPrivateData = value;
            }
        }
        public Boolean IsValidRendarioImage
        {
            get
            {
                return m_validRendarioImage;
            }
        }

        /// <summary>
        /// Returns the internal array itself, so changes made by a caller alter what Save writes.
        /// </summary>
        public Byte[] PixelData
        {
            get
            {
                return m_pixelData;
            }
        }

        /// <summary>
        /// The Format, Width and Height setters are not checked against PixelData. Save derives the
        /// stride from them, so they must match the buffer length.
        /// </summary>
        public PixelFormat Format
        {
            get
            {
                return m_pixelFormat;
            }
            set
            {
                m_pixelFormat = value;
            }
        }

        public int Width
        {
            get
            {
                return m_width;
            }
            set
            {
                m_width = value;
            }
        }
        public int Height
        {
            get
            {
                return m_height;
            }
            set
            {
                m_height = value;
            }
        }
        // Store the public metadata to which the Rendario specific metadata will be added.
        private int m_width;        // Source image width and height in pixels
        private int m_height;
        private Byte[] m_pixelData;
        private PixelFormat m_pixelFormat;

        // Store the rendario-specific private metadata
        private String m_rendarioXlPrivateData;
        private String m_rendarioXpPrivateData;
        private String m_rendarioXtPrivateData;
        private String m_rendarioXmlPrivateData;

        // calculated if image file was valid
        private Boolean m_validRendarioImage;

        #endregion

    }
}
