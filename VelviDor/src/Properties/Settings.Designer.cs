namespace VelviDor.Properties {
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
        public string tbPic0Channel {
            get {
                return ((string)(this["tbPic0Channel"]));
            }
            set {
                this["tbPic0Channel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string tbColorMapMin {
            get {
                return ((string)(this["tbColorMapMin"]));
            }
            set {
                this["tbColorMapMin"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public string tbColorMapMax {
            get {
                return ((string)(this["tbColorMapMax"]));
            }
            set {
                this["tbColorMapMax"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool cbShowCrossHair0 {
            get {
                return ((bool)(this["cbShowCrossHair0"]));
            }
            set {
                this["cbShowCrossHair0"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Default")]
        public string comboColorMode {
            get {
                return ((string)(this["comboColorMode"]));
            }
            set {
                this["comboColorMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string tbTitle {
            get {
                return ((string)(this["tbTitle"]));
            }
            set {
                this["tbTitle"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool cbShowChannelName0 {
            get {
                return ((bool)(this["cbShowChannelName0"]));
            }
            set {
                this["cbShowChannelName0"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string filenamePresentation0 {
            get {
                return ((string)(this["filenamePresentation0"]));
            }
            set {
                this["filenamePresentation0"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int objectMinPixelCount {
            get {
                return ((int)(this["objectMinPixelCount"]));
            }
            set {
                this["objectMinPixelCount"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int thresholdOffset {
            get {
                return ((int)(this["thresholdOffset"]));
            }
            set {
                this["thresholdOffset"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("80")]
        public int centerX {
            get {
                return ((int)(this["centerX"]));
            }
            set {
                this["centerX"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int centerY {
            get {
                return ((int)(this["centerY"]));
            }
            set {
                this["centerY"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20")]
        public int radius {
            get {
                return ((int)(this["radius"]));
            }
            set {
                this["radius"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int minX {
            get {
                return ((int)(this["minX"]));
            }
            set {
                this["minX"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("157")]
        public int maxX {
            get {
                return ((int)(this["maxX"]));
            }
            set {
                this["maxX"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int minY {
            get {
                return ((int)(this["minY"]));
            }
            set {
                this["minY"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("117")]
        public int maxY {
            get {
                return ((int)(this["maxY"]));
            }
            set {
                this["maxY"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string distThreshold {
            get {
                return ((string)(this["distThreshold"]));
            }
            set {
                this["distThreshold"] = value;
            }
        }
    }
}
