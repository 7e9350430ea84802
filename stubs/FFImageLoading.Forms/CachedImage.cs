// Stand-in for FFImageLoading.Forms: CachedImage shows its Source as a plain Forms Image does.
namespace FFImageLoading.Forms
{
    public class CachedImage : Xamarin.Forms.Image
    {
        public bool DownsampleToViewSize { get; set; }
    }
}
