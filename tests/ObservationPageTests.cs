/*
 * Tests the observation form, the project picker and the map page by driving a RunningApp through
 * the Observe helpers against the shared ServicesRunner. The constructor resets app data, the
 * camera image and GPS through Prepare, and clears the gallery image. Each test then sets only the
 * device inputs it needs through environment variables. Reads of page state go through
 * Phone.OnMain and waits use Phone.Until or app.Wait, because the UI changes on the main thread.
 * What the app submits is checked by splitting the newest file in the services' received folder
 * with Entries.
 */
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xunit;
using static Observations.Tests.Observe;

namespace Observations.Tests
{
    public class ObservationPageTests : IClassFixture<ServicesRunner>
    {
        readonly ServicesRunner services;

        public ObservationPageTests(ServicesRunner services)
        {
            this.services = services;
            Prepare(services);
            System.Environment.SetEnvironmentVariable("ANDROID_GALLERY_IMAGE", null);
        }

        /// <summary>
        /// Project names in the order the page currently shows them, read on the main thread.
        /// </summary>
        static string[] Names(ProjectSelectPage page) => Phone.OnMain(() => page.CurrentProjects.Select(p => p.Project.Name).ToArray());

        /// <summary>
        /// Builds a fresh cell from the list's item template and binds it to the project, so the
        /// check needs no visible row. Single fails unless the template has exactly one label
        /// reading Unavailable.
        /// </summary>
        static bool ShownUnavailable(ProjectSelectPage page, int id) => Phone.OnMain(() =>
        {
            var cell = (ViewCell)Find<ListView>(page, "ProjectsListView").ItemTemplate.CreateContent();
            cell.BindingContext = page.CurrentProjects.Single(p => p.Project.Id == id);
            return cell.View.Descendants().OfType<Label>().Single(l => l.Text == "Unavailable").IsVisible;
        });


        [Fact]
        public void ProjectsAreSortedSearchedFilteredAndDisabledOnesCanBeRequested()
        {
            using var app = new RunningApp(services);
            var page = Open(app, 1, goodPractice: true);
            var select = OpenProjects(app, page);
            // With no GPS fix, the five projects are alphabetical; project 13 shows as unavailable
            // and project 11 does not.
            Assert.Equal(new[] { "Hull Sidings", "Leeds Station Roof", "Office Works", "Sheffield Depot", "York Platform 3" }, Names(select));
            Assert.True(ShownUnavailable(select, 13));
            Assert.False(ShownUnavailable(select, 11));

            // The search matches regardless of case, and clearing it brings back all five.
            Type(Find<SearchBar>(select, "SearchBar"), "YORK");
            Assert.Equal(new[] { "York Platform 3" }, Names(select));
            Type(Find<SearchBar>(select, "SearchBar"), "");

            Assert.True(Find<StackLayout>(select, "FilterSection").IsVisible);
            var units = Find<Picker>(select, "BusinessUnitPicker");
            var areas = Find<Picker>(select, "BusinessAreaPicker");
            Assert.Equal(new[] { "Depots", "Offices", "Stations" }, units.Items);
            // Index 2, Stations, hides the area picker and leaves the two station projects. Index
            // 0, Depots, offers East and South, and South narrows the list to one.
            Phone.OnMain(() => units.SelectedIndex = 2);
            Assert.False(areas.IsVisible);
            Assert.Equal(new[] { "Leeds Station Roof", "York Platform 3" }, Names(select));
            Phone.OnMain(() => units.SelectedIndex = 0);
            Assert.True(areas.IsVisible);
            Assert.Equal(new[] { "East", "South" }, areas.Items);
            Phone.OnMain(() => areas.SelectedIndex = 1);
            Assert.Equal(new[] { "Sheffield Depot" }, Names(select));
            RunningApp.Click(Find<Button>(select, "ClearFilters"));
            Assert.Equal(5, Names(select).Length);

            // Both counts are taken before the tap, so the alerts and the upload it causes can be
            // found by index.
            int alerts = RunningApp.AlertCount, before = Received(services, "OBSERVATIONS").Length;
            // With the prompts accepted, tapping the disabled project sends an activation request
            // instead of opening it.
            RunningApp.Answer(true);
            Phone.OnMain(() => Find<ListView>(select, "ProjectsListView").SelectedItem = select.CurrentProjects.Single(p => p.Project.Id == 13));
            Assert.Equal("Non-enabled project", RunningApp.WaitAlert(alerts).Title);
            Assert.Equal("Activation Request", RunningApp.WaitAlert(alerts + 1).Title);
            Phone.Until(() => Received(services, "OBSERVATIONS").Length > before, 60, "the activation request");
            // The request travels as a one-entry bundle. The entry's name begins with
            // ProjectActivationRequest and its data is that XML, and the picker stays shown.
            var entry = Entries(File.ReadAllBytes(Received(services, "OBSERVATIONS")[before])).Single();
            Assert.StartsWith("ProjectActivationRequest ", entry.name);
            Assert.Equal("<ProjectActivationRequest OrganisationId=\"1\" ProjectId=\"13\" />", System.Text.Encoding.UTF8.GetString(entry.data));
            Assert.Same(select, app.Shown);

            // With a fix near York Platform 3, reopening the picker sorts by distance, nearest
            // first. Each row's details give the distance in meters, the unit and the area.
            System.Environment.SetEnvironmentVariable("ANDROID_GPS", "53.958,-1.093");
            Back();
            select = OpenProjects(app, app.Wait<ObservationPage>());
            Phone.Until(() => Names(select)[0] == "York Platform 3", what: "nearest first");
            Assert.Equal("Office Works", Names(select).Last());
            Assert.Matches(@"^\d+ meters - Stations - North$", Phone.OnMain(() => select.CurrentProjects.First().DetailsString));
        }

