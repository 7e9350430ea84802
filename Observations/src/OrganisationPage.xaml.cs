/*
 * Shows one organisation's page: optional custom HTML, buttons to record a good-practice or
 * close-call observation, and a way back to the organisation list. A project id and image list,
 * given to the constructor or the setters, go to the first observation page opened after the
 * safety prompt. They are then cleared, so later observations start unlinked. Each time the page
 * appears, it saves the organisation id as the selected organisation setting.
 */
using System;
using System.Collections.Generic;
using FFImageLoading.Forms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using static Observations.Database;

namespace Observations
{

	public partial class OrganisationPage : ContentPage
	{
		public OrganisationConfig OrgConfig { get; set; }

		private int? linkedProjectId;
		private List<Func<Tuple<byte[], int>>> linkedImages;

		public OrganisationPage(OrganisationConfig orgConfig, int? linkedProjectId, List<Func<Tuple<byte[], int>>> linkedImages)
		{
			OrgConfig = orgConfig;
			this.linkedProjectId = linkedProjectId;
			this.linkedImages = linkedImages;
			// The binding context is set before InitializeComponent, so XAML bindings resolve
			// against this page's properties, such as OrgConfig.
			BindingContext = this;

			InitializeComponent();

			// Null or whitespace HTML leaves the web view as the XAML set it.
			if (!string.IsNullOrWhiteSpace(orgConfig.OrgPageHTML))
			{
				CustomWebView.Source = new HtmlWebViewSource { Html = orgConfig.OrgPageHTML };
			}

			// Tapping the frame reuses the click handler, which ignores its null arguments.
			ChangeOrgFrame.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => ChangeOrgButton_Clicked(null, null)) });
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();
            SetSetting("SelectedOrganisation", OrgConfig.Id.ToString());
        }

        protected async void InfoLabel_Tapped()
        {
			await Navigation.PushAsync(new InfoPage());
		}

		protected async void GoodPractice_Clicked(object sender, EventArgs e)
		{
			await OpenObservationPage(true, (Button)sender);
		}

		protected async void CloseCall_Clicked(object sender, EventArgs e)
		{
			await OpenObservationPage(false, (Button)sender);
		}

		private async System.Threading.Tasks.Task OpenObservationPage(bool goodPractice, Button button)
		{
			// Disabling the button until the prompt and push finish stops repeated taps from
			// opening several pages. It is re-enabled whether the user answers Yes or No.
			button.IsEnabled = false;
			if (await SafePlaceCheck())
			{
				await Navigation.PushAsync(new ObservationPage(goodPractice, OrgConfig, linkedProjectId, linkedImages));
				// The links are used once, by the first confirmed observation only.
				linkedProjectId = null;
				linkedImages = null;
			}
			button.IsEnabled = true;
		}


		protected async System.Threading.Tasks.Task<bool> SafePlaceCheck()
		{
			return await DisplayAlert("Are you in a safe place?", "Please make sure you are safe while recording your observations.", "Yes", "No");
		}

		private async void ChangeOrgButton_Clicked(object sender, EventArgs e)
		{
			// Inserting the list page beneath this one makes the pop reveal it in place of this
			// page.
			Navigation.InsertPageBefore(new OrgListPage(), this);
			await Navigation.PopAsync();
			Navigation.RemovePage(this);
		}

		protected override bool OnBackButtonPressed()
		{
			// Returning false keeps the default back-button handling.
			return false;
		}

		public void SetProject(int projectId)
		{
			linkedProjectId = projectId;
		}

		public void SetLinkedImages(List<Func<Tuple<byte[], int>>> images)
		{
			linkedImages = images;
		}
	}
}
