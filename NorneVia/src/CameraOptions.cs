/*
 * Holds the settings passed to the platform's TakePhoto. The defaults are no resolution cap, no
 * thumbnail and a JPEG quality of 85.
 */
namespace NorneVia {
    public class CameraOptions
    {
        public CameraOptions()
        {
            this.MaxResolution = int.MaxValue;
            this.ThumbnailResolution = null;
            this.jpegQualityPercentage = 85;
        }

        #region Properties

        public int MaxResolution { get; set; }
        public int jpegQualityPercentage { get; set; }
        public int? ThumbnailResolution { get; set; }

        #endregion

    }
}