        [Fact]
        public void WithAServiceUrlOnlyEnabledProjectsShow()
        {
            using var app = new RunningApp(services);
            // Organisation 2 lists only its enabled project.
            var select = OpenProjects(app, Open(app, 2, goodPractice: false));
            Assert.Equal(new[] { "Quay Wall" }, Names(select));
        }

        [Fact]
        public void TheMapWritesTheCurrentOrTappedLocation()
        {
            // The location text uses five decimals, so this fix reads back exactly.
            System.Environment.SetEnvironmentVariable("ANDROID_GPS", "53.95795,-1.09316");
            using var app = new RunningApp(services);
            var page = Open(app, 1, goodPractice: true);
            var location = Find<Entry>(page, "LocationEntry");

            RunningApp.Click(ButtonWithText(page, "Map"));
            var map = app.Wait<LocationMapPage>();
            var view = Find<Map>(map, "LocationMap");
            // OK must also be enabled, because the test presses it right after the map centres.
            Phone.Until(() => view.VisibleRegion?.Center.Latitude == 53.95795 && Find<Button>(map, "OK").IsEnabled, what: "the map at the device");
            Assert.True(Find<Switch>(map, "UseCurrentLocation").IsToggled);
            RunningApp.Click(Find<Button>(map, "OK"));
            app.Wait<ObservationPage>();
            Assert.Equal("53.95795, -1.09316", location.Text);

            RunningApp.Click(ButtonWithText(page, "Map"));
            map = app.Wait<LocationMapPage>();
            view = Find<Map>(map, "LocationMap");
            // A tap on the map turns the current-location switch off and leaves one pin. OK then
            // writes the tapped point, padded to five decimals.
            Phone.OnMain(() => view.SendMapClicked(new Position(51.5, -0.12)));
            Assert.False(Find<Switch>(map, "UseCurrentLocation").IsToggled);
            Assert.Single(view.Pins);
            RunningApp.Click(Find<Button>(map, "OK"));
            app.Wait<ObservationPage>();
            Assert.Equal("51.50000, -0.12000", location.Text);

            RunningApp.Click(ButtonWithText(page, "Map"));
            map = app.Wait<LocationMapPage>();
            // Cancel after a new tap leaves the previous text in place.
            Phone.OnMain(() => Find<Map>(map, "LocationMap").SendMapClicked(new Position(50, 1)));
            RunningApp.Click(Find<Button>(map, "Cancel"));
            app.Wait<ObservationPage>();
            Assert.Equal("51.50000, -0.12000", location.Text);
        }

