/*
 * Declares the user-scoped settings as typed properties over the string-keyed indexer of
 * ApplicationSettingsBase, reached through one shared, synchronized instance. Each property reads
 * and writes the entry whose key equals its name and casts the stored object back to its type.
 * When no value has been saved, the DefaultSettingValue string is converted to that type.
 * User-scoped values persist across runs once Save is called on the instance.
 */
namespace SydaRio.Properties
{
    using System.Collections.Specialized;
    using System.Configuration;

    /// <summary>
    /// The user settings kept between runs; the defaults are also listed in App.config. The history
    /// lists default to null, and their readers create them on first use.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized marks the instance for use from several threads, and every caller shares
        /// this one object through Default.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Set until the settings of an earlier version have been taken over by Upgrade().
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool MustUpgrade
        {
            // The key must match the property name exactly, because the indexer throws
            // SettingsPropertyNotFoundException for an unknown name.
            get { return (bool)this["MustUpgrade"]; }
            set { this["MustUpgrade"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastSelectedConfigurationFile
        {
            // The default is the empty string, not null, so a check for no file needs
            // string.IsNullOrEmpty.
            get { return (string)this["LastSelectedConfigurationFile"]; }
            set { this["LastSelectedConfigurationFile"] = value; }
        }

        /// <summary>
        /// The three Drm accept flags start as false and keep any value that is set and saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DrmAcceptLicense
        {
            get { return (bool)this["DrmAcceptLicense"]; }
            set { this["DrmAcceptLicense"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DrmAcceptProfessional
        {
            get { return (bool)this["DrmAcceptProfessional"]; }
            set { this["DrmAcceptProfessional"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DrmAcceptOnline
        {
            get { return (bool)this["DrmAcceptOnline"]; }
            set { this["DrmAcceptOnline"] = value; }
        }

        /// <summary>
        /// With no DefaultSettingValue, this entry and the other StringCollection entries below
        /// have no value before their first assignment.
        /// </summary>
        [UserScopedSetting]
        public StringCollection EthernetEntryHistory
        {
            get { return (StringCollection)this["EthernetEntryHistory"]; }
            set { this["EthernetEntryHistory"] = value; }
        }

        [UserScopedSetting]
        public StringCollection SelectLocalTargetDirectoryHistory
        {
            get { return (StringCollection)this["SelectLocalTargetDirectoryHistory"]; }
            set { this["SelectLocalTargetDirectoryHistory"] = value; }
        }

        [UserScopedSetting]
        public StringCollection SelectedApplicationFilesHistory
        {
            get { return (StringCollection)this["SelectedApplicationFilesHistory"]; }
            set { this["SelectedApplicationFilesHistory"] = value; }
        }

        [UserScopedSetting]
        public StringCollection SelectedBackupFilesHistory
        {
            get { return (StringCollection)this["SelectedBackupFilesHistory"]; }
            set { this["SelectedBackupFilesHistory"] = value; }
        }

        [UserScopedSetting]
        public StringCollection SelectedDownloadFiles
        {
            get { return (StringCollection)this["SelectedDownloadFiles"]; }
            set { this["SelectedDownloadFiles"] = value; }
        }

        [UserScopedSetting]
        public StringCollection SelectedRestoreFilesHistory
        {
            get { return (StringCollection)this["SelectedRestoreFilesHistory"]; }
            set { this["SelectedRestoreFilesHistory"] = value; }
        }
    }
}
