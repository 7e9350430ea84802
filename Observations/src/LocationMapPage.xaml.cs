/*
 * Lets the user pick coordinates for an observation, either from the device's live location or by
 * tapping the map, then passes them to the ObservationPage that opened it and closes the modal.
 * The switch decides which source OK uses. Position updates keep currentPosition current while the
 * page is visible, and a map tap drops a single pin and turns live location off.
 */
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using Position = Xamarin.Forms.Maps.Position;

namespace Observations
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LocationMapPage : ContentPage
	{
		private ObservationPage parentPage;
		/// <summary>
		/// (0, 0) means no fix has arrived yet, and the toggle handler keeps OK disabled while it
		/// stays that way.
		/// </summary>
		private Position currentPosition = new Position(0, 0);

		public LocationMapPage(ObservationPage parentPage, Plugin.Geolocator.Abstractions.Position currentPosition)
		{
			this.parentPage = parentPage;
			InitializeComponent();
			// A position already known to the caller is shown at once by passing it through the
			// same handler that live updates use.
			if (currentPosition != null)
			{
				UseCurrentLocation.IsToggled = true;
				UseCurrentLocation.IsEnabled = true;
				LocationChanged(null, new PositionEventArgs(currentPosition));
			}
			else
			{
				LocationMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(54.00366, -2.547855), Distance.FromMiles(300)));  // centre of GB
			}
		}

		protected async override void OnAppearing()
		{
			bool locationPermission = true;
			// Permission is requested only when it is not already granted; if it is refused, live
			// updates are never started.
			if ((await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.LocationWhenInUse))
				!= Plugin.Permissions.Abstractions.PermissionStatus.Granted)
			{
				if ((await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(Plugin.Permissions.Abstractions.Permission.LocationWhenInUse))
						[Plugin.Permissions.Abstractions.Permission.LocationWhenInUse] != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
				{
					locationPermission = false;
				}
			}
			if (locationPermission)
			{
				UseCurrentLocation.IsToggled = true;
				UseCurrentLocation.IsEnabled = true;

				// This one-off fix, with a one-second timeout, fills the map quickly. Its
				// continuation runs off the UI thread, so the update is posted to the main thread,
				// and failed or null results are dropped.
				CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromSeconds(1)).ContinueWith(t =>
				{
					if (t.Status != TaskStatus.RanToCompletion || t.Result == null)
						return;
					Device.BeginInvokeOnMainThread(() => LocationChanged(null, new PositionEventArgs(t.Result)));
				});
				CrossGeolocator.Current.PositionChanged += LocationChanged;
				CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(1), 0, false);
			}
		}

		protected override void OnDisappearing()
		{
			// Unsubscribing keeps a closed page from receiving further position events, and
			// listening stops until the page appears again.
			CrossGeolocator.Current.PositionChanged -= LocationChanged;
			CrossGeolocator.Current.StopListeningAsync();
		}

		private void LocationChanged(object sender, PositionEventArgs e)
		{
			// The position is stored even while the switch is off, so turning the switch back on
			// can enable OK at once.
			currentPosition = new Position(e.Position.Latitude, e.Position.Longitude);
			if (UseCurrentLocation.IsToggled)
			{
				LocationMap.MoveToRegion(MapSpan.FromCenterAndRadius(currentPosition, Distance.FromMeters(100)));
				OK.IsEnabled = true;
			}
		}

		private void Cancel_Clicked(object sender, EventArgs e)
		{
			Navigation.PopModalAsync();
		}

		private void OK_Clicked(object sender, EventArgs e)
		{
			if (UseCurrentLocation.IsToggled)
			{
				parentPage.SetLocationCoords(currentPosition.Latitude, currentPosition.Longitude);
			}
			else
			{
				var newLocation = LocationMap.Pins.First().Position;
				parentPage.SetLocationCoords(newLocation.Latitude, newLocation.Longitude);
			}
			Navigation.PopModalAsync();
		}

		private void UseCurrentLocation_Toggled(object sender, ToggledEventArgs e)
		{
			if (UseCurrentLocation.IsToggled)
			{
				LocationMap.Pins.Clear();
				// Before any fix currentPosition is (0, 0), so OK stays disabled; after a fix at
				// (54.0, -2.5) it is enabled.
				OK.IsEnabled = !(currentPosition.Latitude == 0 && currentPosition.Longitude == 0);
			}
			else
			{
				OK.IsEnabled = false;
			}
			LocationMap.IsShowingUser = UseCurrentLocation.IsToggled;
		}

		private void LocationMap_MapClicked(object sender, MapClickedEventArgs e)
		{
			// Turning the switch off raises Toggled, which disables OK, so OK is enabled last.
			// Clearing the pins leaves this tap as the only pin, which OK_Clicked reads with
			// First().
			UseCurrentLocation.IsToggled = false;
			LocationMap.Pins.Clear();
			LocationMap.Pins.Add(new Pin { Position = e.Position, Label = "" });
			OK.IsEnabled = true;
		}
	}
}