        [Fact]
        public void PhotosComeFromTheGalleryAndCameraAndCanBeRemoved()
        {
            // A 3000 by 2000 gallery image tagged with orientation 6. The camera still gives 4000
            // by 3000, as set by Prepare.
            System.Environment.SetEnvironmentVariable("ANDROID_GALLERY_IMAGE", Phone.JpegWithOrientation(3000, 2000, 6));
            using var app = new RunningApp(services);
            var page = Open(app, 1, goodPractice: true);
            var stack = Find<StackLayout>(page, "PhotosStack");
            RunningApp.Click(Find<Button>(page, "GalleryPhotoButton"));
            Phone.Until(() => stack.Children.Count == 1, what: "the gallery photo");
            TakePhoto(page);
            Phone.Until(() => stack.Children.Count == 2, what: "the camera photo");
            Assert.True(Find<RelativeLayout>(page, "PhotoLayout").IsVisible);
            Assert.False(Find<StackLayout>(page, "NoPhotosLayout").IsVisible);

            // Accepting the prompt lets the tap on the second photo's frame remove it.
            RunningApp.Answer(true);
            RunningApp.Tap(Phone.OnMain(() => ((Grid)stack.Children[1]).Children.OfType<Frame>().Single()));
            Phone.Until(() => stack.Children.Count == 1, what: "the photo to go");

            Fill(app, page, 11, "here", "seen", "someone");
            int before = Received(services, "OBSERVATIONS").Length;
            Submit(page);
            var entries = Entries(File.ReadAllBytes(Received(services, "OBSERVATIONS")[before]));
            // The gallery photo comes first, at 1920 by 2880. Its sides are swapped to stand
            // upright and scaled by 0.96, since 2880/3000 = 1920/2000 = 0.96.
            Assert.Equal(2, entries.Count);
            Assert.Equal((1920, 2880), Phone.Size(entries[0].data));
        }

