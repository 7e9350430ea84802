// Stand-in for Android (Mono.Android): activities, the application and services of a device.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// Runs activities on the main looper with a stack whose top is in front, and exposes a single
    /// shared Application context.
    /// </summary>
    public class Application : ContextWrapper
    {
        static readonly Application instance = new Application();

        public static Context Context => instance;
    }

    public class Service : ContextWrapper
    {
        public virtual void OnCreate() { }
        public virtual IBinder OnBind(Intent intent) => null;
    }

    /// <summary>
    /// An activity, run through its lifecycle on the main thread: the one started goes in front,
    /// the one it covers is paused and stopped, and Finish brings that one back.
    /// </summary>
    public class Activity : ContextWrapper
    {
        static readonly List<Activity> stack = new List<Activity>();

        /// <summary>The activity in front, as a finger sees it (null when none runs).</summary>
        public static Activity InFront
        {
            get { lock (stack) return stack.LastOrDefault(); }
        }

        View content;
        bool finishing;

        public Intent Intent { get; set; }
        public Window Window { get; } = new Window();
        public IWindowManager WindowManager { get; } = new WindowManagerImpl();
        public bool IsFinishing => finishing;

        internal static void Start(Intent intent)
        {
            Looper.MainLooper.Post(() =>
            {
                var front = InFront;
                if (front != null && front.GetType() == intent.Component && !front.finishing
                    && (intent.Flags.HasFlag(ActivityFlags.SingleTop) || front.GetType().GetCustomAttributes(typeof(ActivityAttribute), false).OfType<ActivityAttribute>().Any(a => a.LaunchMode == Android.Content.PM.LaunchMode.SingleTop)))
                {
                    // Unlike Android, this stub replaces Intent here, whereas Android keeps
                    // returning the original intent unless SetIntent is called. It also does not
                    // pause the activity before OnNewIntent and resume it after, as Android does.
                    front.Intent = intent;
                    front.OnNewIntent(intent);
                    return;
                }
                var activity = (Activity)Activator.CreateInstance(intent.Component);
                activity.Intent = intent;
                var covered = InFront;
                covered?.OnPause();
                lock (stack) stack.Add(activity);
                activity.OnCreate(null);
                // An activity that finishes in OnCreate skips OnStart here, but its posted Finish
                // still calls OnPause and OnStop before OnDestroy. Android calls only OnDestroy in
                // that case. The covered activity also stays paused.
                if (activity.finishing) return;
                activity.OnStart();
                if (activity.finishing) return;
                activity.OnResume();
                covered?.OnStop();
            });
        }

        public virtual void Finish()
        {
            if (finishing) return;
            finishing = true;
            Looper.MainLooper.Post(() =>
            {
                bool wasInFront = InFront == this;
                if (wasInFront) OnPause();
                OnStop();
                OnDestroy();
                lock (stack) stack.Remove(this);
                var uncovered = InFront;
                if (wasInFront && uncovered != null)
                {
                    uncovered.OnStart();
                    uncovered.OnResume();
                }
            });
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }

        public virtual void OnBackPressed() => Finish();

        public bool RequestWindowFeature(WindowFeatures feature) => true;

        public void SetContentView(int layoutResID)
        {
            var name = ResourceFiles.NameOf(layoutResID, "Layout", out var owner);
            content = LayoutInflater.Inflate(this, owner, ResourceFiles.Load(owner, "layout", name));
        }

        public void SetContentView(View view) => content = view;

        public T FindViewById<T>(int id) where T : View => (T)content?.FindViewById(id);

        public void RunOnUiThread(Action action) => Looper.MainLooper.Post(action);

        sealed class WindowManagerImpl : IWindowManager
        {
            public Display DefaultDisplay { get; } = new Display();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataMimeType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) { Name = name; }
        public string Name { get; }
        public string Resource { get; set; }
        public string Value { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
        UiMode = 0x200,
        SmallestScreenSize = 0x800,
    }
}
