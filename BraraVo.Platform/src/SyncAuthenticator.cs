using System;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Accounts;

namespace BraraVo.Platform {
	/// <summary>
	/// A basic authenticator. If you only need a sync adapter and don't need your users to authenticate themselves, this code may be
	/// enough for you.
	/// </summary>
	public class SyncAuthenticator : AbstractAccountAuthenticator {
		/// <summary>
		/// The context is passed to the base class, which builds the binder that
		/// SyncAuthenticatorService returns to the system.
		/// </summary>
		public SyncAuthenticator (Context context) : base (context) { }

		/// <summary>
		/// Called by location within Android that requests an account of our account type be added. This is
		/// called, for instance, when the sync adapter does its first sync, prior to this, there is no
		/// account and hence no sync adapter available.
		/// </summary>
		/// <returns>Always null.</returns>
		/// <param name="response">Response.</param>
		/// <param name="accountType">Account type.</param>
		/// <param name="authTokenType">Auth token type.</param>
		/// <param name="requiredFeatures">Required features.</param>
		/// <param name="options">Options.</param>
		public override Bundle AddAccount (AccountAuthenticatorResponse response, string accountType, string authTokenType, string[] requiredFeatures, Bundle options) {
			// Returning null hands no intent or result back to the caller, so no sign-in screen is
			// shown and no account is created here.
			return null;
		}

		/// <summary>
		/// Null means no confirmation step is run; the existing account is left as it is.
		/// </summary>
		public override Bundle ConfirmCredentials (AccountAuthenticatorResponse response, Account account, Bundle options) {
			return null;
		}

		/// <summary>
		/// The members below throw, so any caller asking for properties, tokens, labels, features
		/// or credential updates gets an exception instead of a value.
		/// </summary>
		public override Bundle EditProperties (AccountAuthenticatorResponse response, string accountType) {
			throw new System.NotSupportedException ();
		}

		public override Bundle GetAuthToken (AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options) {
			throw new System.NotSupportedException ();
		}

		public override string GetAuthTokenLabel (string authTokenType) {
			throw new System.NotSupportedException ();
		}

		public override Bundle HasFeatures (AccountAuthenticatorResponse response, Account account, string[] features) {
			throw new System.NotSupportedException ();
		}

		public override Bundle UpdateCredentials (AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options) {
			throw new System.NotSupportedException ();
		}
	}
}
