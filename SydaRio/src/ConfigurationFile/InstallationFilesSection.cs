using System.Collections.Generic;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// An [InstallIpk...] or [ExecuteScript...] section: the packages or scripts to run at one
    /// point of an application installation, as File1, File2, ...
    /// </summary>
    public class InstallationFilesSection : Section
    {
        public InstallationFilesSection(string name) : base(name) { }

        public IEnumerable<IpkInstallationEntry> GetFileEntries()
        {
            return GetNumberedEntries<IpkInstallationEntry>("File");
        }

        protected override NumberedEntry CreateNumberedEntry(string baseName, int number, string value, bool isLocked)
        {
            return new IpkInstallationEntry(this, baseName, number, value, isLocked);
        }
    }
}
