/*
 * Holds user-scoped settings behind one shared synchronized instance. Each property reads and
 * writes its value by name and falls back to the declared default when no user value exists.
 */
namespace splisti.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance for thread-safe access, since SPData.SetData runs on a
        /// background worker while the form reads Settings.Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The tests show that when this is false, fetched rows are stored with type "esplist".
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IsSPList
        {
            get { return ((bool)(this["IsSPList"])); }
            set { this["IsSPList"] = value; }
        }

        /// <summary>
        /// The tests show that turning this and IsHighContrast on gives Form5's summary a
        /// 14.25-point font in yellow on black.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IsLargeFont
        {
            get { return ((bool)(this["IsLargeFont"])); }
            set { this["IsLargeFont"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IsHighContrast
        {
            get { return ((bool)(this["IsHighContrast"])); }
            set { this["IsHighContrast"] = value; }
        }

        // 番組表を取得するチャンネル (カンマ区切り)
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("718,309,729")]
        public string Channel
        {
            // Form1 splits this on ',' both to size its progress bar and to choose which channels
            // to fetch.
            get { return ((string)(this["Channel"])); }
            set { this["Channel"] = value; }
        }
    }
}
