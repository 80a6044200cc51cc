/*
 * Exposes the [InstallApplication] entries as read-only typed values. File names come back as ""
 * when missing, and numbers and flags fall back to 0 or false.
 */
using System;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [InstallApplication] section: the package's files, the firmware it needs and how the
    /// installation runs. RebootTimeout is in seconds (0: the default).
    /// </summary>
    public class InstallApplicationSection : Section
    {
        public InstallApplicationSection() : base("InstallApplication") { }

        public string ApplicationFile
        {
            get { return GetString("ApplicationFile"); }
        }

        public string SettingsFile
        {
            get { return GetString("SettingsFile"); }
        }

        public string RetainDataFile
        {
            get { return GetString("RetainDataFile"); }
        }

        public string ShadowFile
        {
            get { return GetString("ShadowFile"); }
        }

        public string RequiredFirmwareVersion
        {
            get { return GetString("RequiredFirmwareVersion"); }
        }

        public int RequiredFirmwareIndex
        {
            // 0 when missing or not an integer; File.RequiresFirmwareOnDevice treats 0 as no index
            // requirement.
            get { return GetInt("RequiredFirmwareIndex", 0); }
        }

        public TimeSpan RebootTimeout
        {
            // Parsed as invariant decimal seconds: "90" gives 90 s and "1.5" gives 1.5 s, while
            // "1,5" or a missing entry gives TimeSpan.Zero.
            get { return GetSeconds("RebootTimeout"); }
        }

        public bool SkipReboot
        {
            get { return GetBool("SkipReboot", false); }
        }

        public bool SkipVerifyRuntime
        {
            get { return GetBool("SkipVerifyRuntime", false); }
        }

        public bool UploadBeforeRestore
        {
            get { return GetBool("UploadBeforeRestore", false); }
        }
    }
}
