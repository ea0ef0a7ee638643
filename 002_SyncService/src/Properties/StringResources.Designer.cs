namespace Galsanex.SyncService.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class StringResources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal StringResources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Galsanex.SyncService.Properties.StringResources", typeof(StringResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string BalloonTip_RunningInBackground {
            get {
                return ResourceManager.GetString("BalloonTip_RunningInBackground", resourceCulture);
            }
        }
        
        internal static string BalloonTip_SyncComplete {
            get {
                return ResourceManager.GetString("BalloonTip_SyncComplete", resourceCulture);
            }
        }
        
        internal static string BalloonTip_Synchronizing {
            get {
                return ResourceManager.GetString("BalloonTip_Synchronizing", resourceCulture);
            }
        }
        
        internal static string BalloonTip_Title {
            get {
                return ResourceManager.GetString("BalloonTip_Title", resourceCulture);
            }
        }
        
        internal static string TrayIcon_Exit {
            get {
                return ResourceManager.GetString("TrayIcon_Exit", resourceCulture);
            }
        }
        
        internal static string TrayIcon_Tooltip {
            get {
                return ResourceManager.GetString("TrayIcon_Tooltip", resourceCulture);
            }
        }
    }
}
