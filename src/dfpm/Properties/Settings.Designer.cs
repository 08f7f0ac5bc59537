//------------------------------------------------------------------------------
// User-scoped settings of dfpm, as the Visual Studio settings designer makes them.
// Under Mono they are kept in the user's local data folder.
//------------------------------------------------------------------------------

namespace dfpm.Properties
{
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
        public string DefaultRepository
        {
            get
            {
                return ((string)(this["DefaultRepository"]));
            }
            set
            {
                this["DefaultRepository"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RepositoriesObject
        {
            get
            {
                return ((string)(this["RepositoriesObject"]));
            }
            set
            {
                this["RepositoriesObject"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpgradeSettings
        {
            get
            {
                return ((bool)(this["UpgradeSettings"]));
            }
            set
            {
                this["UpgradeSettings"] = value;
            }
        }
    }
}
