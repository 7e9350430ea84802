// Stand-in for the Android launcher, the start of the app on this machine: it plays Android's
// part only, starting the app's MainLauncher activity on the main thread (the looper) and keeping
// the device running until the process is stopped. Arguments open the app as a share would:
// image files (sent with ACTION_SEND_MULTIPLE) and --project ID (the ProjectId extra).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;

static class Launcher
{
    static void Main(string[] args)
    {
        var activity = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
            .SelectMany(file =>
            {
                try { return Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception) { return new Type[0]; }
            })
            .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        Console.WriteLine("launching " + activity.FullName);
        var intent = new Intent(Application.Context, activity);
        var images = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || args[i - 1] != "--project")).ToList();
        if (images.Count > 0)
        {
            intent.Action = Intent.ActionSendMultiple;
            intent.PutParcelableArrayListExtra(Intent.ExtraStream, images.Select(f => (Android.OS.IParcelable)Android.Net.Uri.FromFile(new Java.IO.File(f))).ToList());
        }
        int project = Array.IndexOf(args, "--project");
        if (project >= 0)
            intent.PutExtra("ProjectId", int.Parse(args[project + 1]));
        Application.Context.StartActivity(intent);
        Thread.Sleep(Timeout.Infinite);
    }
}
