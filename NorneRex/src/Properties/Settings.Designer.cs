namespace NorneRex.Properties {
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
        public int dlWindowState {
            get {
                return ((int)(this["dlWindowState"]));
            }
            set {
                this["dlWindowState"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double dlPosX {
            get {
                return ((double)(this["dlPosX"]));
            }
            set {
                this["dlPosX"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double dlPosY {
            get {
                return ((double)(this["dlPosY"]));
            }
            set {
                this["dlPosY"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("560")]
        public double dlWidth {
            get {
                return ((double)(this["dlWidth"]));
            }
            set {
                this["dlWidth"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("380")]
        public double dlHeight {
            get {
                return ((double)(this["dlHeight"]));
            }
            set {
                this["dlHeight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int dlFlashTarget {
            get {
                return ((int)(this["dlFlashTarget"]));
            }
            set {
                this["dlFlashTarget"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string dlFilename {
            get {
                return ((string)(this["dlFilename"]));
            }
            set {
                this["dlFilename"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0x0")]
        public string dlFlashAddress {
            get {
                return ((string)(this["dlFlashAddress"]));
            }
            set {
                this["dlFlashAddress"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int dlFlashId {
            get {
                return ((int)(this["dlFlashId"]));
            }
            set {
                this["dlFlashId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string dlOtpDeviceType {
            get {
                return ((string)(this["dlOtpDeviceType"]));
            }
            set {
                this["dlOtpDeviceType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string dlOtpMacAddr {
            get {
                return ((string)(this["dlOtpMacAddr"]));
            }
            set {
                this["dlOtpMacAddr"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string dlOtpSequentialNr {
            get {
                return ((string)(this["dlOtpSequentialNr"]));
            }
            set {
                this["dlOtpSequentialNr"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string dlOtpMaterialNumber {
            get {
                return ((string)(this["dlOtpMaterialNumber"]));
            }
            set {
                this["dlOtpMaterialNumber"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string dlOtpRevision {
            get {
                return ((string)(this["dlOtpRevision"]));
            }
            set {
                this["dlOtpRevision"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int obsWindowState {
            get {
                return ((int)(this["obsWindowState"]));
            }
            set {
                this["obsWindowState"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double obsPosX {
            get {
                return ((double)(this["obsPosX"]));
            }
            set {
                this["obsPosX"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double obsPosY {
            get {
                return ((double)(this["obsPosY"]));
            }
            set {
                this["obsPosY"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("400")]
        public double obsWidth {
            get {
                return ((double)(this["obsWidth"]));
            }
            set {
                this["obsWidth"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("320")]
        public double obsHeight {
            get {
                return ((double)(this["obsHeight"]));
            }
            set {
                this["obsHeight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string obsRegisterAddress {
            get {
                return ((string)(this["obsRegisterAddress"]));
            }
            set {
                this["obsRegisterAddress"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public string obsReadInterval {
            get {
                return ((string)(this["obsReadInterval"]));
            }
            set {
                this["obsReadInterval"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int obsDisplayStyle {
            get {
                return ((int)(this["obsDisplayStyle"]));
            }
            set {
                this["obsDisplayStyle"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string colorMapStart {
            get {
                return ((string)(this["colorMapStart"]));
            }
            set {
                this["colorMapStart"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3000")]
        public string colorMapEnd {
            get {
                return ((string)(this["colorMapEnd"]));
            }
            set {
                this["colorMapEnd"] = value;
            }
        }
    }
}
