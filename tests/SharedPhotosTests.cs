/*
 * Checks that photos and a project ID shared into the app by intent show up on a new observation,
 * both when the share starts the app and when it arrives while the app is already running. One
 * ServicesRunner fixture serves the whole class.
 */
using System.Collections.Generic;
using System.IO;
using Android.Content;
using Xamarin.Forms;
using Xunit;
using static Observations.Tests.Observe;

namespace Observations.Tests
{
    public class SharedPhotosTests : IClassFixture<ServicesRunner>
    {
        readonly ServicesRunner services;

        public SharedPhotosTests(ServicesRunner services) => this.services = services;

        static Intent Share(int? projectId, params string[] files)
        {
            var intent = RunningApp.Launch();
            // One file goes as a single stream extra with ActionSend; any other count, zero
            // included, goes as a list with ActionSendMultiple.
            intent.Action = files.Length == 1 ? Intent.ActionSend : Intent.ActionSendMultiple;
            var uris = new List<Android.OS.IParcelable>();
            foreach (var f in files) uris.Add(Android.Net.Uri.FromFile(new Java.IO.File(f)));
            if (files.Length == 1) intent.PutExtra(Intent.ExtraStream, uris[0]);
            else intent.PutParcelableArrayListExtra(Intent.ExtraStream, uris);
            // ProjectId is added only when one is given.
            if (projectId != null) intent.PutExtra("ProjectId", projectId.Value);
            return intent;
        }

        /// <summary>
        /// Waits until the stack holds exactly count photos and the photo layout is visible.
        /// </summary>
        static void PhotosLoaded(ObservationPage page, int count) =>
            Phone.Until(() => Find<StackLayout>(page, "PhotosStack").Children.Count == count && Find<RelativeLayout>(page, "PhotoLayout").IsVisible, what: count + " photos");

        [Fact]
        public void SharedPhotosAndProjectReachTheObservation()
        {
            // A first run chooses organisation 1 and closes before the share starts the app again.
            using (var app = new RunningApp(services))
                ChooseOrganisation(app, 1);
            // The second photo carries an orientation tag.
            using (var app = new RunningApp(services, intent: Share(12, Phone.Jpeg(800, 600), Phone.JpegWithOrientation(800, 600, 6))))
            {
                var page = Open(app, 1, goodPractice: true);
                PhotosLoaded(page, 2);
                Assert.Equal("York Platform 3", Find<Label>(page, "SelectedProjectLabel").Text);
                Back();

                RunningApp.Tap(Find<Frame>(app.Wait<OrganisationPage>(), "ChangeOrgFrame"));
                app.Wait<OrgListPage>();
                // This share arrives while the app is already up, on the organisation list.
                Android.App.Application.Context.StartActivity(Share(null, Phone.Jpeg(640, 480)));
                // The condition holds at once, so this is one pass through OnMain and no more.
                Phone.Until(() => true);
                page = Open(app, 1, goodPractice: true);
                PhotosLoaded(page, 1);
            }
        }
    }
}
