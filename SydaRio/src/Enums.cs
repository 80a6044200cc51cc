/*
 * Declares three enums: the states a file or directory transfer step can report, the ways a
 * controller connection can be made, and two kinds of communication error.
 */
namespace SydaRio
{
    /// <summary>
    /// Reports progress and outcome of a single file or directory transfer step.
    /// </summary>
    public enum FileStatus
    {
            /// <summary>
            /// No member has an explicit value, so values run from 0 in declaration order, and
            /// inserting or reordering members shifts every later value.
            /// </summary>
            UploadStarted,
            UploadFailed,
            UploadWasSuccessful,

            CreatingDirectory,
            CreatedDirectorySuccessfully,
            CreatingDirectoryFailed,

            ErrorFileSize,
            DeletedFile,

            DeletingFile,
            DeletingOfFileFailed,
            DeletingOfFileSuccessful,
            DeletingOfDirectorySuccessful,
            DeletingOfDirectoryFailed,

            DownloadStarted,
            DownloadFailed,
            DownloadWasSuccessful,
            DownloadDirectoryStarted,
            DownloadDirectoryFailed,
            DownloadDirectorySuccessful,

            /// <summary>
            /// Ok is 19, not 0, so a FileStatus left at its default reads UploadStarted.
            /// </summary>
            Ok,
            ErrorCreateDirectory,

            FileNotFound,
    }

    public enum ControllerConnectionType
    {
        Serial,
        Ethernet,
        /// <summary>
        /// None is 2, so a default ControllerConnectionType reads Serial.
        /// </summary>
        None
    }

    public enum CommunicationErrorCode
    {
        Message,
        PathIsAFile
    }
}
