// Stand-in for Xamarin.Forms.Platform.Android, a renderer not rebuilt: Forms.Init gives Forms a
// phone's platform services (the main thread is the Android stand-in's looper), and
// FormsAppCompatActivity runs the app as the Android platform does: start, sleep and resume,
// pages laid out at the screen size, appearing and disappearing on every navigation change, and
// alerts, each printed and answered from a queue that the driving code fills (none queued: the
// cancel button). Nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }
        public static Android.Content.Context Context { get; private set; }

        public static void Init(Android.Content.Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
                return;
            Device.PlatformServices = new Platform.Android.PlatformServices();
            Device.Info = new Platform.Android.PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResourcesProvider>();
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>What a finger answers to the alerts, and the alerts shown.</summary>
    public static class Alerts
    {
        /// <summary>true: the accept button; false: cancel.</summary>
        public static readonly ConcurrentQueue<bool> Answers = new ConcurrentQueue<bool>();
        public static readonly List<AlertArguments> Shown = new List<AlertArguments>();
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    class PhoneInfo : DeviceInfo
    {
        /// <summary>
        /// These are fixed sizes of one phone, where Xamarin.Forms reads them from the device's
        /// display metrics.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(411, 731);
        public override double ScalingFactor => 2.625;
    }

    class PlatformServices : IPlatformServices
    {
        static Looper Main => Looper.MainLooper;

        public bool IsInvokeRequired => !Main.IsCurrentThread;
        /// <summary>
        /// The theme is always light here, where Xamarin.Forms reads the device's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Main.Post(action);
        public Ticker CreateTicker() => new LooperTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        public string GetMD5Hash(string input) => GetHash(input);
        public Color GetNamedColor(string name) => Color.Default;
        /// <summary>
        /// This stub throws, while Xamarin.Forms returns the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        /// <summary>
        /// This only prints the address, where Xamarin.Forms starts an Android view intent for it.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("open " + uri);
        public void QuitApplication() => Console.WriteLine("quit");

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
            NamedSize.Body => 16, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16, NamedSize.Caption => 12,
            _ => 14,
        };

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            await new HttpClient().GetStreamAsync(uri, cancellationToken);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Tick()
            {
                if (callback()) Main.PostDelayed(Tick, interval);
            }
            Main.PostDelayed(Tick, interval);
        }

        /// <summary>A view's own size, from its text where it has one.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var text = view.GetType().GetProperty("Text")?.GetValue(view) as string;
            // The size is an estimate, not a native measurement: 8 per character plus 20, so a
            // Text of "Save" asks 52 wide; Labels are 20 high and other views 40, and both are
            // capped by the constraints.
            double width = text != null ? 8 * text.Length + 20 : 100;
            double height = view is Label ? 20 : 40;
            return new SizeRequest(new Size(Math.Min(width, widthConstraint), Math.Min(height, heightConstraint)));
        }

        sealed class LooperTicker : Ticker
        {
            Timer timer;
            protected override void EnableTimer() => timer = new Timer(_ => Main.Post(() => SendSignals()), null, 0, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity, INavigation
    {
        static readonly Rectangle Screen = new Rectangle(0, 0, 411, 731);
        Application application;
        readonly List<Page> modalStack = new List<Page>();
        bool started, sleeping;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            application.NavigationProxy.Inner = this;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
            {
                // Alerts are answered from Alerts.Answers instead of a dialog. Accept is chosen
                // only when the next queued answer is true and the alert has an accept button;
                // otherwise it is cancel, also when the queue is empty.
                bool answer = Alerts.Answers.TryDequeue(out var a) && a && alert.Accept != null;
                lock (Alerts.Shown) Alerts.Shown.Add(alert);
                Console.WriteLine("[alert] " + alert.Title + ": " + alert.Message + " [" + alert.Accept + "/" + alert.Cancel + "] -> " + (answer ? alert.Accept : alert.Cancel));
                Looper.MainLooper.Post(() => alert.SetResult(answer));
            });
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage)) Show(application.MainPage);
            };
            Show(application.MainPage);
        }

        Page Top => modalStack.LastOrDefault() ?? application?.MainPage;

        void Show(Page page)
        {
            if (page == null) return;
            Attach(page);
            page.SendAppearing();
        }

        /// <summary>What a renderer does for a page and its views: enables them, lays them out.</summary>
        void Attach(Element element)
        {
            Enable(element);
            element.DescendantAdded -= DescendantAdded;
            element.DescendantAdded += DescendantAdded;
            if (element is NavigationPage nav)
            {
                nav.Pushed -= Pushed; nav.Pushed += Pushed;
                nav.Popped -= Popped; nav.Popped += Popped;
                nav.PoppedToRoot -= Popped; nav.PoppedToRoot += Popped;
                nav.InsertPageBeforeRequested -= Inserted; nav.InsertPageBeforeRequested += Inserted;
                nav.RemovePageRequested -= Removed; nav.RemovePageRequested += Removed;
            }
            if (element is Page page)
            {
                page.Layout(Screen);
                page.ForceLayout();
            }
        }

        void DescendantAdded(object sender, ElementEventArgs e) => Enable(e.Element);

        static void Enable(Element element)
        {
            foreach (var e in new[] { element }.Concat(element.Descendants()))
            {
                if (e is VisualElement v) v.IsPlatformEnabled = true;
                if (e is ScrollView scroll)
                {
                    IScrollViewController controller = scroll;
                    controller.ScrollToRequested -= ScrollRequested;
                    controller.ScrollToRequested += ScrollRequested;
                }
            }
        }

        static void ScrollRequested(object sender, ScrollToRequestedEventArgs e)
        {
            IScrollViewController scroll = (ScrollView)sender;
            if (e.Mode == ScrollToMode.Position) scroll.SetScrolledPosition(e.ScrollX, e.ScrollY);
            Looper.MainLooper.Post(scroll.SendScrollFinished);
        }

        void Pushed(object sender, NavigationEventArgs e)
        {
            var stack = ((NavigationPage)sender).Navigation.NavigationStack;
            if (stack.Count > 1) stack[stack.Count - 2].SendDisappearing();
            Attach(e.Page);
            e.Page.SendAppearing();
        }

        void Popped(object sender, NavigationEventArgs e)
        {
            e.Page.SendDisappearing();
            Show(((NavigationPage)sender).CurrentPage);
        }

        void Inserted(object sender, NavigationRequestedEventArgs e) => Attach(e.Page);

        void Removed(object sender, NavigationRequestedEventArgs e) => e.Page.SendDisappearing();

        protected override void OnStart()
        {
            base.OnStart();
            if (!started && application != null)
            {
                started = true;
                application.SendStart();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (sleeping)
            {
                sleeping = false;
                application?.SendResume();
                Top?.SendAppearing();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (application != null && started)
            {
                sleeping = true;
                Top?.SendDisappearing();
                application.SendSleep();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
        }

        public override void OnBackPressed()
        {
            // This pops at once, where Xamarin.Forms first lets the shown page's
            // OnBackButtonPressed take the press; this stub never calls it.
            if (modalStack.Count > 0) PopModalAsync();
            else if (application?.MainPage is NavigationPage nav && nav.Navigation.NavigationStack.Count > 1) nav.PopAsync();
            else base.OnBackPressed();
        }

        // The modal pages of the app, as the Android platform keeps them.
        public IReadOnlyList<Page> ModalStack => modalStack;
        public IReadOnlyList<Page> NavigationStack => new List<Page>();

        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        public Task PushModalAsync(Page page, bool animated)
        {
            // The animated flag is ignored and the returned task is already complete, where in
            // Xamarin.Forms it completes only after the modal page is shown.
            Top?.SendDisappearing();
            modalStack.Add(page);
            Show(page);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated)
        {
            var page = modalStack.Last();
            modalStack.Remove(page);
            page.SendDisappearing();
            Top?.SendAppearing();
            return Task.FromResult(page);
        }

        public void InsertPageBefore(Page page, Page before) => throw new InvalidOperationException("InsertPageBefore is not supported globally on Android, please use a NavigationPage.");
        public Task<Page> PopAsync() => PopAsync(true);
        public Task<Page> PopAsync(bool animated) => throw new InvalidOperationException("PopAsync is not supported globally on Android, please use a NavigationPage.");
        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated) => throw new InvalidOperationException("PopToRootAsync is not supported globally on Android, please use a NavigationPage.");
        public Task PushAsync(Page page) => PushAsync(page, true);
        public Task PushAsync(Page page, bool animated) => throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
        public void RemovePage(Page page) => throw new InvalidOperationException("RemovePage is not supported globally on Android, please use a NavigationPage.");
    }
}
