/*
 * Holds the program's settings on top of ApplicationSettingsBase. Each property reads and writes
 * the store through the indexer under a key equal to its own name. When nothing is stored, the
 * DefaultSettingValue text is converted to the property's type. User-scoped values can change at
 * run time and persist only when Save is called on Default. The two application-scoped PINs have
 * getters only and come from the .config file.
 */
using System.Configuration;

namespace PC_ALTADOR.Properties
{
    /// <summary>
    /// The program's saved settings, kept per user; each default is that of the window's field.
    /// ExploreIP is the address that Connect explores for scales on the network. UserPin and
    /// FactoryPin, the settings PINs, are set for each installation in the program's .config file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance, wrapped by Synchronized so that calls from several threads are
        /// serialized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue(@"")]
        public string ScannerPort
        {
            // The key must match the property name exactly; an unknown key makes the indexer throw
            // SettingsPropertyNotFoundException.
            get { return (string)this["ScannerPort"]; }
            set { this["ScannerPort"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"")]
        public string PrinterName
        {
            get { return (string)this["PrinterName"]; }
            set { this["PrinterName"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"")]
        public string DC_Path
        {
            get { return (string)this["DC_Path"]; }
            set { this["DC_Path"] = value; }
        }

        /// <summary>
        /// Boolean defaults are parsed from the text "False", so a new user starts with the option
        /// off.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue(@"False")]
        public bool ShowQR
        {
            get { return (bool)this["ShowQR"]; }
            set { this["ShowQR"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"False")]
        public bool SendKeys
        {
            get { return (bool)this["SendKeys"]; }
            set { this["SendKeys"] = value; }
        }

        /// <summary>
        /// The cast needs the stored value to be an int, so the default text must parse as an
        /// integer.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue(@"0")]
        public int Suffix
        {
            get { return (int)this["Suffix"]; }
            set { this["Suffix"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"False")]
        public bool ExploreCom
        {
            get { return (bool)this["ExploreCom"]; }
            set { this["ExploreCom"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"False")]
        public bool ExploreNET
        {
            get { return (bool)this["ExploreNET"]; }
            set { this["ExploreNET"] = value; }
        }

        /// <summary>
        /// Port numbers are kept as ints and converted from the default text when nothing is
        /// stored.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue(@"8002")]
        public int UDPremoteport
        {
            get { return (int)this["UDPremoteport"]; }
            set { this["UDPremoteport"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"8003")]
        public int UDPlocalport
        {
            get { return (int)this["UDPlocalport"]; }
            set { this["UDPlocalport"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"C:\ALTADOR\PC_ALTADOR.db")]
        public string LogFileDefault
        {
            get { return (string)this["LogFileDefault"]; }
            set { this["LogFileDefault"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"False")]
        public bool Auto_Log
        {
            get { return (bool)this["Auto_Log"]; }
            set { this["Auto_Log"] = value; }
        }

        /// <summary>
        /// Kept as a double; the default text "1" becomes 1.0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue(@"1")]
        public double Min_Stab_Time
        {
            get { return (double)this["Min_Stab_Time"]; }
            set { this["Min_Stab_Time"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"False")]
        public bool Data_Logger
        {
            get { return (bool)this["Data_Logger"]; }
            set { this["Data_Logger"] = value; }
        }

        /// <summary>
        /// Kept as a double like the other numeric thresholds; the default text converts the same
        /// way.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue(@"5000")]
        public double Time_Lapse
        {
            get { return (double)this["Time_Lapse"]; }
            set { this["Time_Lapse"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"False")]
        public bool Force_Unload
        {
            get { return (bool)this["Force_Unload"]; }
            set { this["Force_Unload"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"1")]
        public double Min_Weight
        {
            get { return (double)this["Min_Weight"]; }
            set { this["Min_Weight"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"False")]
        public bool Sound_Sw
        {
            get { return (bool)this["Sound_Sw"]; }
            set { this["Sound_Sw"] = value; }
        }

        /// <summary>
        /// An empty default means no automatic port has been saved yet.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue(@"")]
        public string AutoCom
        {
            get { return (string)this["AutoCom"]; }
            set { this["AutoCom"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"0")]
        public int AutoBaudRate
        {
            get { return (int)this["AutoBaudRate"]; }
            set { this["AutoBaudRate"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"")]
        public string AutoIP
        {
            get { return (string)this["AutoIP"]; }
            set { this["AutoIP"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"0")]
        public int AutoIPremote
        {
            get { return (int)this["AutoIPremote"]; }
            set { this["AutoIPremote"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue(@"0")]
        public int AutoIPlocal
        {
            get { return (int)this["AutoIPlocal"]; }
            set { this["AutoIPlocal"] = value; }
        }

        /// <summary>
        /// Kept as plain text; it is stored per user like the other exploring options.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue(@"255.255.255.255")]
        public string ExploreIP
        {
            get { return (string)this["ExploreIP"]; }
            set { this["ExploreIP"] = value; }
        }

        /// <summary>
        /// Application-scoped, so it has no setter: the value is read from the .config file and
        /// cannot be changed by the program at run time.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue(@"1009")]
        public string UserPin
        {
            get { return (string)this["UserPin"]; }
        }

        /// <summary>
        /// Follows the same rules as UserPin.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue(@"1302")]
        public string FactoryPin
        {
            get { return (string)this["FactoryPin"]; }
        }
    }
}
