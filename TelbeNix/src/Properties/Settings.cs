/*
 * Keeps eight user-scoped numbers, the position and size of two windows, in one shared settings
 * object. Each property reads and writes the base class's store under its own name, and when no
 * saved value exists the DefaultSettingValue string is converted to a double. Changes stay in
 * memory until Save is called on Default.
 */
namespace TelbeNix.Properties {
    /// <summary>
    /// User settings of TelbeNix: the last position and size of the batch worker and the tester
    /// window.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        /// <summary>
        /// Synchronized wraps the one instance so that reads and writes from several threads are
        /// locked, and every caller shares this object through Default.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The indexer key must match the property name exactly, because the base class finds the
        /// setting by that name; a mismatched key throws when the property is used.
        /// </summary>
        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("100")]
        public double bwPosX {
            get { return (double)this["bwPosX"]; }
            set { this["bwPosX"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("100")]
        public double bwPosY {
            get { return (double)this["bwPosY"]; }
            set { this["bwPosY"] = value; }
        }

        /// <summary>
        /// With the defaults the window opens 900 by 700 at 100,100, and the tester window below
        /// uses the same numbers.
        /// </summary>
        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("900")]
        public double bwWidth {
            get { return (double)this["bwWidth"]; }
            set { this["bwWidth"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("700")]
        public double bwHeight {
            get { return (double)this["bwHeight"]; }
            set { this["bwHeight"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("100")]
        public double testerPosX {
            get { return (double)this["testerPosX"]; }
            set { this["testerPosX"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("100")]
        public double testerPosY {
            get { return (double)this["testerPosY"]; }
            set { this["testerPosY"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("900")]
        public double testerWidth {
            get { return (double)this["testerWidth"]; }
            set { this["testerWidth"] = value; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("700")]
        public double testerHeight {
            get { return (double)this["testerHeight"]; }
            set { this["testerHeight"] = value; }
        }
    }
}
