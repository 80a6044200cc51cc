using System.Collections.Generic;
using System.Linq;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [Upload] section: the local files to upload (File1, File2, ...), relative to the
    /// package, and the controller's TargetDirectory.
    /// </summary>
    public class UploadSection : Section
    {
        public UploadSection() : base("Upload") { }

        public string TargetDirectory
        {
            get { return GetString("TargetDirectory"); }
            set { SetString("TargetDirectory", value); }
        }

        public bool IsTargetDirectoryLocked
        {
            get { return IsEntryLocked("TargetDirectory"); }
        }

        public IEnumerable<string> GetUploadFileNames()
        {
            return GetNumberedEntries<NumberedEntry>("File").Select(x => x.Value);
        }
    }
}
