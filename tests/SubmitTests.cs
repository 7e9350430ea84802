using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xunit;
using static Observations.Tests.Observe;

namespace Observations.Tests
{
    public class SubmitTests : IClassFixture<ServicesRunner>
    {
        readonly ServicesRunner services;

        public SubmitTests(ServicesRunner services)
        {
            this.services = services;
            // xUnit makes a new instance for each test, so Prepare runs before every test.
            Prepare(services);
        }

        [Fact]
        public void GoodPracticeGoesThroughMdt()
        {
            using var app = new RunningApp(services);
            var page = Open(app, 1, goodPractice: true);
            Assert.Equal(Color.FromHex("#00B140"), Find<Grid>(page, "MainGrid").BackgroundColor);
            Assert.Equal("Good Practice", page.Title);
            Assert.False(Find<StackLayout>(page, "RiskLevelLayout").IsVisible);

            ChooseProject(app, page, 11);
            Assert.Equal("Leeds Station Roof", Find<Label>(page, "SelectedProjectLabel").Text);
            Assert.Equal("Stations - North", Find<Label>(page, "ProjectDetailsLabel").Text);
            Type(Find<Entry>(page, "LocationEntry"), "53.79454, -1.54766");
            Type(Find<Editor>(page, "WhatDidYouSeeEditor"), "Barriers put up before lifting");
            Type(Find<Editor>(page, "WhatDidYouDoEditor"), "The lifting crew");

            TakePhoto(page);
            Phone.Until(() => Find<StackLayout>(page, "PhotosStack").Children.Count == 1, what: "the photo");

            // Counting first makes index before point at the first file beyond those already
            // received.
            int before = Received(services, "OBSERVATIONS").Length;
            Assert.Equal("Thank you. Your submission has been sent to Northern Rail Works.", Submit(page));
            var entries = Entries(File.ReadAllBytes(Received(services, "OBSERVATIONS")[before]));
            // Two entries: entries[0] is checked as the photo, and its name must match the
            // PhotoFile element that Xml reads from the entries.
            Assert.Equal(2, entries.Count);
            Assert.Equal((2160, 2880), Phone.Size(entries[0].data));
            var xml = Xml(entries);
            Assert.Equal("Good Practice", (string)xml.Element("ObservationType"));
            // Compared with the local date of the test machine in yyyy-MM-dd form.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)xml.Element("Date"));
            Assert.NotNull(xml.Element("Time"));
            Assert.Equal("1", (string)xml.Element("OrganisationID"));
            Assert.Equal("11", (string)xml.Element("ProjectID"));
            Assert.Equal("53.79454, -1.54766", (string)xml.Element("Location"));
            Assert.Equal("Barriers put up before lifting", (string)xml.Element("WhatDidYouSee"));
            Assert.Equal("The lifting crew", (string)xml.Element("WhoShouldBeRecognised"));
            // Good Practice hides RiskLevelLayout, and no RiskLevel element is expected either.
            Assert.Null(xml.Element("RiskLevel"));
            Assert.Equal(entries[0].name, (string)xml.Element("PhotoFiles").Element("PhotoFile"));
            Assert.NotNull(xml.Element("SubmittedDateTime"));
            Assert.Equal("1.0", (string)xml.Element("AppVersion"));
            Assert.Equal("Android", (string)xml.Element("AppPlatform"));
        }

