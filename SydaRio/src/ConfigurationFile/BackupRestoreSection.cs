/*
 * Maps the [BackupRestore] section onto typed members: a flag that defaults to false, and a
 * numbered File list that is read, appended to and cleared through the Section base helpers.
 */
using System.Collections.Generic;
using System.Linq;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [BackupRestore] section: the backup files (File1, File2, ...) and CopySdCardContent.
    /// </summary>
    public class BackupRestoreSection : Section
    {
        public BackupRestoreSection() : base("BackupRestore") { }

        public bool CopySdCardContent
        {
            get { return GetBool("CopySdCardContent", false); }
            set { SetBool("CopySdCardContent", value); }
        }

        public IEnumerable<NumberedEntry> GetBackupFileEntries()
        {
            return GetNumberedEntries<NumberedEntry>("File");
        }

        /// <summary>
        /// Returns the same entries as GetBackupFileEntries.
        /// </summary>
        public IEnumerable<NumberedEntry> GetBackupFiles()
        {
            return GetBackupFileEntries();
        }

        public IEnumerable<string> GetBackupFileNames()
        {
            return GetBackupFileEntries().Select(x => x.Value);
        }

        public void AddBackupFile(string fileName)
        {
            AddNumberedEntry("File", fileName);
        }

        public void RemoveBackupFiles()
        {
            // The predicate accepts every entry, so every File entry is removed.
            RemoveNumberedEntries("File", x => true);
        }
    }
}
