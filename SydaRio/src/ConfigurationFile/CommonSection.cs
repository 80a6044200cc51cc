/*
 * Maps the [Common] section onto typed properties. Each property reads its key through the Section
 * helpers with a fixed default, and most also write it back. Some keys differ from the property
 * names, and a few values are read-only.
 */
using System;
using SydaRio.Workflow;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [Common] section: the task and the options that apply to the whole run.
    /// </summary>
    public class CommonSection : Section
    {
        public CommonSection() : base("Common") { }

        /// <summary>
        /// Null when the configuration names no task.
        /// </summary>
        public MainWorkflow? Workflow
        {
            get
            {
                MainWorkflow workflow;
                // Matching ignores case, so "backup" would match a member named Backup.
                // Enum.TryParse also accepts numeric text such as "3" even if no member has that
                // value. Empty or unknown text gives null.
                return Enum.TryParse(GetString("Workflow"), true, out workflow) ? workflow : (MainWorkflow?)null;
            }
            // Null is stored as an empty string, which the getter reads back as null.
            set { SetString("Workflow", value.HasValue ? value.Value.ToString() : ""); }
        }

        public bool AutoDisablePlcPortAuthentication
        {
            get { return GetBool("AutoDisablePlcPortAuthentication", false); }
        }

        public bool BackupRestoreDeviceSettings
        {
            // Stored under the key "BackupRestore", not the property name.
            get { return GetBool("BackupRestore", false); }
            set { SetBool("BackupRestore", value); }
        }

        public bool DelayCommands
        {
            get { return GetBool("DelayCommands", false); }
            set { SetBool("DelayCommands", value); }
        }

        public bool ErrorSkip
        {
            get { return GetBool("ErrorSkip", false); }
            set { SetBool("ErrorSkip", value); }
        }

        /// <summary>
        /// The only flag in this section that defaults to true.
        /// </summary>
        public bool HostValidation
        {
            get { return GetBool("HostValidation", true); }
            set { SetBool("HostValidation", value); }
        }

        public bool OverwriteFile
        {
            get { return GetBool("OverwriteFile", false); }
            set { SetBool("OverwriteFile", value); }
        }

        public bool ParallelUpload
        {
            // Stored under the key "Parallel".
            get { return GetBool("Parallel", false); }
            set { SetBool("Parallel", value); }
        }

        public bool RestoreKeepsIpSettings
        {
            get { return GetBool("RestoreKeepsIpSettings", false); }
            set { SetBool("RestoreKeepsIpSettings", value); }
        }

        public bool UpdateKeepsApplication
        {
            get { return GetBool("UpdateKeepsApplication", false); }
            set { SetBool("UpdateKeepsApplication", value); }
        }

        public string FirmwareUpdateFile
        {
            get { return GetString("FirmwareUpdateFile"); }
            set { SetString("FirmwareUpdateFile", value); }
        }

        /// <summary>
        /// Read-only here, like the password below; they are only ever taken from the file.
        /// </summary>
        public string PlcLoginUsername
        {
            get { return GetString("PlcLoginUsername"); }
        }

        public string PlcLoginPassword
        {
            get { return GetString("PlcLoginPassword"); }
        }
    }
}
