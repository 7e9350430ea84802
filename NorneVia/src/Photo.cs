/*
 * Holds a captured image's bytes and size, plus a thumbnail's bytes and size.
 */
namespace NorneVia {
    public class Photo
    {
        #region Fields

        public byte[] data;
        public byte[] thumbnailData;

        public int width;
        public int height;

        public int thumbnailWidth;
        public int thumbnailHeight;

        #endregion

    }
}
