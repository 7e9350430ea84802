using Android.OS;
using Android.App;
using Android.Content;

namespace BraraVo.Platform {
	/// <summary>
	/// Service for Android's authenticator system. This is how Android initiates UI for account setup.
	/// </summary>
	[Service]
	[IntentFilter (new string [] { "com.xamarin.android.samplesync.ACTION_AUTHENTICATOR_INTENT" })]
	[MetaData ("android.accounts.AccountAuthenticator", Resource = "@xml/authenticator")]
	public class SyncAuthenticatorService : Service {
		// Created in OnCreate, so it is null until the system has created the service.
		private SyncAuthenticator authenticator;

		// The system binds only after OnCreate, so the authenticator exists by this point.
		public override IBinder OnBind (Intent intent) {
			return authenticator.IBinder;
		}

		public override void OnCreate () {
			authenticator = new SyncAuthenticator (this);
		}
	}
}
