// Stand-in for the camera of a device (Mono.Android): the sensor sees the JPEG named by
// ANDROID_CAMERA_IMAGE, and a picture hands on that image's bytes.
using System;
using System.Collections.Generic;
using System.IO;
using Android.OS;
using Android.Views;
using SkiaSharp;

namespace Android.Hardware
{
    public class Camera : IDisposable
    {
        readonly byte[] sensorJpeg;
        readonly Parameters parameters;
        bool released;

        Camera(byte[] sensorJpeg, int width, int height)
        {
            this.sensorJpeg = sensorJpeg;
            parameters = new Parameters(width, height);
        }

        public static Camera Open()
        {
            var path = System.Environment.GetEnvironmentVariable("ANDROID_CAMERA_IMAGE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new Java.Lang.RuntimeException("Fail to connect to camera service");
            var jpeg = File.ReadAllBytes(path);
            using (var codec = SKCodec.Create(new MemoryStream(jpeg)))
                return new Camera(jpeg, codec.Info.Width, codec.Info.Height);
        }

        void CheckOpen()
        {
            if (released) throw new Java.Lang.RuntimeException("Camera is being used after Camera.release() was called");
        }

        public Parameters GetParameters()
        {
            CheckOpen();
            // Android returns a fresh copy of the parameters on each call, and changes take effect
            // only through SetParameters. Here every call returns the same object, so changes to
            // it apply at once and SetParameters ignores its argument.
            return parameters;
        }

        public void SetParameters(Parameters p) => CheckOpen();
        public void SetDisplayOrientation(int degrees) => CheckOpen();
        public void SetPreviewDisplay(ISurfaceHolder holder) => CheckOpen();
        public void StartPreview() => CheckOpen();
        public void StopPreview() => CheckOpen();
        public void Release() => released = true;
        public void Dispose() => released = true;

        /// <summary>Hands the sensor's JPEG to the jpeg callback on the main thread.</summary>
        public void TakePicture(IShutterCallback shutter, IPictureCallback raw, IPictureCallback postview, IPictureCallback jpeg)
        {
            // Only the jpeg callback is called, and it gets the sensor's JPEG whatever picture
            // size was set. Android also calls a given shutter callback and fails when no preview
            // is running, which this stub does not check.
            CheckOpen();
            Looper.MainLooper.Post(() => jpeg?.OnPictureTaken(sensorJpeg, this));
        }

        public interface IShutterCallback { void OnShutter(); }

        public interface IPictureCallback { void OnPictureTaken(byte[] data, Camera camera); }

        public class Size
        {
            public Size(int width, int height) { Width = width; Height = height; }
            public int Width { get; }
            public int Height { get; }
        }

        public class Parameters
        {
            internal Parameters(int width, int height)
            {
                SupportedPictureSizes = new List<Size> { new Size(width, height) };
                PictureSize = SupportedPictureSizes[0];
                PreviewSize = new Size(640, 640 * height / width);
            }

            public IList<Size> SupportedPictureSizes { get; }
            public IList<string> SupportedFocusModes { get; } = new List<string> { "auto", "continuous-picture" };
            public string FocusMode { get; set; } = "auto";
            public Size PictureSize { get; private set; }
            public Size PreviewSize { get; }
            public void SetPictureSize(int width, int height) => PictureSize = new Size(width, height);
        }
    }
}

namespace Java.Lang
{
    public class RuntimeException : System.Exception
    {
        public RuntimeException(string message) : base(message) { }
    }
}
