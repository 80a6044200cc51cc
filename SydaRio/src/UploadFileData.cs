using System.IO;
using SydaRio.ViewModels.FileSystem;

namespace SydaRio
{
    /// <summary>
    /// A file to upload with its content; a null Stream means the file is read from its path.
    /// </summary>
    public class UploadFileData
    {
        public FileObject File { get; set; }

        public Stream Stream { get; set; }
    }
}
