// Stand-in for Xamarin.Essentials (its served build only throws outside a phone): the gallery
// returns the photo named by ANDROID_GALLERY_IMAGE (unset: the user cancels), the clipboard is
// kept in memory, and the version is the app manifest's versionName.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Xamarin.Essentials
{
    public class FileResult
    {
        public FileResult(string fullPath) { FullPath = fullPath; }
        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class MediaPickerOptions
    {
        public string Title { get; set; }
    }

    public static class MediaPicker
    {
        public static Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null)
        {
            var path = Environment.GetEnvironmentVariable("ANDROID_GALLERY_IMAGE");
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : new FileResult(path));
        }
    }

    public static class Clipboard
    {
        static string text;

        public static bool HasText => !string.IsNullOrEmpty(text);

        public static Task SetTextAsync(string value)
        {
            text = value;
            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync() => Task.FromResult(text);
    }

    public static class VersionTracking
    {
        public static string CurrentVersion
        {
            get
            {
                XNamespace android = "http://schemas.android.com/apk/res/android";
                var manifest = XElement.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
                return (string)manifest.Attribute(android + "versionName");
            }
        }
    }
}
