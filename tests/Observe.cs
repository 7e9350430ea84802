/*
 * Helpers the page tests use to drive the app and to read what reached the services. Every touch
 * of Xamarin.Forms state goes through Phone.OnMain. Every step that changes the page ends with
 * app.Wait or Phone.Until, so a helper returns only once the next page or state is there. Open
 * builds on ChooseOrganisation, and ChooseProject builds on OpenProjects. Received, Entries and
 * Xml read back a submission as the received files, split into named entries, with XML taken from
 * the last one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xamarin.Forms;

namespace Observations.Tests
{
    /// <summary>What a finger does to record an observation, and what the services received.</summary>
    public static class Observe
    {
        public static T Find<T>(Element page, string name) => RunningApp.Find<T>(page, name);

        /// <summary>The back button.</summary>
        public static void Back() => Phone.OnMain(() => Android.App.Activity.InFront.OnBackPressed());

        /// <summary>
        /// Setting Text on the main thread raises the same change events that typing does.
        /// </summary>
        public static void Type(InputView view, string text) => Phone.OnMain(() => view.Text = text);

        public static OrganisationPage ChooseOrganisation(RunningApp app, int id)
        {
            // Either page may come first, depending on whether an organisation was chosen before.
            Phone.Until(() => app.Shown is OrgListPage || app.Shown is OrganisationPage, what: "a page");
            // On another organisation's page, tapping the change frame leads back to the list.
            if (app.Shown is OrganisationPage shown && shown.OrgConfig.Id != id)
                RunningApp.Tap(Find<Frame>(shown, "ChangeOrgFrame"));
            // Already on the wanted organisation, so there is nothing more to do.
            if (app.Wait<Page>() is OrganisationPage same && same.OrgConfig.Id == id)
                return same;
            var list = app.Wait<OrgListPage>();
            // Waits for the organisations to load and for sync to go idle, so the item exists and
            // the tap is not lost.
            Phone.Until(() => app.App.OrgList != null, what: "the organisations");
            Android.Content.ContentResolver.WaitForIdle(TimeSpan.FromSeconds(60));
            RunningApp.TapItem(Find<CollectionView>(list, "OrganisationsList"), app.App.OrgList.Single(o => o.Id == id));
            return app.Wait<OrganisationPage>();
        }

        public static ObservationPage Open(RunningApp app, int orgId, bool goodPractice)
        {
            var org = ChooseOrganisation(app, orgId);
            // Any confirmation the button raises is accepted.
            RunningApp.Answer(true);
            RunningApp.Click(Find<Button>(org, goodPractice ? "GoodPracticeButton" : "CloseCallButton"));
            return app.Wait<ObservationPage>();
        }

        public static ProjectSelectPage OpenProjects(RunningApp app, ObservationPage page)
        {
            RunningApp.Click(Find<Button>(page, "SelectProjectButton"));
            return app.Wait<ProjectSelectPage>();
        }

        public static void ChooseProject(RunningApp app, ObservationPage page, int projectId)
        {
            var select = OpenProjects(app, page);
            // Selecting an item closes the picker and returns to the form.
            Phone.OnMain(() => Find<ListView>(select, "ProjectsListView").SelectedItem = select.CurrentProjects.Single(p => p.Project.Id == projectId));
            app.Wait<ObservationPage>();
        }

        /// <summary>
        /// The organisations' receivers at this run's services (the device downloads them anew);
        /// the camera sees 4000x3000; no GPS fix.
        /// </summary>
        public static void Prepare(ServicesRunner services)
        {
            Phone.Init();
            RunningApp.ForgetAppData();
            // Replaces the fixed local address in the organisations file with this run's services
            // URL.
            var orgs = Path.Combine(services.DataDir, "apps", "OBSERVATIONS", "organisations.xml");
            File.WriteAllText(orgs, File.ReadAllText(orgs).Replace("http://127.0.0.1:5000", services.Url));
            System.Environment.SetEnvironmentVariable("ANDROID_CAMERA_IMAGE", Phone.Jpeg(4000, 3000));
            System.Environment.SetEnvironmentVariable("ANDROID_GPS", null);
        }

        public static void Fill(RunningApp app, ObservationPage page, int projectId, string location, string seen, string done)
        {
            ChooseProject(app, page, projectId);
            Type(Find<Entry>(page, "LocationEntry"), location);
            Type(Find<Editor>(page, "WhatDidYouSeeEditor"), seen);
            Type(Find<Editor>(page, "WhatDidYouDoEditor"), done);
        }

        /// <summary>Takes a photo with the camera screen that the page opens.</summary>
        public static void TakePhoto(ObservationPage page)
        {
            RunningApp.Click(Find<Button>(page, "TakePhotoButton"));
            // Presses the button only once the camera activity is in front and not finishing.
            Phone.Until(() => Android.App.Activity.InFront is NorneVia.Platform.CameraActivity c && !c.IsFinishing, what: "the camera");
            Phone.OnMain(() => Android.App.Activity.InFront.FindViewById<Android.Widget.Button>(NorneVia.Platform.Resource.Id.take_photo_button).PerformClick());
        }

        public static Button ButtonWithText(Element page, string text) =>
            Phone.OnMain(() => page.Descendants().OfType<Button>().First(b => b.Text == text));

        /// <summary>Submits and confirms; waits for the thank-you text.</summary>
        public static string Submit(ObservationPage page, int seconds = 60)
        {
            RunningApp.Answer(true);
            RunningApp.Click(Find<Button>(page, "SubmitButton"));
            var label = Find<Label>(page, "TransmittingMessageLabel");
            // Fails if the label does not start with "Thank you" within the given seconds.
            Phone.Until(() => label.Text.StartsWith("Thank you"), seconds, "the submission to be sent");
            return Phone.OnMain(() => label.Text);
        }

        /// <summary>The files received in a folder of the services, oldest first.</summary>
        public static string[] Received(ServicesRunner services, string folder)
        {
            var dir = Path.Combine(services.ReceivedDir, folder);
            // A missing folder gives an empty array, so counts taken before anything arrives start
            // at 0.
            return Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(File.GetLastWriteTimeUtc).ToArray() : new string[0];
        }

        /// <summary>The entries of a bundle: a 1-byte name length, the name, a 4-byte length, the data.</summary>
        public static List<(string name, byte[] data)> Entries(byte[] bundle)
        {
            var entries = new List<(string, byte[])>();
            // Example: the bytes 1, 'A', 3, 0, 0, 0, x, y, z read as one entry named A holding
            // xyz, while i moves 0, 1, 2, 6, 9 and the loop ends. The length is read in the
            // machine's byte order, and Take returns fewer bytes if the bundle is cut off.
            for (int i = 0; i < bundle.Length;)
            {
                int n = bundle[i++];
                var name = Encoding.UTF8.GetString(bundle, i, n);
                i += n;
                int length = (int)BitConverter.ToUInt32(bundle, i);
                i += 4;
                entries.Add((name, bundle.Skip(i).Take(length).ToArray()));
                i += length;
            }
            return entries;
        }

        /// <summary>
        /// Parses the last entry's data as UTF-8 XML; an empty list throws.
        /// </summary>
        public static XElement Xml(List<(string name, byte[] data)> entries) => XElement.Parse(Encoding.UTF8.GetString(entries.Last().data));
    }
}
