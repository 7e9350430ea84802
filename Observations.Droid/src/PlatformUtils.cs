/*
 * Android implementation of the shared platform interface, registered with the Xamarin.Forms
 * dependency service. It opens a SQLite database in the app's external files directory and runs an
 * init callback when the file is new or empty. It also returns fixed theme and path values, and it
 * shrinks JPEG photos by reading EXIF orientation, downsampling during decode, then rotating,
 * scaling and recompressing.
 */
using System;
using System.IO;
using BraraVo;
using Android.Graphics;
using ExifLib;
using static BBUtility;

[assembly: Xamarin.Forms.Dependency(typeof(Observations.Droid.PlatformUtils))]

namespace Observations.Droid
{
    class PlatformUtils : IPlatformUtils
    {
        public SQLite.SQLiteConnection GetDatabaseConnection(string dbFileName, Action<SQLite.SQLiteConnection> dbInitFunc)
        {
            var path = Path.Combine(Android.App.Application.Context.GetExternalFilesDir(null).Path, dbFileName);

            // check to see if file exists
            bool initDB = false;
            // A missing file and a zero-length file both count as fresh, so an existing non-empty
            // database is never re-initialized.
            if (!System.IO.File.Exists(path))
            {
                initDB = true;
            }
            else if (new FileInfo(path).Length == 0)
            {
                initDB = true;
            }

            // The connection is opened before initialization so the callback gets a live
            // connection. The true argument makes SQLite-net store DateTime values as ticks.
            var conn = new SQLite.SQLiteConnection(path, true);

            // initalize tables in new DB file
            if (initDB && dbInitFunc != null)
            {
                dbInitFunc(conn);
            }

            return conn;
        }

        public bool UsingDarkTheme() => false;

        public string GetDocumentsDirectory() => Android.OS.Environment.ExternalStorageDirectory.Path;

        public string GetLocalHTMLBaseURL() => @"file:///android_asset/";

        /// <summary>
        /// Resizes and compresses a jpeg photo
        /// </summary>
        /// <param name="jpegData">Data of the original photo</param>
        /// <param name="MaxSize">Maximum dimension of the resized photo in pixels</param>
        /// <param name="jpegQualityPercentage">Quality of jpeg compression</param>
        public byte[] ResizePhoto(byte[] jpegData, int MaxSize, float jpegQualityPercentage, int? exifOrientationOverride = null)
        {
            // This overload throws away the computed aspect ratio.
            return ResizePhoto(jpegData, MaxSize, jpegQualityPercentage, out float _, exifOrientationOverride);
        }

        public byte[] ResizePhoto(byte[] jpegData, int MaxSize, float jpegQualityPercentage, out float calculatedAspect, int? exifOrientationOverride = null)
        {
            JpegInfo pictureMetadata = ExifReader.ReadJpeg(new System.IO.MemoryStream(jpegData));
            float RotateAngle = 0;
            // A caller-supplied orientation takes precedence over the EXIF value. Any value
            // without a case leaves the angle at 0.
            switch (exifOrientationOverride ?? (int)pictureMetadata.Orientation)//1 normal, 6 rotated clockwise 90, 3 rotated 180, 8 rotated clockwise 270
            {
                case (int)Orientation.Normal:
                    RotateAngle = 0;
                    break;
                case (int)Orientation.Rotate90:
                    RotateAngle = 90;
                    break;
                case (int)Orientation.Rotate180:
                    RotateAngle = 180;
                    break;
                case (int)Orientation.Rotate270:
                    RotateAngle = 270;
                    break;
            }

            // Integer division gives a coarse decode-time reduction. For example, a 4000x3000
            // photo with MaxSize 1000 gives 4, which decodes to roughly 1000x750 before the exact
            // scaling below.
            BitmapFactory.Options options = new BitmapFactory.Options()
            {
                InPurgeable = true,
                InInputShareable = true,
                InScaled = false,
                InSampleSize = Math.Max(pictureMetadata.Width, pictureMetadata.Height) / MaxSize,
            };

            using (Bitmap resized = BitmapFactory.DecodeByteArray(jpegData, 0, jpegData.Length, options))
            {
                // calculate new dimensions and scales
                var dims = Utils.CalculateThumbnailDimensions(MaxSize, resized.Width, resized.Height);
                // The factor comes from the width ratio of the unrotated bitmap and is applied to
                // both axes, which keeps the aspect ratio.
                var scale = (float)dims.Item1 / resized.Width;

                // rotation and scaling calculation
                Matrix matrix = new Matrix();
                matrix.PostRotate(RotateAngle);
                matrix.PostScale(scale, scale);
                // Passing true enables filtering, which smooths the result of the rotation and
                // scaling.
                using (Bitmap rotatedResized = Bitmap.CreateBitmap(resized, 0, 0, resized.Width, resized.Height, matrix, true))
                {
                    // save jpeg -> byte array as return value
                    MemoryStream resizedJpegData = new MemoryStream();
                    // The cast truncates the quality, so 85.9 becomes 85.
                    rotatedResized.Compress(Bitmap.CompressFormat.Jpeg, (int)jpegQualityPercentage, resizedJpegData);
                    // The aspect ratio is measured after rotation, so a 1000x750 image rotated 90
                    // degrees reports 0.75.
                    calculatedAspect = (float)rotatedResized.Width / rotatedResized.Height;
                    return resizedJpegData.ToArray();
                }
            }
        }
    }
}
