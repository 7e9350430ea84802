/*
 * Starts the app against the services that the ServicesRunner fixture runs, and checks what its
 * first pages show and where they lead. Each test builds a RunningApp, waits for a page type,
 * finds views by name and taps them, and polls with Phone.Until where a result arrives later,
 * reading main-thread values through Phone.OnMain. xUnit builds the class anew for every test, so
 * Phone.Init and RunningApp.ForgetAppData run before each one.
 */
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace Observations.Tests
{
    public class AppStartTests : IClassFixture<ServicesRunner>
    {
        readonly ServicesRunner services;

        public AppStartTests(ServicesRunner services)
        {
            this.services = services;
            Phone.Init();
            RunningApp.ForgetAppData();
        }

        [Fact]
        public void StartShowsDownloadingUntilTheOrganisationsArrive()
        {
            // Hides the organisations by dropping every line of the app's list file that starts
            // with Organisations; full keeps all the lines so they can be written back.
            var list = Path.Combine(services.DataDir, "apps", "OBSERVATIONS", "list.txt");
            var full = File.ReadAllLines(list);
            File.WriteAllLines(list, full.Where(l => !l.StartsWith("Organisations")));
            using var app = new RunningApp(services);
            var page = app.Wait<OrgListPage>();
            Android.Content.ContentResolver.WaitForIdle(System.TimeSpan.FromSeconds(30));
            Assert.True(RunningApp.Find<StackLayout>(page, "DownloadingLayout").IsVisible);
            Assert.False(RunningApp.Find<CollectionView>(page, "OrganisationsList").IsVisible);
            Assert.Null(app.App.OrgList);

            // Leaving the page and coming back while the list is missing keeps it watching.
            RunningApp.Tap(RunningApp.Find<Frame>(page, "InfoLabelFrame"));
            app.Wait<InfoPage>();
            System.Threading.Thread.Sleep(1500); // longer than a tick of the page's timer
            Observe.Back();
            app.Wait<OrgListPage>();

            // With the lines back, an update is forced. The list must then replace the downloading
            // layout and hold exactly the two organisations in this order, each with a banner
            // image.
            File.WriteAllLines(list, full);
            BraraVo.MDT.Instance.ForceStartAppDataUpdate();
            Phone.Until(() => RunningApp.Find<CollectionView>(page, "OrganisationsList").IsVisible, what: "the organisations");
            Assert.False(RunningApp.Find<StackLayout>(page, "DownloadingLayout").IsVisible);
            var orgs = Phone.OnMain(() => ((System.Collections.IEnumerable)RunningApp.Find<CollectionView>(page, "OrganisationsList").ItemsSource).Cast<OrganisationConfig>().ToList());
            Assert.Equal(new[] { "Northern Rail Works", "Harbour Build" }, orgs.Select(o => o.Name));
            Assert.All(orgs, o => Assert.NotNull(Phone.OnMain(() => o.BannerImage)));
            Assert.False(RunningApp.Find<ImageButton>(page, "ErrorButton").IsVisible);
        }

        [Fact]
        public void AWrongServicePasswordShowsTheErrorDetails()
        {
            using var app = new RunningApp(services, "wrong password");
            var page = app.Wait<OrgListPage>();
            var error = RunningApp.Find<ImageButton>(page, "ErrorButton");
            Phone.Until(() => error.IsVisible, what: "the error button");

            int alerts = RunningApp.AlertCount;
            // Two accept answers are queued before the click, one for the Communications Error
            // alert and one for the Error Details alert that follows it. alerts holds the count
            // shown before, so those two are found at alerts and alerts + 1.
            RunningApp.Answer(true, true);
            Phone.OnMain(() => ((IButtonController)error).SendClicked());
            Assert.Equal("Communications Error", RunningApp.WaitAlert(alerts).Title);
            var details = RunningApp.WaitAlert(alerts + 1);
            Assert.Equal("Error Details", details.Title);
            // Removing \r lets the check hold whether the message breaks its lines with \r\n or
            // with \n.
            Assert.Contains("Authentication Error: \nIncorrect Password", details.Message.Replace("\r", ""));
            Assert.Contains("General Errors:", details.Message);
            Assert.Contains("INCORRECT_PASSWORD", details.Message);
            Phone.Until(() => Xamarin.Essentials.Clipboard.GetTextAsync().Result == details.Message, what: "the clipboard");
        }
    
        /// <summary>
        /// Waits for the list page, then for the app's organisation list to be loaded, then up to
        /// 60 seconds for the content resolver to go idle.
        /// </summary>
        static OrgListPage ListWithOrganisations(RunningApp app)
        {
            var list = app.Wait<OrgListPage>();
            Phone.Until(() => app.App.OrgList != null, what: "the organisations");
            Android.Content.ContentResolver.WaitForIdle(System.TimeSpan.FromSeconds(60));
            return list;
        }

        [Fact]
        public void TheChosenOrganisationOpensUntilItIsChanged()
        {
            // The three runs share the fixture's services and forget no data between them. The
            // organisation chosen in the first run therefore decides where the second run opens,
            // and the third run checks that changing the organisation cleared the choice.
            using (var app = new RunningApp(services))
            {
                var list = ListWithOrganisations(app);
                var org = app.App.OrgList.Single(o => o.Id == 1);
                RunningApp.TapItem(RunningApp.Find<CollectionView>(list, "OrganisationsList"), org);
                var page = app.Wait<OrganisationPage>();
                Assert.Contains("<h1>Northern Rail Works</h1>", ((HtmlWebViewSource)RunningApp.Find<WebView>(page, "CustomWebView").Source).Html);
                // There is a single page on the stack, so the organisation page was not pushed
                // above the list.
                Assert.Single(Phone.OnMain(() => app.App.MainPage.Navigation.NavigationStack));
            }
            using (var app = new RunningApp(services))
            {
                var page = app.Wait<OrganisationPage>();
                Assert.Equal(1, page.OrgConfig.Id);
                RunningApp.Tap(RunningApp.Find<Frame>(page, "ChangeOrgFrame"));
                app.Wait<OrgListPage>();
                Phone.Until(() => app.App.MainPage.Navigation.NavigationStack.Count == 1, what: "the organisation page to go");
            }
            using (var app = new RunningApp(services))
                ListWithOrganisations(app);
        }

        [Fact]
        public void AppInfoOpensTheInfoPage()
        {
            using var app = new RunningApp(services);
            var list = app.Wait<OrgListPage>();
            RunningApp.Tap(RunningApp.Find<Frame>(list, "InfoLabelFrame"));
            var info = app.Wait<InfoPage>();
            // The info page shows a bundled asset, checked both by its URL and by the file in the
            // test output's Assets folder.
            Assert.Equal("file:///android_asset/info.html", Phone.OnMain(() => ((UrlWebViewSource)((WebView)info.Content).Source).Url));
            Assert.True(File.Exists(Path.Combine(System.AppContext.BaseDirectory, "Assets", "info.html")));
        }
    }
}
