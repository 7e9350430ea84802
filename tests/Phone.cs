using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using SkiaSharp;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Observations.Tests
{
    /// <summary>The one device of the test process: its storage, its main thread, and a finger.</summary>
    public static class Phone
    {
        public static readonly string FilesDir = Path.Combine(Path.GetTempPath(), "obs-tests", "device-" + Guid.NewGuid().ToString("N"));

        static Phone()
        {
            Directory.CreateDirectory(FilesDir);
            System.Environment.SetEnvironmentVariable("ANDROID_FILES_DIR", FilesDir);
        }

        public static void Init() { }

        public static T OnMain<T>(Func<T> f) => Looper.MainLooper.Send(f);

        public static void OnMain(Action a) => Looper.MainLooper.Send(a);

        public static void Until(Func<bool> condition, int seconds = 20, string what = "condition")
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!OnMain(condition))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>A JPEG of the given size, written to a temp file; an orientation tag if given.</summary>
        public static string Jpeg(int width, int height, string name = null)
        {
            using var bmp = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(bmp))
            {
                canvas.Clear(SKColors.SkyBlue);
                canvas.DrawRect(0, 0, width / 2, height / 2, new SKPaint { Color = SKColors.Red });
            }
            var path = Path.Combine(Path.GetTempPath(), "obs-tests", (name ?? Guid.NewGuid().ToString("N")) + ".jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 90)) File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        public static (int width, int height) Size(byte[] jpeg)
        {
            using var bmp = SKBitmap.Decode(jpeg);
            return (bmp.Width, bmp.Height);
        }
    }
}
