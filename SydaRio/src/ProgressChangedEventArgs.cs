using System;
using SydaRio.ViewModels;

namespace SydaRio
{
    /// <summary>
    /// A file step or a log line of a controller.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        public FileStatusInfo FileStatus { get; set; }

        public Controller Controller { get; set; }

        public LogEntry LogEntry { get; set; }
    }

    public class DownloadFileCountUpdatedEventArgs : EventArgs
    {
        public Controller Controller { get; set; }

        public int Count { get; set; }
    }

    public class BackupRestoreProgressChangedEventArgs : EventArgs
    {
        public Controller Controller { get; set; }

        /// <summary>
        /// 0 to 100.
        /// </summary>
        public int Progress { get; set; }
    }
}
