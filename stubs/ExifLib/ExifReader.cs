// Stand-in for ExifLib: reads a JPEG's size and EXIF orientation, handing on to MetadataExtractor.
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace ExifLib
{
    public enum ExifOrientation
    {
        Undefined = 0, TopLeft = 1, TopRight = 2, BottomRight = 3, BottomLeft = 4,
        LeftTop = 5, RightTop = 6, RightBottom = 7, LeftBottom = 8,
    }

    /// <summary>
    /// Keeps only size and orientation, whereas ExifLib's JpegInfo also carries fields such as
    /// camera make, model and thumbnail data.
    /// </summary>
    public class JpegInfo
    {
        public int Width;
        public int Height;
        public ExifOrientation Orientation;
    }

    public static class ExifReader
    {
        public static JpegInfo ReadJpeg(Stream stream)
        {
            var directories = JpegMetadataReader.ReadMetadata(stream);
            var info = new JpegInfo();
            var jpeg = directories.OfType<JpegDirectory>().FirstOrDefault();
            if (jpeg != null)
            {
                info.Width = jpeg.GetImageWidth();
                info.Height = jpeg.GetImageHeight();
            }
            var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            if (ifd0 != null && ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out int orientation))
                info.Orientation = (ExifOrientation)orientation;
            return info;
        }
    }
}
