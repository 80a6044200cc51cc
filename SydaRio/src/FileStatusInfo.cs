using SydaRio.ViewModels.FileSystem;

namespace SydaRio
{
    /// <summary>
    /// The state of one file or directory in a transfer.
    /// </summary>
    public class FileStatusInfo
    {
        public FileStatusInfo()
        {
        }

        public FileStatusInfo(FileObject file)
        {
            Path = file?.Path?.Path;
        }

        public string Path { get; set; }

        public FileStatus Status { get; set; }
    }
}
