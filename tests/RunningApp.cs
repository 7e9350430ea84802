/*
 * Starts the app under test as an Android activity aimed at a ServicesRunner and drives it from
 * the test thread. The constructor puts the service URLs and credentials in environment variables,
 * starts the activity and blocks until a new Application with a main page exists. Every later UI
 * read or action goes through Phone.OnMain. Alerts are scripted by queuing answers ahead of time
 * and read back by index. Dispose finishes the front activity and waits for it to go, so a test
 * can start another instance afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Activity = Android.App.Activity;
using Application = Xamarin.Forms.Application;
using AndroidApp = Android.App.Application;
using Android.Content;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Observations.Tests
{
    /// <summary>The app started through MainActivity against the services stand-in, and a finger on it.</summary>
    public sealed class RunningApp : IDisposable
    {
        public readonly ServicesRunner Services;

        public RunningApp(ServicesRunner services, string password = "Service#2020", Intent intent = null)
        {
            // Runs Phone's static setup so the files directory exists before the app starts.
            Phone.Init();
            Services = services;
            System.Environment.SetEnvironmentVariable("AUTH_SERVICE_URL", services.AuthUrl);
            System.Environment.SetEnvironmentVariable("MDT_SERVICE_URL", services.MdtUrl);
            System.Environment.SetEnvironmentVariable("MDT_APP_ID", "OBSERVATIONS");
            System.Environment.SetEnvironmentVariable("SERVICE_USER", "obsservice");
            System.Environment.SetEnvironmentVariable("SERVICE_PASSWORD", password);
            // The Application of an earlier run may still be current; waiting for a different
            // instance keeps the wait from ending at once.
            var before = Application.Current;
            AndroidApp.Context.StartActivity(intent ?? Launch());
            Phone.Until(() => Application.Current != before && Application.Current?.MainPage != null, what: "the app to start");
        }

        public static Intent Launch() => new Intent(AndroidApp.Context, typeof(Droid.MainActivity));

        public App App => (App)Application.Current;

        /// <summary>The page in front: the top modal page, else the navigation page's current one.</summary>
        public Page Shown => Phone.OnMain(() => App.MainPage.Navigation.ModalStack.LastOrDefault() ?? ((NavigationPage)App.MainPage).CurrentPage);

        public T Wait<T>(int seconds = 20) where T : Page
        {
            Phone.Until(() => Shown is T, seconds, "page " + typeof(T).Name);
            // Shown assumes MainPage is a NavigationPage whenever no modal page is open, otherwise
            // its cast throws.
            return (T)Shown;
        }

        public static T Find<T>(Element page, string name) => Phone.OnMain(() => page.FindByName<T>(name));

        public static void Answer(params bool[] answers)
        {
            // Answers are queued in the order given.
            foreach (var a in answers) Alerts.Answers.Enqueue(a);
        }

        public static int AlertCount => Alerts.Shown.Count;

        public static Xamarin.Forms.Internals.AlertArguments WaitAlert(int after, int seconds = 20)
        {
            Phone.Until(() => Alerts.Shown.Count > after, seconds, "an alert");
            // Index after is the first alert beyond those already counted: if AlertCount was 2
            // before an action, WaitAlert(2) returns the third alert.
            lock (Alerts.Shown) return Alerts.Shown[after];
        }

        public static void Tap(View view) => Phone.OnMain(() =>
            ((TapGestureRecognizer)view.GestureRecognizers.First()).SendTapped(view));

        public static void Click(Button button) => Phone.OnMain(() => button.SendClicked());

        /// <summary>Taps an item of a collection view where its template shows it.</summary>
        public static void TapItem(ItemsView view, object item) => Phone.OnMain(() =>
        {
            // A fresh view is built from the template instead of a rendered cell; it gets the item
            // as binding context and the collection view as parent.
            var shown = (View)view.ItemTemplate.CreateContent();
            shown.BindingContext = item;
            shown.Parent = view;
            // The view itself is tried before its descendants, and First throws when none has a
            // gesture recognizer.
            var target = new[] { shown }.Concat(shown.Descendants().OfType<View>()).First(v => v.GestureRecognizers.Count > 0);
            ((TapGestureRecognizer)target.GestureRecognizers[0]).SendTapped(target);
        });

        /// <summary>Drops the app data that MDT holds on the device.</summary>
        public static void ForgetAppData()
        {
            var path = Path.Combine(Phone.FilesDir, "VELTATOR", "MDTDB.db3");
            // Without a database file there is nothing to delete.
            if (!File.Exists(path)) return;
            using var db = new SQLiteConnection(path);
            db.Execute("DELETE FROM AppDataItem");
        }

        public void Dispose()
        {
            Phone.OnMain(() => Activity.InFront?.Finish());
            Phone.Until(() => Activity.InFront == null, what: "the app to stop");
            // Also waits, up to 30 seconds, for ContentResolver to go idle before the next run
            // starts.
            Android.Content.ContentResolver.WaitForIdle(TimeSpan.FromSeconds(30));
        }
    }
}
