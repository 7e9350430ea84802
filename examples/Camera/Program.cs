// Example: the camera library on the Android stand-in. The sensor sees ANDROID_CAMERA_IMAGE; the
// button of the camera screen is pressed as a finger would. Writes photo.jpg and thumbnail.jpg.
using System;
using System.IO;
using System.Threading;
using Android.App;
using Android.OS;
using NorneVia;

static class CameraExample
{
    static void Main()
    {
        var options = new CameraOptions { MaxResolution = 1600, ThumbnailResolution = 200, jpegQualityPercentage = 85 };
        var taking = Looper.MainLooper.Send(() => NorneVia.Camera.TakePhoto(options));
        while (!(Looper.MainLooper.Send(() => Activity.InFront) is NorneVia.Platform.CameraActivity))
            Thread.Sleep(50);
        Looper.MainLooper.Send(() => Activity.InFront.FindViewById<Android.Widget.Button>(NorneVia.Platform.Resource.Id.take_photo_button).PerformClick());
        var photo = taking.Result;
        File.WriteAllBytes("photo.jpg", photo.data);
        File.WriteAllBytes("thumbnail.jpg", photo.thumbnailData);
        Console.WriteLine($"photo.jpg {photo.width}x{photo.height}, thumbnail.jpg {photo.thumbnailWidth}x{photo.thumbnailHeight}");
    }
}
