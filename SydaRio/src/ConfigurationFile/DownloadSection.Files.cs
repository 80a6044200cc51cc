/*
 * Adds a file's path to the section's numbered File entries.
 */
using SydaRio.ViewModels.FileSystem;

namespace SydaRio.ConfigurationFile
{
    public partial class DownloadSection
    {
        public void AddDownloadFile(FileObject file)
        {
            AddNumberedEntry("File", file.Path.Path);
        }
    }
}
