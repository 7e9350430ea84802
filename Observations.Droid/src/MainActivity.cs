/*
 * Takes images shared to the app, and a project id, from an intent and gives them to the
 * Xamarin.Forms page on top of the navigation stack. OnCreate starts Forms and the App before
 * handling the launch intent, and OnNewIntent handles later shares that reach the running
 * activity. Each image is passed as a function that reads it, so no stream is opened until the
 * page calls it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using ExifLib;
using Xamarin.Forms;

namespace Observations.Droid
{
    /// <summary>
    /// SingleTop means a share that arrives while this activity is in front goes to OnNewIntent on
    /// the same instance instead of creating another.
    /// </summary>
    [Activity(Label = "Observations", Theme = "@style/MainTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    [IntentFilter(new[] { Intent.ActionSend, Intent.ActionSendMultiple }, Categories = new[] { "android.intent.category.DEFAULT" }, DataMimeType = "image/*")]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            global::Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
            // This must follow LoadApplication, because HandOn finds the page through
            // Application.Current.MainPage.
            HandOn(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            HandOn(intent);
        }

        /// <summary>
        /// Shared photos (EXTRA_STREAM of ACTION_SEND or ACTION_SEND_MULTIPLE) and a ProjectId
        /// extra go to the page in front.
        /// </summary>
        void HandOn(Intent intent)
        {
            if (intent == null)
                return;
            IEnumerable<IParcelable> streams = intent.Action == Intent.ActionSend ? new[] { intent.GetParcelableExtra(Intent.ExtraStream) }
                : intent.Action == Intent.ActionSendMultiple ? intent.GetParcelableArrayListExtra(Intent.ExtraStream) : null;
            // Anything in the stream extra that is not a Uri is dropped. An ACTION_SEND with no
            // stream gives a one-element array holding null, so images becomes an empty list
            // rather than null.
            var images = streams?.OfType<Android.Net.Uri>().Select(uri => (Func<Tuple<byte[], int>>)(() => ReadImage(uri))).ToList();
            // The default of -1 means only a supplied non-negative id reaches SetProject below,
            // and OrgListPage never receives it.
            int projectId = intent.GetIntExtra("ProjectId", -1);

            var page = (Xamarin.Forms.Application.Current.MainPage as NavigationPage)?.CurrentPage;
            if (page is OrgListPage orgList && images != null)
                orgList.SetLinkedImages(images);
            if (page is OrganisationPage organisation)
            {
                if (images != null)
                    organisation.SetLinkedImages(images);
                if (projectId >= 0)
                    organisation.SetProject(projectId);
            }
        }

        /// <summary>The image's bytes and its own EXIF orientation.</summary>
        Tuple<byte[], int> ReadImage(Android.Net.Uri uri)
        {
            var bytes = new MemoryStream();
            using (var stream = ContentResolver.OpenInputStream(uri))
                stream.CopyTo(bytes);
            // The orientation is read from a second stream over a fresh copy of the bytes, so the
            // returned array is not tied to the reader.
            return Tuple.Create(bytes.ToArray(), (int)ExifReader.ReadJpeg(new MemoryStream(bytes.ToArray())).Orientation);
        }
    }
}
