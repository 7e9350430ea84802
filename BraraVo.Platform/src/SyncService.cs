/*
 * Keeps one sync adapter for the whole process: OnCreate builds it once, and OnBind returns that
 * adapter's binder to clients binding with the sync action.
 */
using System;
using Android.OS;
using Android.App;
using Android.Content;

namespace BraraVo.Platform {
	[Service]
	[IntentFilter (new String [] { "com.xamarin.android.samplesync.ACTION_SYNC_ADAPTER" })]
	[MetaData ("android.content.SyncAdapter", Resource = "@xml/protected_sync_attendance")]
	public class SyncService : Service {
		private static SyncAdapter syncAdapter = null;
		private static object syncAdapterLock = new object ();

		public override void OnCreate () {
			// The lock and null check stop two concurrent creations from building separate
			// adapters.
			lock (syncAdapterLock) {
				if (syncAdapter == null) {
					syncAdapter = new SyncAdapter (ApplicationContext, true);
				}
			}
		}

		public override IBinder OnBind (Intent intent) {
			return syncAdapter.SyncAdapterBinder;
		}
	}
}
