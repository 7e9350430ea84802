/*
 * Holds the Android resource ids this library's code reads, such as the camera layout, the preview
 * frame and the capture button. The ids are static fields rather than constants, so their values
 * can be changed at runtime. Private constructors keep the nested classes from being instantiated,
 * and warning 1591 about missing XML comments is switched off for this file only.
 */
#pragma warning disable 1591

namespace NorneVia.Platform {
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public class Resource {
		/// <summary>
		/// A static constructor runs before the first field of its class is read, so UpdateIdValues
		/// is called before any id here is used; each nested class repeats this for its own fields.
		/// </summary>
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public class Id {
			
			// aapt resource value: 0x7f010000
			public static int camera_preview = 2130771968;
			
			// aapt resource value: 0x7f010001
			public static int take_photo_button = 2130771969;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public class Layout {
			
			// aapt resource value: 0x7f020000
			public static int activity_camera = 2130837504;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public class String {
			
			// aapt resource value: 0x7f030000
			public static int ApplicationName = 2130903040;
			
			// aapt resource value: 0x7f030001
			public static int Hello = 2130903041;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
	}
}
#pragma warning restore 1591
