// Stand-in for Android (Mono.Android): contexts, intents, and the sync framework of a device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Accounts;
using Android.App;
using Android.Content.Res;
using Android.OS;


namespace Android.Content
{
    /// <summary>
    /// Gives contexts, intents and a sync manager that runs sync adapter services found by
    /// reflection on one background thread.
    /// </summary>
    public abstract class Context
    {
        public const string AccountService = "account";

        public virtual Context ApplicationContext => Application.Context;

        public string GetString(int resId) => ResourceFiles.GetString(resId);

        /// <summary>
        /// The type argument is ignored in this stub, which returns the external storage root.
        /// Android returns a per-app files directory under that root.
        /// </summary>
        public Java.IO.File GetExternalFilesDir(string type) => Android.OS.Environment.ExternalStorageDirectory;

        /// <summary>
        /// Only the account service is available in this stub, and any other name gives null.
        /// </summary>
        public object GetSystemService(string name) => name == AccountService ? AccountManager.FromContext(this) : null;

        public virtual void StartActivity(Intent intent) => Activity.Start(intent);

        public ContentResolver ContentResolver { get; } = new ContentResolver();
    }

    public class ContextWrapper : Context { }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
        ClearTop = 0x4000000,
        SingleTop = 0x20000000,
    }

    public class Intent
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ExtraStream = "android.intent.extra.STREAM";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent() { }
        /// <summary>
        /// The context is ignored; only the class is recorded.
        /// </summary>
        public Intent(Context context, Type type) { Component = type; }

        /// <summary>The activity or service class that the intent names.</summary>
        public Type Component { get; set; }
        public ActivityFlags Flags { get; private set; }
        public string Action { get; set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, IParcelable value) { extras[name] = value; return this; }
        public Intent PutParcelableArrayListExtra(string name, IList<IParcelable> value) { extras[name] = value; return this; }

        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public IParcelable GetParcelableExtra(string name) => extras.TryGetValue(name, out var v) ? v as IParcelable : null;
        public IList<IParcelable> GetParcelableArrayListExtra(string name) => extras.TryGetValue(name, out var v) ? v as IList<IParcelable> : null;
    }

    public class ContentProviderClient { }

    public class SyncStats
    {
        public long NumAuthExceptions, NumIoExceptions, NumParseExceptions, NumConflictDetectedExceptions;
        public long NumInserts, NumUpdates, NumDeletes, NumEntries, NumSkippedEntries;
    }

    public class SyncResult
    {
        public SyncStats Stats { get; } = new SyncStats();
    }

    public abstract class AbstractThreadedSyncAdapter
    {
        /// <summary>
        /// autoInitialize and allowParallelSyncs are ignored in this stub, and syncs always run one
        /// after another on the single worker thread.
        /// </summary>
        protected AbstractThreadedSyncAdapter(Context context, bool autoInitialize, bool allowParallelSyncs)
        {
            Context = context;
            SyncAdapterBinder = new Binder(this);
        }

        public Context Context { get; }

        public IBinder SyncAdapterBinder { get; }

        public abstract void OnPerformSync(Accounts.Account account, Bundle extras, string authority, ContentProviderClient provider, SyncResult syncResult);

        internal sealed class Binder : IBinder
        {
            public readonly AbstractThreadedSyncAdapter Adapter;
            public Binder(AbstractThreadedSyncAdapter adapter) { Adapter = adapter; }
        }
    }

    /// <summary>
    /// The sync framework: a requested sync runs on its own background thread, one at a time,
    /// through the service whose sync adapter xml names the authority (OnCreate, OnBind, then the
    /// adapter's OnPerformSync). A sync already waiting for the same account and authority is not
    /// queued twice. Periodic syncs repeat at their interval while automatic sync is on.
    /// </summary>
    public class ContentResolver
    {
        /// <summary>The content behind a file URI.</summary>
        public System.IO.Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);

        public const string SyncExtrasManual = "force";
        public const string SyncExtrasExpedited = "expedited";

        static readonly object gate = new object();
        static readonly Queue<(Accounts.Account account, string authority, Bundle extras)> pending = new Queue<(Accounts.Account, string, Bundle)>();
        static readonly HashSet<(Accounts.Account, string)> automatic = new HashSet<(Accounts.Account, string)>();
        static readonly Dictionary<(Accounts.Account, string), Timer> periodic = new Dictionary<(Accounts.Account, string), Timer>();
        static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        static Thread worker;

        static bool running;

        public static void RequestSync(Accounts.Account account, string authority, Bundle extras)
        {
            lock (gate)
            {
                // A request is dropped only while an identical one is still queued. Once it is
                // dequeued and running, a new request for it is queued again.
                if (pending.Any(p => p.account.Equals(account) && p.authority == authority))
                    return;
                pending.Enqueue((account, authority, extras));
                if (worker == null)
                {
                    worker = new Thread(RunSyncs) { IsBackground = true, Name = "sync" };
                    worker.Start();
                }
                Monitor.PulseAll(gate);
            }
        }

        public static void SetSyncAutomatically(Accounts.Account account, string authority, bool sync)
        {
            lock (gate)
            {
                if (sync) automatic.Add((account, authority));
                else automatic.Remove((account, authority));
            }
        }

        public static bool GetSyncAutomatically(Accounts.Account account, string authority)
        {
            lock (gate) return automatic.Contains((account, authority));
        }

        public static void AddPeriodicSync(Accounts.Account account, string authority, Bundle extras, long pollFrequency)
        {
            lock (gate)
            {
                if (periodic.TryGetValue((account, authority), out var old))
                    old.Dispose();
                // The interval is clamped to at least one second in this stub, so a poll frequency
                // of 0 repeats every second.
                var every = TimeSpan.FromSeconds(Math.Max(1, pollFrequency));
                periodic[(account, authority)] = new Timer(_ =>
                {
                    // Each tick queues a sync only while automatic sync is on and the account
                    // still exists. Removing the account stops the syncs but leaves the timer
                    // running.
                    if (GetSyncAutomatically(account, authority) && AccountManager.Exists(account))
                        RequestSync(account, authority, extras);
                }, null, every, every);
            }
        }

        static void RunSyncs()
        {
            while (true)
            {
                (Accounts.Account account, string authority, Bundle extras) next;
                lock (gate)
                {
                    while (pending.Count == 0)
                        Monitor.Wait(gate);
                    next = pending.Dequeue();
                    running = true;
                }
                try
                {
                    var binder = (AbstractThreadedSyncAdapter.Binder)Bind(next.authority);
                    binder.Adapter.OnPerformSync(next.account, next.extras, next.authority, new ContentProviderClient(), new SyncResult());
                }
                catch (Exception e)
                {
                    // An adapter's exception is logged and the worker moves on to the next
                    // request.
                    Util.Log.Error("SyncManager", "sync failed: " + e);
                }
                lock (gate)
                {
                    running = false;
                    Monitor.PulseAll(gate);
                }
            }
        }

        /// <summary>
        /// Blocks until no sync runs or waits, or the time is up (the stand-in's way for a driver
        /// to see that the syncs it requested are done).
        /// </summary>
        public static bool WaitForIdle(TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            lock (gate)
            {
                while (running || pending.Count > 0)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(gate, left);
                }
                return true;
            }
        }

        static IBinder Bind(string authority)
        {
            foreach (var type in ServiceTypes("android.content.SyncAdapter"))
            {
                var meta = type.GetCustomAttributes<MetaDataAttribute>().First(m => m.Name == "android.content.SyncAdapter");
                // The resource name is taken from the MetaData Resource after its "@xml/" prefix,
                // so a Resource without that prefix fails here.
                var xml = ResourceFiles.Load(type.Assembly, "xml", meta.Resource.Substring("@xml/".Length));
                var xmlAuthority = (string)xml.Attribute(ResourceFiles.AndroidNs + "contentAuthority");
                if (xmlAuthority != authority)
                    continue;
                Service service;
                lock (services)
                {
                    if (!services.TryGetValue(type, out service))
                    {
                        service = (Service)Activator.CreateInstance(type);
                        // Each service type is created and given OnCreate once, then reused for
                        // every later sync on its authority.
                        service.OnCreate();
                        services[type] = service;
                    }
                }
                return service.OnBind(new Intent(Application.Context, type));
            }
            throw new InvalidOperationException("no sync adapter service for " + authority);
        }

        internal static IEnumerable<Type> ServiceTypes(string metaDataName) =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => typeof(Service).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttributes<MetaDataAttribute>().Any(m => m.Name == metaDataName));
    }
}
