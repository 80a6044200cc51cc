/*
 * Backs up a controller into an existing local directory in two phases, with progress shown as one
 * bar. In the first phase the controller prepares its backup data. PFC-series controllers write
 * firmware backup files under /tmp and report progress, which fills 0 to 80 percent. Other
 * controllers run an internal backup only when internal data is selected, and this phase polls
 * until the backup finishes. The second phase downloads and zips files, filling 80 to 100 percent
 * by counting finished files. Event handlers are attached only around the calls that raise them
 * and are detached in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SydaRio.Communication;
using SydaRio.ViewModels.FileSystem;

namespace SydaRio.ViewModels.Sequences
{
    internal class CreateBackupControllerSequence : ControllerSequence
    {
        /// <summary>
        /// File names fetched from /tmp on PFC controllers; firmware_backup_retain is appended to a
        /// copy only when internal data is included and the controller reports full backup/restore
        /// support.
        /// </summary>
        private static readonly string[] _pfcBackupFilesRemote =
        {
            "firmware_backup_settings",
            "firmware_backup_codesys.tgz",
            "firmware_backup_rootfs.tgz",
        };

        /// <summary>
        /// Expected number of files in the download phase, taken from the PFC list length or from
        /// DownloadFileCountUpdated; while it is 0 the progress handler does nothing, which also
        /// avoids dividing by zero.
        /// </summary>
        private int _fileCount;
        /// <summary>
        /// Files that reached a final download status, successful or failed.
        /// </summary>
        private int _filesDone;

        public CreateBackupControllerSequence(LogViewModel model, Controller controller)
            : base(model, controller, false)
        { }

        /// <summary>
        /// Returns true only when no exception or cancellation occurs; a cancellation returns false
        /// silently, other exceptions log their trimmed message and return false. A failed PFC
        /// preparation or internal backup is only logged, and the download phase still runs.
        /// </summary>
        protected override bool DoExecute()
        {
            try
            {
                if (Controller.Information.BaseSeries == BaseSeries.Pfc)
                {
                    // PFC firmware backups need to be done in a two-step process:
                    //   1. Call BackupRestore() on the controller to save all backup information into the backup files.
                    //   2. Backup the directory /tmp with all the relevant backup files.

                    CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_CreatingPfcBackup);

                    try
                    {
                        // Subscribed before InitPfcBackup so that progress reported during
                        // preparation moves the bar through its first 80 percent.
                        Controller.BackupRestoreProgressChanged += Controller_BackupRestoreProgressChanged;

                        if (!Controller.InitPfcBackup(Data.BackupIncludesInternalData, true, CancellationToken))
                        {
                            CreateLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_CreatingPfcBackupFailed);
                        }
                    }
                    finally
                    {
                        // Detached even when InitPfcBackup throws, so later preparation events
                        // cannot move the bar during the download phase.
                        Controller.BackupRestoreProgressChanged -= Controller_BackupRestoreProgressChanged;
                    }
                }
                else
                {
                    if (Data.BackupIncludesInternalData)
                    {
                        // Port authentication is turned back on in the outer finally, on every
                        // exit path.
                        DisablePortAuthentication();

                        // INTERNAL DATA BACKUP
                        CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_BackupStart);

                        // The application is stopped only when the controller restores IP settings
                        // from a cfg file and an application is running; the same flag decides the
                        // restart below.
                        bool restartApplication = (Controller.Information.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile) && Controller.IsApplicationRunning();
                        if (restartApplication)
                        {
                            Controller.SendCommandViaPlcHandler(PlcHandlerNet.PlcCommand.BAK_AS_STOPAPPLICATION);
                            System.Threading.Thread.Sleep(1000);
                        }
                        try
                        {
                            if (Controller.InitInternalDataBackup(false))
                            {
                                CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_BackupWaiting);
                                // Polls once per second, and CheckCancel between polls lets the
                                // user abort; a cancellation still passes through the restart in
                                // finally before the outer catch returns false.
                                while (!Controller.CheckBackupFinished())
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    Model.CheckCancel();
                                }

                                CreateLogEntry(LogEntryStatus.Success, Properties.Resources.LogViewModel_EntryText_BackupSuccess);
                            }
                            else
                            {
                                CreateLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_BackupFailed);
                            }
                        }
                        finally
                        {
                            // The restart runs whether the backup succeeded, failed or was cancelled.
                            if (restartApplication)
                            {
                                Controller.SendCommandViaPlcHandler(PlcHandlerNet.PlcCommand.BAK_AS_RESTARTIFSTOPPED);
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    }
                }

                // Cancellation checkpoint between preparing the backup and downloading it.
                Model.CheckCancel();

                string destDirBackup = Data.SelectedBackupFile;
                // A relative target is resolved against the package file's folder unless the
                // package is a zip or has no path, e.g. "Backups" with a package in folder P
                // becomes P\Backups.
                if (!string.IsNullOrEmpty(destDirBackup) && !Path.IsPathRooted(destDirBackup) && !string.IsNullOrEmpty(Data.Package.Path) && !Data.Package.IsZip)
                {
                    destDirBackup = Path.Combine(Path.GetDirectoryName(Data.Package.Path), destDirBackup);
                }

                // The target must already exist; the exception is caught below, logged, and
                // nothing is downloaded.
                if (string.IsNullOrEmpty(destDirBackup) || !Directory.Exists(destDirBackup))
                {
                    throw new ControllerCommunicationException(string.Format(Properties.Resources.LogViewModel_EntryText_InvalidTargetDirectory, destDirBackup));
                }

                // DOWNLOAD FILES
                CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_StartBackup);
                CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_GetAllFiles);

                // Attached before DownloadFiles so that every file status and count update reaches
                // the handlers below.
                Controller.ProgressChanged += Controller_ProgressChanged;
                Controller.DownloadFileCountUpdated += Controller_DownloadFileCountUpdated;

                try
                {
                    if (Controller.Information.BaseSeries == BaseSeries.Pfc)
                    {
                        // PFC firmware backups need to be done in a two-step process:
                        //   1. Call BackupRestore() on the controller to save all backup information into the backup files (done above).
                        //   2. Backup the directory /tmp with all the relevant backup files.

                        var tmpDirectory = ControllerFileSystemModel.CreateRoot("/tmp") as ControllerFileObject;

                        // ToList copies the static array, so appending the retain file never
                        // changes it.
                        var remoteFiles = _pfcBackupFilesRemote.ToList();
                        if (Data.BackupIncludesInternalData && Controller.Information.BackupRestoreSupport == BackupRestoreSupport.FullSupport)
                            remoteFiles.Add("firmware_backup_retain");
                        // Preset from the list length; a DownloadFileCountUpdated event can still
                        // replace it.
                        _fileCount = remoteFiles.Count;
                        // Each name becomes a file object under the /tmp root; the download is
                        // zipped as a complete backup into the target directory.
                        Controller.DownloadFiles(remoteFiles.Select(x => new ControllerFileObject(tmpDirectory, x, null, null, false)).Cast<FileObject>().ToList(),
                            isForCompleteBackup: true, isZipRequired: true,
                            overwriteZipFile: Data.Configuration.CommonSection.OverwriteFile,
                            targetDirectory: destDirBackup, backupIncludesInternalData: Data.BackupIncludesInternalData, cancel: CancellationToken);
                    }
                    else if (Controller.HasDrives)
                    {
                        var roots = new List<FileObject>();
                        // Drive A: is always backed up, and S: is added first when the SD card is
                        // included.
                        if (Data.BackupIncludesSdCard)
                        {
                            roots = new List<FileObject>
                            {
                                ControllerFileSystemModel.CreateRoot("S:"),
                                ControllerFileSystemModel.CreateRoot("A:"),
                            };
                        }
                        else
                        {
                            roots = new List<FileObject> { ControllerFileSystemModel.CreateRoot("A:") };
                        }
                        Controller.DownloadFiles(roots,
                            isForCompleteBackup: true, isZipRequired: true,
                            overwriteZipFile: Data.Configuration.CommonSection.OverwriteFile,
                            targetDirectory: destDirBackup, backupIncludesInternalData: Data.BackupIncludesInternalData, cancel: CancellationToken);
                    }
                    else
                    {
                        // Controllers without drives are backed up from the filesystem root "/".
                        Controller.DownloadFiles(new List<FileObject> { ControllerFileSystemModel.CreateRoot("/") },
                            isForCompleteBackup: true, isZipRequired: true,
                            overwriteZipFile: Data.Configuration.CommonSection.OverwriteFile,
                            targetDirectory: destDirBackup, backupIncludesInternalData: Data.BackupIncludesInternalData, cancel: CancellationToken);
                    }
                }
                finally
                {
                    Controller.ProgressChanged -= Controller_ProgressChanged;
                    Controller.DownloadFileCountUpdated -= Controller_DownloadFileCountUpdated;
                }

                // A cancel requested after the download finished still makes the method return
                // false.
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
                // Runs after success and after both catch paths.
                ReenablePortAuthentication();
                ShowHyperlinkToWebPage();
            }

            return true;
        }

        private void Controller_DownloadFileCountUpdated(object sender, DownloadFileCountUpdatedEventArgs e)
        {
            // Replaces any preset count with the number the download reports.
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
                        // Integer arithmetic: with 3 files, the first finished file gives 80 +
                        // 20/3 = 86 and the third gives 80 + 60/3 = 100.
                        Progress = 80 + _filesDone * 20 / _fileCount;
                    }
                }
            }
        }

        private void Controller_BackupRestoreProgressChanged(object sender, BackupRestoreProgressChangedEventArgs e)
        {
            // Scales the controller's 0 to 100 into 0 to 80 with integer division, e.g. 55 gives
            // 4400/100 = 44.
            Progress = e.Progress * 80 / 100;
        }
    }
}
