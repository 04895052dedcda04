namespace EVK75123_Tools.Properties {
    /// <summary>
    ///   User settings of the windows of this part, saved per user with Save().
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int evkWindowState {
            get {
                return ((int)(this["evkWindowState"]));
            }
            set {
                this["evkWindowState"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double evkPosX {
            get {
                return ((double)(this["evkPosX"]));
            }
            set {
                this["evkPosX"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double evkPosY {
            get {
                return ((double)(this["evkPosY"]));
            }
            set {
                this["evkPosY"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("960")]
        public double evkWidth {
            get {
                return ((double)(this["evkWidth"]));
            }
            set {
                this["evkWidth"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("760")]
        public double evkHeight {
            get {
                return ((double)(this["evkHeight"]));
            }
            set {
                this["evkHeight"] = value;
            }
        }
    }
}
