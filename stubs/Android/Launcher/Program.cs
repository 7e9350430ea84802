// Stand-in for the Android launcher, the start of the app on this machine: it plays Android's
// part only, starting the app's MainLauncher activity on the main thread (the looper) and keeping
// the device running until the process is stopped.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;

static class Launcher
{
    static void Main()
    {
        var activity = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
            .SelectMany(file =>
            {
                try { return Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception) { return new Type[0]; }
            })
            .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        Console.WriteLine("launching " + activity.FullName);
        Application.Context.StartActivity(new Intent(Application.Context, activity));
        Thread.Sleep(Timeout.Infinite);
    }
}
