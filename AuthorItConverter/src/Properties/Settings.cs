/*
 * Keeps two paths and one integer choice in the user-scoped .NET application-settings store, each
 * read and written through the indexer under a key equal to its property name. Until a value is
 * assigned and saved, the strings read as empty and the integer as 0.
 */
namespace AuthorItConverter.Properties
{
    /// <summary>
    /// The user's last choices, read when the form opens and saved when a conversion starts.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Created once and wrapped by Synchronized, so every caller shares one synchronized
        /// instance; ProgramTests writes to it through reflection before it opens the window.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string LastAuthorItExport
        {
            get { return (string)this["LastAuthorItExport"]; }
            set { this["LastAuthorItExport"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string LastProjectFolder
        {
            get { return (string)this["LastProjectFolder"]; }
            set { this["LastProjectFolder"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int LastPathOption
        {
            get { return (int)this["LastPathOption"]; }
            set { this["LastPathOption"] = value; }
        }
    }
}
