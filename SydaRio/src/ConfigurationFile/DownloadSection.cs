using System.Collections.Generic;
using System.Linq;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [Download] section: the controller files to download (File1, File2, ...), the local
    /// TargetDirectory and ZipFile ("1": into one zip file, "0": as plain files).
    /// </summary>
    public partial class DownloadSection : Section
    {
        public DownloadSection() : base("Download") { }

        public string TargetDirectory
        {
            get { return GetString("TargetDirectory"); }
            set { SetString("TargetDirectory", value); }
        }

        public bool IsTargetDirectoryLocked
        {
            get { return IsEntryLocked("TargetDirectory"); }
        }

        public bool IsZipFile
        {
            get { return GetBool("ZipFile", false); }
            set { SetBool("ZipFile", value); }
        }

        public bool IsZipFileLocked
        {
            get { return IsEntryLocked("ZipFile"); }
        }

        public IEnumerable<NumberedEntry> GetDownloadFiles()
        {
            return GetNumberedEntries<NumberedEntry>("File");
        }

        public IEnumerable<string> GetDownloadFileNames()
        {
            return GetDownloadFiles().Select(x => x.Value);
        }
    }
}
