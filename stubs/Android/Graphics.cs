// Stand-in for Android's graphics (Mono.Android): bitmaps, decoding, matrices and JPEG output,
// handed on to SkiaSharp. As on Android, decoding ignores the EXIF orientation.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Android.Graphics
{
    public enum Format { Unknown = 0, Rgba8888 = 1, Jpeg = 256 }

    public class Bitmap : IDisposable
    {
        internal SKBitmap Pixels;

        internal Bitmap(SKBitmap pixels) { Pixels = pixels; }

        public int Width => Pixels.Width;
        public int Height => Pixels.Height;

        public enum CompressFormat { Jpeg, Png, Webp }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var skFormat = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
            using (var data = Pixels.Encode(skFormat, quality))
            {
                if (data == null) return false;
                data.SaveTo(stream);
                return true;
            }
        }

        public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream) => Task.Run(() => Compress(format, quality, stream));

        /// <summary>
        /// The part (x, y, width, height) of the source transformed by the matrix, in a bitmap
        /// just the size of its rounded bounds, as Android makes it.
        /// </summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            // Unlike Android, which throws IllegalArgumentException when x + width or y + height
            // passes the source's edge, this stub checks no range. It also always draws a new
            // bitmap, where Android hands back the source itself when an immutable source is asked
            // for whole with no matrix or an identity one.
            var matrix = m?.Value ?? SKMatrix.Identity;
            var bounds = matrix.MapRect(new SKRect(0, 0, width, height));
            var result = new SKBitmap((int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height));
            using (var canvas = new SKCanvas(result))
            using (var image = SKImage.FromBitmap(source.Pixels))
            using (var paint = new SKPaint { IsAntialias = filter })
            {
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.Concat(in matrix);
                var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest);
                canvas.DrawImage(image, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height), sampling, paint);
            }
            return new Bitmap(result);
        }

        public void Dispose() => Pixels?.Dispose();
    }

    public class Matrix
    {
        internal SKMatrix Value = SKMatrix.Identity;

        public bool PostRotate(float degrees)
        {
            Value = Value.PostConcat(SKMatrix.CreateRotationDegrees(degrees));
            return true;
        }

        public bool PostScale(float sx, float sy)
        {
            Value = Value.PostConcat(SKMatrix.CreateScale(sx, sy));
            return true;
        }
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public bool InPurgeable { get; set; }
            public bool InInputShareable { get; set; }
            public bool InScaled { get; set; } = true;
            /// <summary>Decodes at 1/n of each side, n rounded down to a power of two.</summary>
            public int InSampleSize { get; set; }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);

        /// <summary>Null when the data is no image, as on Android.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options options)
        {
            var decoded = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
            if (decoded == null) return null;
            int sample = 1;
            while (sample * 2 <= (options?.InSampleSize ?? 1)) sample *= 2;
            if (sample == 1) return new Bitmap(decoded);
            var smaller = decoded.Resize(new SKImageInfo(Math.Max(1, decoded.Width / sample), Math.Max(1, decoded.Height / sample)), new SKSamplingOptions(SKFilterMode.Linear));
            decoded.Dispose();
            return new Bitmap(smaller);
        }

        public static Bitmap DecodeFile(string pathName)
        {
            if (!File.Exists(pathName)) return null;
            var bytes = File.ReadAllBytes(pathName);
            return DecodeByteArray(bytes, 0, bytes.Length);
        }

        public static Task<Bitmap> DecodeFileAsync(string pathName) => Task.Run(() => DecodeFile(pathName));
    }
}
