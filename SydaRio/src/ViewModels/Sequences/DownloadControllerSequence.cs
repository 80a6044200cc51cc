/*
 * Downloads the user-selected controller files into an existing local directory, zipped only when
 * selected, with the bar rising from 10 to 100 percent as files finish. The file count starts as
 * unknown (-1), and the bar does not move until the controller reports a count through
 * DownloadFileCountUpdated. Returns true unless an exception or a cancellation occurs; an empty
 * selection downloads nothing and still returns true.
 */
using System;
using System.IO;
using System.Linq;
using SydaRio.Communication;
using SydaRio.ViewModels.FileSystem;

namespace SydaRio.ViewModels.Sequences
{
    internal class DownloadControllerSequence : ControllerSequence
    {
        private int _fileCount;
        private int _filesDone;

        public DownloadControllerSequence(LogViewModel model, Controller controller)
            : base(model, controller, false)
        { }

        protected override bool DoExecute()
        {
            try
            {
                Model.CheckCancel();

                // Checked before anything is logged or downloaded; the exception is caught below,
                // logged, and returns false.
                if (string.IsNullOrEmpty(Data.SelectedLocalTargetDirectory) || !Directory.Exists(Data.SelectedLocalTargetDirectory))
                {
                    throw new ControllerCommunicationException(
                        string.Format(Properties.Resources.LogViewModel_EntryText_InvalidTargetDirectory, Data.SelectedLocalTargetDirectory));
                }

                CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_StartDownload);

                // DOWNLOAD FILES
                if (Data.SelectedDownloadFiles != null && Data.SelectedDownloadFiles.Count > 0)
                {
                    // -1 marks the count as unknown so the progress handler ignores file events
                    // until a positive count arrives; _filesDone restarts from zero each time this
                    // branch runs.
                    _fileCount = -1;
                    _filesDone = 0;

                    Controller.DownloadFileCountUpdated += Controller_DownloadFileCountUpdated;
                    Controller.ProgressChanged += Controller_ProgressChanged;

                    try
                    {
                        // Entries whose path is "..." are left out; unlike the backup sequence
                        // this is not a complete backup, and zipping follows the user's choice.
                        Controller.DownloadFiles(Data.SelectedDownloadFiles.Where(x => x.Path.Path != "...").ToList(),
                            isForCompleteBackup: false, isZipRequired: Data.IsZipSelected,
                            overwriteZipFile: Data.Configuration.CommonSection.OverwriteFile,
                            targetDirectory: Data.SelectedLocalTargetDirectory, backupIncludesInternalData: false, cancel: CancellationToken);
                    }
                    finally
                    {
                        Controller.DownloadFileCountUpdated -= Controller_DownloadFileCountUpdated;
                        Controller.ProgressChanged -= Controller_ProgressChanged;
                    }
                }

                Model.CheckCancel();
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_Exception, ex.Message.Trim()));
                return false;
            }
            finally
            {
                // No port authentication is changed here, so only the web-page link is shown on
                // exit.
                ShowHyperlinkToWebPage();
            }
            return true;
        }

        private void Controller_DownloadFileCountUpdated(object sender, DownloadFileCountUpdatedEventArgs e)
        {
            _fileCount = e.Count;
        }

        private void Controller_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (_fileCount > 0)
            {
                if (e.FileStatus != null)
                {
                    if (e.FileStatus.Status == FileStatus.DownloadWasSuccessful || e.FileStatus.Status == FileStatus.DownloadFailed)
                    {
                        _filesDone++;
                        // Integer arithmetic: with 4 files, successive finished files give 10 +
                        // 90/4 = 32, then 55, 77 and 100.
                        Progress = 10 + _filesDone * 90 / _fileCount;
                    }
                }
            }
        }
    }
}
