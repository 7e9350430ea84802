// Stand-in for Android (Mono.Android): the main thread, bundles, binders and storage of a device.
// Not Android itself: only the members that the project calls, doing what Android does for them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Android.OS
{
    /// <summary>
    /// The main thread: runs posted work and timers in order, with a SynchronizationContext that
    /// posts back to it, so an await on the main thread resumes there. Post, PostDelayed and Send
    /// are the stand-in's own way in for the launcher, the Forms platform and tests.
    /// </summary>
    public sealed class Looper
    {
        public static Looper MainLooper { get; } = new Looper();

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        Looper()
        {
            // Unlike Android's main thread, this one is a background thread, so the process ends
            // as soon as Main returns; the launcher therefore sleeps forever to keep the device
            // running.
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public Thread Thread => thread;

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext(this));
            foreach (var work in queue.GetConsumingEnumerable())
            {
                // An exception thrown by posted work is only logged here, and the loop goes on
                // with the next item, whereas on Android an uncaught exception on the main thread
                // ends the app.
                try { work(); }
                catch (Exception e) { Console.WriteLine("E/AndroidRuntime: exception on the main thread: " + e); }
            }
        }

        public void Post(Action work) => queue.Add(work);

        public void PostDelayed(Action work, TimeSpan delay)
        {
            Timer timer = null;
            timer = new Timer(_ => { timer.Dispose(); Post(work); }, null, delay, Timeout.InfiniteTimeSpan);
        }

        /// <summary>Runs the work on the main thread and waits for its result.</summary>
        public T Send<T>(Func<T> work)
        {
            if (IsCurrentThread)
                return work();
            var done = new TaskCompletionSourceLike<T>();
            Post(() => { try { done.Set(work(), null); } catch (Exception e) { done.Set(default, e); } });
            return done.Wait();
        }

        public void Send(Action work) => Send<object>(() => { work(); return null; });

        sealed class TaskCompletionSourceLike<T>
        {
            readonly ManualResetEventSlim set = new ManualResetEventSlim();
            T value;
            Exception error;
            public void Set(T v, Exception e) { value = v; error = e; set.Set(); }
            public T Wait()
            {
                set.Wait();
                if (error != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
                return value;
            }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly Looper looper;
            public MainThreadContext(Looper looper) { this.looper = looper; }
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => looper.Send(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Bundle
    {
        public static readonly Bundle Empty = new Bundle();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void PutBoolean(string key, bool value) => values[key] = value;
        public bool GetBoolean(string key, bool defaultValue = false) => values.TryGetValue(key, out var v) ? (bool)v : defaultValue;
        public void PutString(string key, string value) => values[key] = value;
        public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;
    }

    public interface IBinder { }

    public interface IParcelable { }

    public static class Environment
    {
        /// <summary>The device's storage: ANDROID_FILES_DIR, else a folder under the temp folder.</summary>
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                var path = System.Environment.GetEnvironmentVariable("ANDROID_FILES_DIR");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Path.GetTempPath(), "android-files");
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }
    }
}

namespace Android.Net
{
    public class Uri : Android.OS.IParcelable
    {
        readonly System.Uri uri;
        Uri(System.Uri uri) { this.uri = uri; }
        public static Uri Parse(string uriString) => new Uri(new System.Uri(uriString));
        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(System.IO.Path.GetFullPath(file.Path)));
        public string Scheme => uri.Scheme;
        public string Path => uri.LocalPath;
        public override string ToString() => uri.ToString();
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) { Path = path; }
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
    }
}

namespace Android.Util
{
    public static class Log
    {
        static void Write(string level, string tag, string message) => Console.WriteLine(level + "/" + tag + ": " + message);
        /// <summary>
        /// These methods return nothing in this stub, while Android's Log methods return the number
        /// of bytes written.
        /// </summary>
        public static void Error(string tag, string message) => Write("E", tag, message);
        public static void Warn(string tag, string message) => Write("W", tag, message);
        public static void Info(string tag, string message) => Write("I", tag, message);
        public static void Debug(string tag, string message) => Write("D", tag, message);
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>The ids written in each Resource class are final here.</summary>
        public static void UpdateIdValues() { }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}
