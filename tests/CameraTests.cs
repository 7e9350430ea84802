/*
 * Drives the platform camera screen from end to end. Each test starts a photo on the main thread,
 * then presses a button or back on the camera activity. It checks the resulting Photo against the
 * 4000 by 3000 image the constructor plants for the camera. OpenCamera hands back the pending task
 * only once the camera activity is in front, so the clicks that follow land on it.
 */
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Widget;
using NorneVia;
using NorneVia.Platform;
using Xunit;

namespace Observations.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the same planted
        /// image.
        /// </summary>
        public CameraTests() => System.Environment.SetEnvironmentVariable("ANDROID_CAMERA_IMAGE", Phone.Jpeg(4000, 3000));

        static Task<Photo> OpenCamera(CameraOptions options)
        {
            var photo = Phone.OnMain(() => NorneVia.Camera.TakePhoto(options));
            // Without this wait, the click or back press could reach an activity that is not the
            // camera screen yet, or one that is already finishing.
            Phone.Until(() => Activity.InFront is CameraActivity a && !a.IsFinishing, what: "the camera screen");
            return photo;
        }

        [Fact]
        public async Task TakePhotoScalesRotatesAndMakesAThumbnail()
        {
            // The 4000 by 3000 source comes back as 750 by 1000. The sides swap and the longer one
            // is capped at 1000, so 3000 × 1000/4000 = 750. The thumbnail cap of 200 gives 150 by
            // 200 the same way.
            var taking = OpenCamera(new CameraOptions { MaxResolution = 1000, ThumbnailResolution = 200, jpegQualityPercentage = 80 });
            Phone.OnMain(() => Activity.InFront.FindViewById<Button>(NorneVia.Platform.Resource.Id.take_photo_button).PerformClick());
            var photo = await taking;
            Assert.Equal((750, 1000), (photo.width, photo.height));
            Assert.Equal((750, 1000), Phone.Size(photo.data));
            Assert.Equal((150, 200), (photo.thumbnailWidth, photo.thumbnailHeight));
            Assert.Equal((150, 200), Phone.Size(photo.thumbnailData));
            Phone.Until(() => Activity.InFront == null, what: "the camera screen to close");

            var saved = Path.Combine(Phone.FilesDir, "saved.jpg");
            File.WriteAllBytes(saved, photo.data);
            // Reloading the saved data with 100 as the cap keeps the 3:4 shape, which gives 75 by
            // 100.
            var thumbnail = await new NorneVia.Platform.Platform().LoadThumbnailFromFile(saved, 100, 85);
            Assert.Equal((75, 100), Phone.Size(thumbnail));
        }

        [Fact]
        public async Task WithoutOptionsThePhotoKeepsItsSizeAndHasNoThumbnail()
        {
            var taking = OpenCamera(null);
            Phone.OnMain(() => Activity.InFront.FindViewById<Button>(NorneVia.Platform.Resource.Id.take_photo_button).PerformClick());
            var photo = await taking;
            // With no options the sides still swap, but nothing is scaled.
            Assert.Equal((3000, 4000), Phone.Size(photo.data));
            Assert.Null(photo.thumbnailData);
        }

        [Fact]
        public async Task BackCancels()
        {
            var taking = OpenCamera(new CameraOptions());
            Phone.OnMain(() => Activity.InFront.OnBackPressed());
            Assert.Null(await taking);
        }
    }
}