        [Fact]
        public void TheFormRulesHold()
        {
            using var app = new RunningApp(services);
            var page = Open(app, 1, goodPractice: false);
            // Accepting the reset prompt empties the form.
            RunningApp.Answer(true);
            RunningApp.Click(ButtonWithText(page, "Reset"));
            Phone.Until(() => Find<Entry>(page, "NameEntry").Text == "", what: "the reset");

            int alerts = RunningApp.AlertCount;
            Type(Find<Entry>(page, "EmailEntry"), "not-an-email");
            // Submitting this incomplete form marks each missing or invalid field red and shows
            // the photos-required label. No alert is raised.
            RunningApp.Click(Find<Button>(page, "SubmitButton"));
            Assert.Equal("No Project Selected", Find<Label>(page, "SelectedProjectLabel").Text);
            foreach (var name in new[] { "EmailEntry", "WhatDidYouSeeEditor", "WhatDidYouDoEditor", "LocationEntry", "RiskLevelSelector" })
                Assert.Equal(Color.Red, Find<View>(page, name).BackgroundColor);
            Assert.True(Find<Label>(page, "PhotosRequiredLabel").IsVisible);
            Assert.Equal(alerts, RunningApp.AlertCount);

            var anonymous = Find<Switch>(page, "AnonymousSwitch");
            Type(Find<Entry>(page, "NameEntry"), "Ann");
            // Declining the prompt turns the switch back off and keeps the name. Accepting it
            // fills name and email with Anonymous and hides the person and notification sections.
            // Turning the switch off again empties the name.
            RunningApp.Answer(false);
            Phone.OnMain(() => anonymous.IsToggled = true);
            Phone.Until(() => !anonymous.IsToggled, what: "the declined switch");
            Assert.Equal("Ann", Find<Entry>(page, "NameEntry").Text);
            RunningApp.Answer(true);
            Phone.OnMain(() => anonymous.IsToggled = true);
            Phone.Until(() => Find<Entry>(page, "NameEntry").Text == "Anonymous", what: "anonymous");
            Assert.False(Find<Entry>(page, "NameEntry").IsEnabled);
            Assert.Equal("Anonymous", Find<Entry>(page, "EmailEntry").Text);
            Assert.False(Find<StackLayout>(page, "PersonDetailLayout").IsVisible);
            Assert.False(Find<StackLayout>(page, "RequestNotificationLayout").IsVisible);
            Phone.OnMain(() => anonymous.IsToggled = false);
            Assert.Equal("", Find<Entry>(page, "NameEntry").Text);
            Assert.True(Find<Entry>(page, "NameEntry").IsEnabled);

            // The name and the chosen project outlive leaving the page, so the reopened form shows
            // both.
            Type(Find<Entry>(page, "NameEntry"), "Ann");
            ChooseProject(app, page, 12);
            Back();
            // A fix far from project 12, so the distance warning comes up on submit.
            System.Environment.SetEnvironmentVariable("ANDROID_GPS", "51.5,-0.12");
            page = Open(app, 1, goodPractice: false);
            Assert.Equal("Ann", Find<Entry>(page, "NameEntry").Text);
            Assert.Equal("York Platform 3", Find<Label>(page, "SelectedProjectLabel").Text);
            Type(Find<Entry>(page, "LocationEntry"), "here");
            Type(Find<Editor>(page, "WhatDidYouSeeEditor"), "seen");
            Type(Find<Editor>(page, "WhatDidYouDoEditor"), "done");
            Phone.OnMain(() => Find<Plugin.Segmented.Control.SegmentedControl>(page, "RiskLevelSelector").SelectedSegment = 0);
            Phone.OnMain(() => Find<Switch>(page, "CouldntTakePhoto").IsToggled = true);
            System.Threading.Thread.Sleep(300);
            alerts = RunningApp.AlertCount;
            // Declining the confirmation keeps anything from being sent. The alert's message gives
            // the distance in whole miles.
            RunningApp.Answer(false);
            RunningApp.Click(Find<Button>(page, "SubmitButton"));
            var warning = RunningApp.WaitAlert(alerts);
            Assert.Equal("Submit Observation?", warning.Title);
            Assert.Matches(@"^WARNING: The selected project is \d+ miles away from your current location\.$", warning.Message);
        }

        [Fact]
        public void AnOrganisationWithoutItsProjectListGoesBack()
        {
            // The original list is read first so it can be put back later.
            var list = Path.Combine(services.DataDir, "apps", "OBSERVATIONS", "list.txt");
            var full = File.ReadAllLines(list);
            using var app = new RunningApp(services);
            ChooseProject(app, Open(app, 2, goodPractice: false), 21);
            Back();
            // Removing the lines that begin with Projects_2 and syncing takes organisation 2's
            // project list off the device.
            File.WriteAllLines(list, full.Where(l => !l.StartsWith("Projects_2")));
            MdtTests.Sync();
            int alerts = RunningApp.AlertCount;
            var org = ChooseOrganisation(app, 2);
            // The prompt after the button is accepted. The second alert from then on reports the
            // failure, and the app returns to the organisation page.
            RunningApp.Answer(true);
            RunningApp.Click(Find<Button>(org, "CloseCallButton"));
            Phone.Until(() => RunningApp.AlertCount > alerts + 1, what: "the load failure");
            Assert.Equal("Project List Load Failed", RunningApp.WaitAlert(alerts + 1).Title);
            app.Wait<OrganisationPage>();

            // Once the list is back, the project chosen before it went is still remembered.
            File.WriteAllLines(list, full);
            MdtTests.Sync();
            Assert.Equal("Quay Wall", Find<Label>(Open(app, 2, goodPractice: false), "SelectedProjectLabel").Text);
        }
    }
}
