using SydaRio.ViewModels.FileSystem;

namespace SydaRio.ViewModels.Data
{
    /// <summary>
    /// Represents a file that is to be transferred to a controller.
    /// </summary>
    internal class TransferFile
    {
        #region constructors
        /// <summary>
        /// Wraps the plain strings in path types so both constructors end in one place.
        /// </summary>
        public TransferFile(string local, string remote) : this(new LocalFilePath(local), new RemoteFilePath(remote))
        { }

        /// <summary>
        /// Either path may be null; nothing here checks them.
        /// </summary>
        public TransferFile(LocalFilePath local, RemoteFilePath remote)
        {
            LocalPath = local;
            RemotePath = remote;
        }
        #endregion

        #region public properties
        /// <summary>
        /// The files path on the local computer.
        /// </summary>
        public LocalFilePath LocalPath { get; set; }

        /// <summary>
        /// The file's destination path on the controller.
        /// </summary>
        public RemoteFilePath RemotePath { get; set; }
        #endregion
    }
}
