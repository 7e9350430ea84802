/*
 * Holds the Android resource ids for the app's two string resources; both static constructors call
 * ResourceIdManager.UpdateIdValues before any id is read, and the fields are writable statics so
 * that call can change their values at run time.
 */
#pragma warning disable 1591

namespace BraraVo.Platform {
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public class Resource {
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public class String {
			
			// aapt resource value: 0x7f040000
			public static int VELTATOR_AccountType = 2130968576;
			
			// aapt resource value: 0x7f040001
			public static int VELTATOR_ContentAuthority = 2130968577;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
	}
}
#pragma warning restore 1591
