/*
 * Provides the camera platform: TakePhoto stores a fresh TaskCompletionSource in a static field,
 * launches CameraActivity and waits for the JPEG and rotation it reports, with null meaning no
 * photo. The JPEG is decoded on a worker thread, then two parallel tasks rotate, scale and
 * re-encode it, one at full size and one as an optional thumbnail, filling separate fields of one
 * Photo. LoadThumbnailFromFile scales a stored image the same way but without rotation.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Android.Content;
using Android.Graphics;


namespace NorneVia.Platform
{
    public class Platform : ICameraPlatform
    {
        /// <summary>
        /// Shared with CameraActivity, which completes it; each TakePhoto call replaces it, so the
        /// activity completes whichever source is current at that moment.
        /// </summary>
        internal static TaskCompletionSource<Tuple<byte[], int>> photoTakingTask; // byte[]: jpeg data, int: rotation

        async public Task<Photo> TakePhoto(CameraOptions options)
        {
            photoTakingTask = new TaskCompletionSource<Tuple<byte[], int>>();

            var cameraIntent = new Intent(Android.App.Application.Context, typeof(CameraActivity));
            // Needed because the activity is started from the application context rather than from
            // another activity.
            cameraIntent.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(cameraIntent);

            var rotJpg = await photoTakingTask.Task;
            if (rotJpg == null)
                return null;
            var jpegData = rotJpg.Item1;
            var rotation = rotJpg.Item2;

            Bitmap bmp = null;
            // Load the jpeg
            await Task.Run(() =>
            {
                bmp = BitmapFactory.DecodeByteArray(jpegData, 0, jpegData.Length);
            });

            var photo = new Photo();

            // Resize and rotate the photo + save it as a jpeg
            var saveLargeTask = Task.Run(() =>
            {
                var newDim = Utils.calculateNewDimensions(options.MaxResolution, bmp.Width, bmp.Height);

                // The factor comes from the width alone and is applied to both axes, keeping the
                // aspect ratio: a bitmap 4000 wide with a new width of 1000 gives 0.25.
                float resizeRatio = (float)newDim.Width / bmp.Width;

                var matrix = new Matrix();
                matrix.PostRotate(rotation);
                matrix.PostScale(resizeRatio, resizeRatio);
                var newBmp = Bitmap.CreateBitmap(bmp, 0, 0, bmp.Width, bmp.Height, matrix, true);

                var memStream = new MemoryStream();
                newBmp.Compress(Bitmap.CompressFormat.Jpeg, options.jpegQualityPercentage, memStream);

                photo.data = memStream.ToArray();
                // newDim describes the unrotated bitmap, so a quarter turn swaps the reported
                // sides: 4000x3000 scaled to 1000x750 and rotated 90 is reported as 750x1000.
                if (rotation == 0 || rotation == 180)
                {
                    photo.width = newDim.Width;
                    photo.height = newDim.Height;
                }
                else
                {
                    photo.width = newDim.Height;
                    photo.height = newDim.Width;
                }

                newBmp.Dispose();
            });

            // Resize and rotate the thumbnail + save it as a jpeg
            var saveThumbnailTask = Task.Run(() =>
            {
                if (options.ThumbnailResolution.HasValue)
                {
                    var newDim = Utils.calculateNewDimensions(options.ThumbnailResolution.Value, bmp.Width, bmp.Height);

                    float resizeRatio = (float)newDim.Width / bmp.Width;

                    var matrix = new Matrix();
                    matrix.PostRotate(rotation);
                    matrix.PostScale(resizeRatio, resizeRatio);
                    var newBmp = Bitmap.CreateBitmap(bmp, 0, 0, bmp.Width, bmp.Height, matrix, true);

                    var memStream = new MemoryStream();
                    newBmp.Compress(Bitmap.CompressFormat.Jpeg, options.jpegQualityPercentage, memStream);

                    photo.thumbnailData = memStream.ToArray();
                    if (rotation == 0 || rotation == 180)
                    {
                        photo.thumbnailWidth = newDim.Width;
                        photo.thumbnailHeight = newDim.Height;
                    }
                    else
                    {
                        photo.thumbnailWidth = newDim.Height;
                        photo.thumbnailHeight = newDim.Width;
                    }

                    newBmp.Dispose();
                }
                else
                {
                    // Without a thumbnail resolution the Photo carries no thumbnail data and a
                    // size of zero by zero.
                    photo.thumbnailData = null;
                    photo.thumbnailWidth = photo.thumbnailHeight = 0;
                }
            });

            // Wait for the resizing and saving tasks to complete
            await Task.WhenAll(saveLargeTask, saveThumbnailTask);

            // The source bitmap is freed only after both tasks are done, since both read from it.
            bmp.Dispose();

            return photo;
        }

        async public Task<byte[]> LoadThumbnailFromFile(string filePath, int thumbnailResolution, int jpegQuality)
        {
            // Loads and scales a stored image to the thumbnail resolution and re-encodes it at the
            // given quality; no rotation is applied, so the pixels keep their stored orientation.
            var bmp = await BitmapFactory.DecodeFileAsync(filePath);

            // Resize the saved photo
            var size = Utils.calculateNewDimensions(thumbnailResolution, bmp.Width, bmp.Height);
            float resizeRatio = (float)size.Width / bmp.Width;

            var matrix = new Matrix();
            matrix.PostScale(resizeRatio, resizeRatio);
            var newBmp = Bitmap.CreateBitmap(bmp, 0, 0, bmp.Width, bmp.Height, matrix, true);

            var memStream = new MemoryStream();
            await newBmp.CompressAsync(Bitmap.CompressFormat.Jpeg, jpegQuality, memStream);
            bmp.Dispose();
            newBmp.Dispose();
            return memStream.ToArray();
        }
    }
}
