using Xamarin.Forms;

namespace Observations
{
    /// <summary>The App Info page: the app's local info.html.</summary>
    public class InfoPage : ContentPage
    {
        public InfoPage()
        {
            Title = "App Info";
            Content = new WebView { Source = new UrlWebViewSource { Url = Utils.Platform.GetLocalHTMLBaseURL() + "info.html" } };
        }
    }
}
