using System;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// A package or script to install, written as "File1=name.ipk" or, with a timeout in
    /// seconds, "File1=name.ipk;300". A zero timeout means the Timings section's default.
    /// </summary>
    public class IpkInstallationEntry : NumberedEntry
    {
        internal IpkInstallationEntry(Section section, string baseName, int number, string value, bool isLocked)
            : base(section, baseName, number, value, isLocked)
        {
        }

        public string FileName
        {
            get { return Value.Split(';')[0].Trim(); }
        }

        public TimeSpan Timeout
        {
            get
            {
                var parts = Value.Split(';');
                return parts.Length > 1 ? Section.ParseSeconds(parts[1]) : TimeSpan.Zero;
            }
        }
    }
}
