/*
 * Holds the program's per-user settings on top of ApplicationSettingsBase. That base loads each
 * value from the user's configuration, or, when none is stored, converts the DefaultSettingValue
 * attribute text to the property's type. Every property reads and writes the base indexer under
 * its own name, so each string key must stay equal to its property name. One shared instance,
 * reached through Default, serves the whole program, and Save() on it persists what has changed.
 */
namespace FunctionBlockDesigner.Properties {
    
    
    /// <summary>
    ///   The program's user-scoped settings, each with its default value. Save() (inherited)
    ///   writes the changed values to the user's configuration file.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so its values can be read and written from more than one
        /// thread. The instance is built once, when the class is first used.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// This is the instance callers use. Another Settings object would load and hold its own
        /// values, so changes made through one would not show in the other.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// The default is a bare file name with no folder.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("AliasList.xml")]
        public string AliasListFileDefault {
            get {
                // The indexer returns object. Casting to string gives null instead of throwing
                // when the stored value is null.
                return ((string)(this["AliasListFileDefault"]));
            }
            set {
                // Setting only changes the value held in memory. It reaches the user's
                // configuration file only when Save() is called.
                this["AliasListFileDefault"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Profile.xml")]
        public string ProfileFileDefault {
            get {
                return ((string)(this["ProfileFileDefault"]));
            }
            set {
                this["ProfileFileDefault"] = value;
            }
        }
        
        /// <summary>
        /// The interval is kept as text with a default of "5". A caller that needs seconds must
        /// parse it and handle text that is not a number.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public string DebugPollIntervalInSeconds {
            get {
                return ((string)(this["DebugPollIntervalInSeconds"]));
            }
            set {
                this["DebugPollIntervalInSeconds"] = value;
            }
        }
        
        /// <summary>
        /// This setting and LastFile default to an empty string, so a caller must treat empty as
        /// nothing stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DefaultSaveProgramName {
            get {
                return ((string)(this["DefaultSaveProgramName"]));
            }
            set {
                this["DefaultSaveProgramName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastFile {
            get {
                return ((string)(this["LastFile"]));
            }
            set {
                this["LastFile"] = value;
            }
        }
        
        /// <summary>
        /// Unlike the other properties, this one has no default value attribute, so it can be null
        /// until a collection is assigned. A caller adding to it must check for null first.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        public global::System.Collections.Specialized.StringCollection RecentFiles {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["RecentFiles"]));
            }
            set {
                this["RecentFiles"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool TooltipsEnabled {
            get {
                // The default text "True" is converted to bool when first read. This unboxing cast
                // only works if the stored object is exactly a bool.
                return ((bool)(this["TooltipsEnabled"]));
            }
            set {
                this["TooltipsEnabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool SnapToGrid {
            get {
                return ((bool)(this["SnapToGrid"]));
            }
            set {
                this["SnapToGrid"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowPageBreaks {
            get {
                return ((bool)(this["ShowPageBreaks"]));
            }
            set {
                this["ShowPageBreaks"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowBlockDetails {
            get {
                return ((bool)(this["ShowBlockDetails"]));
            }
            set {
                this["ShowBlockDetails"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowGrid {
            get {
                return ((bool)(this["ShowGrid"]));
            }
            set {
                this["ShowGrid"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowPins {
            get {
                return ((bool)(this["ShowPins"]));
            }
            set {
                this["ShowPins"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AppArrayRegisterNotationEnabled {
            get {
                return ((bool)(this["AppArrayRegisterNotationEnabled"]));
            }
            set {
                this["AppArrayRegisterNotationEnabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseLocalMode {
            get {
                return ((bool)(this["UseLocalMode"]));
            }
            set {
                this["UseLocalMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MeterID {
            get {
                return ((string)(this["MeterID"]));
            }
            set {
                this["MeterID"] = value;
            }
        }
        
        /// <summary>
        /// The default is "Serial". The setter accepts any text, so callers reading it must cope
        /// with values they do not recognise.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Serial")]
        public string ConnectionType {
            get {
                return ((string)(this["ConnectionType"]));
            }
            set {
                this["ConnectionType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TargetIPAddress {
            get {
                return ((string)(this["TargetIPAddress"]));
            }
            set {
                this["TargetIPAddress"] = value;
            }
        }
        
        /// <summary>
        /// This code is stored as plain text in the same user configuration as the other settings,
        /// with an empty default.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PCCUSecurityCode {
            get {
                return ((string)(this["PCCUSecurityCode"]));
            }
            set {
                this["PCCUSecurityCode"] = value;
            }
        }
        
        /// <summary>
        /// The firmware version is kept as text, with a default of "1.0", so it is compared as
        /// whatever the caller parses it into.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1.0")]
        public string CompatibleDeviceFirmware {
            get {
                return ((string)(this["CompatibleDeviceFirmware"]));
            }
            set {
                this["CompatibleDeviceFirmware"] = value;
            }
        }
        
        /// <summary>
        /// The port number is an int with a default of 1, converted from the attribute text on
        /// first read.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int LocalCommPort {
            get {
                return ((int)(this["LocalCommPort"]));
            }
            set {
                this["LocalCommPort"] = value;
            }
        }
        
        /// <summary>
        /// This value is unsigned, with a default of 1. The getter's cast unboxes a uint, so
        /// anything assigned through the indexer under this name must be exactly that type, or the
        /// cast throws.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public uint MaxRangesPerRequest {
            get {
                return ((uint)(this["MaxRangesPerRequest"]));
            }
            set {
                this["MaxRangesPerRequest"] = value;
            }
        }
    }
}
