/*
 * Shows a full-screen camera preview, takes one picture and hands its JPEG bytes plus a rotation
 * in degrees to the TaskCompletionSource that Platform.TakePhoto keeps in
 * Platform.photoTakingTask. OnStart opens the camera through startCamera only while that task
 * exists. startCamera configures the camera and inserts a CameraPreview, which starts the preview
 * once its surface exists and resizes the frame to the preview's aspect ratio. A tap on the
 * capture button requests a JPEG, and OnPictureTaken closes the activity and completes the task;
 * Back completes it with null instead. OnStop releases the camera and clears the frame, so every
 * OnStart builds a fresh camera and preview.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Util;
using System;
using Android.Graphics;
using Android.Views;
using Android.Hardware;
using System.Linq;

namespace NorneVia.Platform
{
    using Camera = Android.Hardware.Camera;

    [Activity(Label = "CameraActivity")]
    public class CameraActivity : Android.App.Activity, Android.Hardware.Camera.IPictureCallback
    {


        /// <summary>
        /// The open camera, or null before startCamera runs and after OnStop; OnStop tests it to
        /// know whether there is anything to release.
        /// </summary>
        private Camera camera;
        private CameraPreview preview;
        private FrameLayout previewFrame;

        /// <summary>
        /// Degrees chosen in startCamera from the display rotation; used for the preview
        /// orientation and the preview aspect ratio, and sent with the JPEG so Platform rotates the
        /// decoded bitmap by the same amount.
        /// </summary>
        private int rotation;

        /// <summary>
        /// Set by the first tap on the capture button, so a quick second tap takes no second
        /// picture; cleared when the camera is opened again.
        /// </summary>
        private bool takingPicture;

        /// <summary>
        /// Surface that shows the live preview of the camera it is given and sizes the shared
        /// preview frame to match; it keeps its own copies of camera, frame and rotation taken at
        /// construction.
        /// </summary>
        class CameraPreview : SurfaceView, ISurfaceHolderCallback
        {
            private ISurfaceHolder holder;
            private Camera camera;
            private FrameLayout previewFrame;
            private int rotation;

            public CameraPreview(Android.Content.Context context, Camera camera, FrameLayout previewFrame, int rotation) : base(context)
            {
                this.camera = camera;
                this.previewFrame = previewFrame;
                this.rotation = rotation;
                this.holder = Holder;
                // Registering this view as the holder's callback is what makes the Surface methods
                // below run.
                holder.AddCallback(this);
                holder.SetType(SurfaceType.PushBuffers);
            }



            /// <summary>
            /// The preview can only be attached once the surface exists, so it starts here;
            /// failures are only logged.
            /// </summary>
            public void SurfaceCreated(ISurfaceHolder holder)
            {
                try
                {
                    camera.SetPreviewDisplay(holder);
                    camera.StartPreview();
                }
                catch (Exception e)
                {
                    Log.Error("CameraActivity", "Error setting camera preview: " + e.ToString());
                }
            }

            public void SurfaceChanged(ISurfaceHolder holder, [Android.Runtime.GeneratedEnum] Format format, int width, int height)
            {
                try
                {
                    var previewSize = camera.GetParameters().PreviewSize;

                    // Width over height of the camera's preview size, inverted when the display is
                    // turned a quarter: 1920x1080 gives 1.78, and at rotation 90 it becomes
                    // 0.5625.
                    var previewRatio = ((float)previewSize.Width) / previewSize.Height;
                    if (rotation == 90 || rotation == 270)
                        previewRatio = 1.0f / previewRatio;

                    RelativeLayout.LayoutParams layoutParams;
                    // Fits the preview inside the frame: a frame relatively wider than the preview
                    // keeps its height and narrows, otherwise it keeps its width and shortens.
                    // With ratio 0.5625, a 1200x1920 frame (0.625) becomes 1080x1920, and a
                    // 1080x2400 frame (0.45) becomes 1080x1920 too.
                    if (((float)previewFrame.Width) / previewFrame.Height > previewRatio)
                        layoutParams = new RelativeLayout.LayoutParams((int)(previewFrame.Height * previewRatio), previewFrame.Height);
                    else
                        layoutParams = new RelativeLayout.LayoutParams(previewFrame.Width, (int)(previewFrame.Width / previewRatio));
                    // The center rules put the resized frame in the middle of its RelativeLayout
                    // parent, leaving bars on the unused sides.
                    layoutParams.AddRule(LayoutRules.CenterHorizontal);
                    layoutParams.AddRule(LayoutRules.CenterVertical);
                    previewFrame.LayoutParameters = layoutParams;
                }
                catch (Exception e)
                {
                    Log.Error("CameraActivity", "Error changing camera surface: " + e.ToString());
                }
            }

            public void SurfaceDestroyed(ISurfaceHolder holder)
            {
                // Nothing is done once the holder has no surface; otherwise the preview is
                // stopped, with any failure ignored, then attached to this holder again and
                // restarted, with failures there only logged.
                if (this.holder.Surface == null)
                    return;

                try
                {
                    camera.StopPreview();
                }
                catch (Exception)
                {
                    // Do nothing; can't stop a non-existent preview
                }

                try
                {
                    camera.SetPreviewDisplay(this.holder);
                    camera.StartPreview();
                }
                catch (Exception e)
                {
                    Log.Error("CameraActivity", "Error starting camera preview: " + e.ToString());
                }
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            this.RequestWindowFeature(WindowFeatures.NoTitle);                                          // Take way the title bar
            this.Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);         // Make this activity fullscreen

            // Set our view from the layout resource
            SetContentView(Resource.Layout.activity_camera);


            var takePhotoButton = FindViewById<Button>(Resource.Id.take_photo_button);
            takePhotoButton.Click += TakePhotoButton_Click;
        }

        /// <summary>
        /// Opens and configures the camera for the current display orientation; it runs on every
        /// OnStart and needs the layout set in OnCreate, because it looks up the preview frame.
        /// </summary>
        void startCamera()
        {
            // Choose appropriate rotation
            rotation = 0;
            // A display in its natural orientation (Rotation0) gets 90 degrees and Rotation90 gets
            // 0; any value not listed keeps the 0 set above.
            switch (WindowManager.DefaultDisplay.Rotation)
            {
                case SurfaceOrientation.Rotation0:
                    rotation = 90;
                    break;
                case SurfaceOrientation.Rotation90:
                    rotation = 0;
                    break;
                case SurfaceOrientation.Rotation180:
                    rotation = 270;
                    break;
                case SurfaceOrientation.Rotation270:
                    rotation = 180;
                    break;
            }

            camera = Camera.Open();
            takingPicture = false;
            var parameters = camera.GetParameters();
            // Ascending order by area and then Last picks the largest picture size; among equal
            // areas the one listed last wins, and an empty list would throw.
            var maxResolution = parameters.SupportedPictureSizes.OrderBy(p => p.Width * p.Height).Last();
            // Continuous autofocus is set only when the camera lists it; otherwise the camera's
            // default focus mode stays.
            if (parameters.SupportedFocusModes.Contains("continuous-picture"))
                parameters.FocusMode = "continuous-picture";
            parameters.SetPictureSize(maxResolution.Width, maxResolution.Height);
            // The changed parameters take effect only once written back here.
            camera.SetParameters(parameters);

            camera.SetDisplayOrientation(rotation);

            previewFrame = FindViewById<FrameLayout>(Resource.Id.camera_preview);
            // Each call adds a new preview to the frame; OnStop's RemoveAllViews takes it out
            // again, so previews do not stack up across restarts.
            preview = new CameraPreview(this, camera, previewFrame, rotation);
            previewFrame.AddView(preview);
        }

        /// <summary>
        /// Releases the camera whenever the screen is hidden so other apps can open it; startCamera
        /// reopens it on the next OnStart. When OnStart closed the screen without opening the
        /// camera there is nothing to release.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            if (camera == null)
                return;

            camera.StopPreview();
            camera.Release();
            camera.Dispose();
            camera = null;

            previewFrame.RemoveAllViews();
        }

        protected override void OnStart()
        {
            base.OnStart();

            // With no pending request the activity closes at once and never opens the camera.
            if (Platform.photoTakingTask == null)
            {
                Finish();
                return;
            }

            startCamera();
        }

        public override void OnBackPressed()
        {
            Finish();
            // Completes the pending request with null, which TakePhoto passes on as a null Photo.
            Platform.photoTakingTask.SetResult(null);
            base.OnBackPressed();
        }

        async void TakePhotoButton_Click(object sender, EventArgs e)
        {
            if (takingPicture)
                return;
            takingPicture = true;
            // Only the JPEG callback is supplied, so the picture arrives in OnPictureTaken as
            // compressed bytes.
            camera.TakePicture(null, null, null, this);
        }

        public void OnPictureTaken(byte[] data, Camera camera)
        {
            Finish();
            // The rotation sent is the one chosen when the camera was last opened; the camera
            // itself is released by OnStop as the activity closes.
            Platform.photoTakingTask.SetResult(new Tuple<byte[], int>(data, rotation));
        }
    }
}
