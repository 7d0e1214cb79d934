namespace CheckBox5_1_Workbench.Properties
{
    /// <summary>
    /// User-scoped settings (stored in the user's user.config): the COM port the CheckBox 5.1 was
    /// last found on, tried first on the next connect.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastComPort
        {
            get
            {
                return ((string)(this["LastComPort"]));
            }
            set
            {
                this["LastComPort"] = value;
            }
        }
    }
}
