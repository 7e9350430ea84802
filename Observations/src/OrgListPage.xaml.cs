/*
 * Shows the app's organisation list, or a downloading view while that list is still null, and
 * opens an organisation's page when its banner is tapped. While the list is missing,
 * DownloadingDataCheck runs once on appearing and then once a second on a timer. Each check swaps
 * the two views and shows ErrorButton when any error flag is set. The runTimer flag is shared by
 * OnAppearing, OnDisappearing and the check, and it decides whether the timer keeps going. Images
 * given through SetLinkedImages are passed on to the organisation page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BraraVo;
using System.Threading.Tasks;
using System.ComponentModel;

namespace Observations
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OrgListPage : ContentPage
    {
        /// <summary>
        /// Stays null unless SetLinkedImages is called first, and in that case null is what
        /// OrganisationPage receives.
        /// </summary>
        private List<Func<Tuple<byte[], int>>> linkedImages;

        /// <summary>
        /// This is read from App on every access, so it reflects the current download state, and
        /// null means no list yet.
        /// </summary>
        public List<OrganisationConfig> OrgList => ((App)Application.Current).OrgList;

        public OrgListPage()
        {
            // The handler is only removed in LoadOrgPage, so this page stays subscribed until an
            // organisation is opened.
            Application.Current.PropertyChanged += AppPropertyChanged;

            // Setting the context before InitializeComponent makes the XAML bindings resolve
            // against this page's OrgList.
            BindingContext = this;
            InitializeComponent();

            InfoLabelFrame.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(InfoLabel_Tapped)
            });

            if (OrgList != null)
            {
                OrganisationsList.IsVisible = true;
                DownloadingLayout.IsVisible = false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Database.SetSetting("SelectedOrganisation", null); // No org selected yet :)

            if (OrgList == null)
            {
                // Run one check at once so an already downloaded list shows without waiting a
                // second. The timer only starts if that check asks to continue, so runTimer, which
                // OnDisappearing clears, is set again first.
                runTimer = true;
                runTimer = DownloadingDataCheck();
                if (runTimer)
                {
                    Device.StartTimer(TimeSpan.FromSeconds(1), DownloadingDataCheck);
                }
            }
        }


        /// <summary>
        /// App and this page share the property name OrgList, so a single nameof check matches
        /// both, and other App property changes are ignored.
        /// </summary>
        private void AppPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OrgList))
            {
                OnPropertyChanged(nameof(OrgList));
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The next timer tick then returns false, and a false return from the callback stops
            // Device.StartTimer.
            runTimer = false;
        }

        bool runTimer = true;
        /// <summary>
        /// The return value tells the timer whether to continue. For example, while the list is
        /// null and the page is shown, the check returns true and runs again a second later. Once
        /// the list arrives, the check shows it and returns false. When MDT.Instance is null,
        /// nothing is changed.
        /// </summary>
        bool DownloadingDataCheck()
        {
            if (MDT.Instance == null)
                return runTimer;

            // This is re-evaluated on every tick, so the button hides again once all four flags
            // clear.
            if (MDT.Instance.ErroredGeneral || MDT.Instance.ErroredDownload || MDT.Instance.ErroredUpload || ((App)Application.Current).AuthIsErrored)
            {
                ErrorButton.IsVisible = true;
            }
            else
            {
                ErrorButton.IsVisible = false;
            }

            if (OrgList != null)
            {
                OrganisationsList.IsVisible = true;
                DownloadingLayout.IsVisible = false;
                return false;
            }

            OrganisationsList.IsVisible = false;
            DownloadingLayout.IsVisible = true;
            return runTimer;
        }

        public void SetLinkedImages(List<Func<Tuple<byte[], int>>> images)
        {
            linkedImages = images;
        }

        protected async void InfoLabel_Tapped()
        {
            await Navigation.PushAsync(new InfoPage());
        }

        private async void ErrorButton_Clicked(object sender, EventArgs e)
        {
            // DisplayAlert returns true only for the accept button, "Technical Details".
            var showDetails = await DisplayAlert("Communications Error", "The application cannot connect to the server. Please ensure you have a working internet connection.", "Technical Details", "Close");
            if (showDetails)
            {
                var mdt = MDT.Instance;

                // A section, preceded by a blank line, is appended for each flag set at this
                // moment. If no flag is set, the text is empty.
                System.Text.StringBuilder err = new System.Text.StringBuilder();

                if (((App)Application.Current).AuthIsErrored)
                {
                    err.AppendLine();
                    err.AppendLine("Authentication Error: ");
                    err.AppendLine(((App)Application.Current).AuthError);
                }

                if (mdt.ErroredGeneral)
                {
                    err.AppendLine();
                    err.AppendLine("General Errors:");
                    err.AppendLine(string.Join("\n", mdt.GeneralErrors));
                }

                if (mdt.ErroredUpload)
                {
                    err.AppendLine();
                    err.AppendLine("Upload Errors:");
                    err.AppendLine(string.Join("\n", mdt.UploadErrors));
                }

                if (mdt.ErroredDownload)
                {
                    err.AppendLine();
                    err.AppendLine("Download Errors:");
                    err.AppendLine(string.Join("\n", mdt.DownloadErrors));
                }

                if (await DisplayAlert("Error Details", err.ToString(), "Copy to clipboard", "Close"))
                {
                    await Xamarin.Essentials.Clipboard.SetTextAsync(err.ToString());
                }
            }
        }

        private async void Banner_Tapped(object sender, EventArgs e)
        {
            // The tap's parameter must be an OrganisationConfig, otherwise this cast throws.
            var config = (OrganisationConfig)((TappedEventArgs)e).Parameter;
            await LoadOrgPage(config);
        }
        /// <summary>
        /// Blocks a second tap from pushing another page while the first push is still being
        /// awaited.
        /// </summary>
        private bool orgPageLoading = false;
        private async Task LoadOrgPage(OrganisationConfig orgConfig)
        {
            if (!orgPageLoading)
            {
                orgPageLoading = true;
                await Navigation.PushAsync(new OrganisationPage(orgConfig, null, linkedImages), true);
                // Once this page is removed, going back skips the list, and unsubscribing stops
                // Application.Current from holding a reference to this page.
                Navigation.RemovePage(this);
                Application.Current.PropertyChanged -= AppPropertyChanged;
                orgPageLoading = false;
            }
        }
    }
}
