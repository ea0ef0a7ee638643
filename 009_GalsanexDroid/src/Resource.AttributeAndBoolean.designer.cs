#pragma warning disable 1591

namespace Galsanex.Droid {
	
	public partial class Resource {
		
		public partial class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}

		public class Boolean {
			
			// aapt resource value: 2130968576
			public const int abc_action_bar_embed_tabs = 2130968576;
			
			// aapt resource value: 2130968577
			public const int abc_config_actionMenuItemAllCaps = 2130968577;
			
			// aapt resource value: 2130968578
			public const int config_materialPreferenceIconSpaceReserved = 2130968578;
			
			// aapt resource value: 2130968579
			public const int mtrl_btn_textappearance_all_caps = 2130968579;
			
			static Boolean() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Boolean() {
			}
		}
	}
}
#pragma warning restore 1591