        [Fact]
        public void CloseCallGoesToTheOrganisationsServiceRetryingUntilReceived()
        {
            using var app = new RunningApp(services);
            var page = Open(app, 2, goodPractice: false);
            Assert.Equal(Color.FromHex("#FDB913"), Find<Grid>(page, "MainGrid").BackgroundColor);
            Assert.Equal("Close Call", page.Title);
            Assert.True(Find<StackLayout>(page, "RiskLevelLayout").IsVisible);
            Assert.True(Find<StackLayout>(page, "ResolvedLayout").IsVisible);
            Assert.True(Find<StackLayout>(page, "RequestNotificationLayout").IsVisible);
            Assert.False(Find<StackLayout>(page, "SupplierLayout").IsVisible);

            Fill(app, page, 21, "Quay", "Loose rope on the quay", "Coiled it away");
            // Segment 2 is expected to arrive as High in the XML below.
            Phone.OnMain(() => Find<Plugin.Segmented.Control.SegmentedControl>(page, "RiskLevelSelector").SelectedSegment = 2);
            Phone.OnMain(() => Find<Switch>(page, "ResolvedSwitch").IsToggled = true);
            // With CouldntTakePhoto on, no PhotoFiles element is expected.
            Phone.OnMain(() => Find<Switch>(page, "CouldntTakePhoto").IsToggled = true);

            // While receivers/2.down exists in the data copy, the host is expected to log that
            // receiver 2 is down; deleting it later lets the retry through.
            var down = Path.Combine(services.DataDir, "receivers", "2.down");
            Directory.CreateDirectory(Path.GetDirectoryName(down));
            File.WriteAllText(down, "");
            int before = Received(services, "receiver-2").Length;
            // Queued before the click, so an alert raised by the submit can be answered.
            RunningApp.Answer(true);
            RunningApp.Click(Find<Button>(page, "SubmitButton"));
            Phone.Until(() => services.Host.Log.Contains("receiver 2 is down"), what: "a first try");
            File.Delete(down);
            // The wait is 30 seconds, not the default 20, to leave room for the retry after the
            // first failed try.
            Phone.Until(() => Find<Label>(page, "TransmittingMessageLabel").Text.StartsWith("Thank you"), 30, "the retry");

            var xml = Xml(Entries(File.ReadAllBytes(Received(services, "receiver-2")[before])));
            Assert.Equal("Close Call", (string)xml.Element("ObservationType"));
            Assert.Equal("Coiled it away", (string)xml.Element("WhatDidYouDo"));
            Assert.Equal("High", (string)xml.Element("RiskLevel"));
            Assert.Equal("True", (string)xml.Element("Resolved"));
            Assert.Equal("False", (string)xml.Element("RequestNotification"));
            Assert.Null(xml.Element("PhotoFiles"));
        }
    
        /// <summary>Another app in front for a moment: the app sleeps and resumes.</summary>
        class OtherApp : Android.App.Activity { }

        /// <summary>
        /// The listener is stopped before returning, so nothing of this code listens on the port in
        /// the URL; the path matches that of the working receiver.
        /// </summary>
        static string FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/receiver/2";
        }

        static void Store(Guid id, byte[] data, string url)
        {
            using var db = new SQLite.SQLiteConnection(Path.Combine(Phone.FilesDir, "Observations.db3"));
            // The Id goes in as its string form, the same form Stored looks up.
            db.Execute("INSERT INTO NonMDTTransfer (Id, Data, ServiceURL) VALUES (?, ?, ?)", id.ToString(), data, url);
        }

        static int Stored(Guid id)
        {
            using var db = new SQLite.SQLiteConnection(Path.Combine(Phone.FilesDir, "Observations.db3"));
            return db.ExecuteScalar<int>("SELECT COUNT(*) FROM NonMDTTransfer WHERE Id = ?", id.ToString());
        }

        [Fact]
        public void AStoredTransferIsSentAtStartAndAFaultedOneOnResume()
        {
            // Starts and stops the app once so it has run against FilesDir before rows are written
            // into Observations.db3.
            new RunningApp(services).Dispose();
            var stored = Guid.NewGuid();
            Store(stored, new byte[] { 1, 2, 3 }, services.Url + "/receiver/2");
            var faulted = Guid.NewGuid();
            // This row targets the freed port, while the first one targets the working receiver.
            Store(faulted, new byte[] { 4, 5, 6 }, FreePort());
            int before = Received(services, "receiver-2").Length;

            using var app = new RunningApp(services);
            // The stored row disappearing is taken as the sign that it was sent at start.
            Phone.Until(() => Stored(stored) == 0, what: "the stored transfer");
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Received(services, "receiver-2")[before]));
            // The faulted transfer is expected to stay in the table after the start.
            Assert.Equal(1, Stored(faulted));

            using (var db = new SQLite.SQLiteConnection(Path.Combine(Phone.FilesDir, "Observations.db3")))
                db.Execute("UPDATE NonMDTTransfer SET ServiceURL = ? WHERE Id = ?", services.Url + "/receiver/2", faulted.ToString());
            // OtherApp in front and then finished puts the app to sleep and resumes it.
            Android.App.Application.Context.StartActivity(new Android.Content.Intent(Android.App.Application.Context, typeof(OtherApp)));
            Phone.Until(() => Android.App.Activity.InFront is OtherApp, what: "the other app");
            Phone.OnMain(() => Android.App.Activity.InFront.Finish());
            Phone.Until(() => Stored(faulted) == 0, what: "the faulted transfer");
            // Index before + 1, because the stored transfer already took index before.
            Assert.Equal(new byte[] { 4, 5, 6 }, File.ReadAllBytes(Received(services, "receiver-2")[before + 1]));
        }
    }
}
