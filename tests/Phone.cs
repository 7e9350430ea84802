/*
 * Gives the test process one shared device: a storage directory under the temp folder, a way to
 * run code on the main looper and poll a condition there, and JPEG files written into that
 * directory. The static constructor creates the directory and exports its path before any member
 * is used. Test parallelization is off for the assembly, so tests use this state one at a time.
 */
using System;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// A fresh GUID makes the directory unique to each test process, so separate runs never
        /// share files.
        /// </summary>
        public static readonly string FilesDir = Path.Combine(Path.GetTempPath(), "obs-tests", "device-" + Guid.NewGuid().ToString("N"));

        static Phone()
        {
            Directory.CreateDirectory(FilesDir);
            System.Environment.SetEnvironmentVariable("ANDROID_FILES_DIR", FilesDir);
        }

        /// <summary>
        /// Has no body, but calling it still runs the static constructor first, so the directory
        /// and ANDROID_FILES_DIR exist before the caller goes on.
        /// </summary>
        public static void Init() { }

        public static T OnMain<T>(Func<T> f) => Looper.MainLooper.Send(f);

        public static void OnMain(Action a) => Looper.MainLooper.Send(a);

        public static void Until(Func<bool> condition, int seconds = 20, string what = "condition")
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the deadline, so one that already holds returns
            // without sleeping; with 20 seconds and 50 ms pauses it is tried about 400 times
            // before the TimeoutException.
            while (!OnMain(condition))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>A JPEG of the given size, written to a new file.</summary>
        public static string Jpeg(int width, int height)
        {
            using var bmp = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(bmp))
            {
                canvas.Clear(SKColors.SkyBlue);
                // Integer halves mark the top-left quarter in red, e.g. 800 by 600 gives a 400 by
                // 300 rectangle.
                canvas.DrawRect(0, 0, width / 2, height / 2, new SKPaint { Color = SKColors.Red });
            }
            var path = Path.Combine(FilesDir, Guid.NewGuid().ToString("N") + ".jpg");
            using (var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 90)) File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        /// <summary>A JPEG whose EXIF orientation tag (in an APP1 segment after SOI) is given.</summary>
        public static string JpegWithOrientation(int width, int height, short orientation)
        {
            var path = Jpeg(width, height);
            var jpeg = File.ReadAllBytes(path);
            byte[] app1 = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
                (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, (byte)orientation, 0, 0, 0, 0, 0, 0 };
            // The table is spliced in right after the first two bytes and the file is rewritten at
            // the same path; the cast keeps only the low byte of the orientation.
            File.WriteAllBytes(path, jpeg.Take(2).Concat(app1).Concat(jpeg.Skip(2)).ToArray());
            return path;
        }

        public static (int width, int height) Size(byte[] jpeg)
        {
            using var bmp = SKBitmap.Decode(jpeg);
            return (bmp.Width, bmp.Height);
        }
    }
}
