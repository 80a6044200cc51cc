/*
 * Installs an application package on a controller as one long sequence: it first downloads backup
 * files and retain data from the device, checks the firmware against the configured version or
 * index and updates it from the package when they differ, then restores settings and the project
 * from the package. It installs IPK and script files at several fixed points, puts the backups
 * back, uploads new files, reboots, optionally synchronizes licenses and finally uploads a shadow
 * file. DoExecute drives these steps, each phase inside its own SSH unlock scope, and maps each
 * step onto a slice of the 0 to 100 Progress scale. Once the try block is entered, delay slots up
 * to DelayCount are consumed as steps finish and the finally block waits out the rest.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SydaRio.Communication;
using SydaRio.Communication.Drm;
using SydaRio.ConfigurationFile;
using SydaRio.ConfigurationFile.LicensesSection;
using SydaRio.Data;
using SydaRio.Drm;
using SydaRio.Properties;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;

namespace SydaRio.ViewModels.Sequences
{
    /// <summary>
    /// Each step reports failure by throwing ApplicationException; DoExecute catches it, logs the
    /// message and returns false, so steps after the failing one are not run.
    /// </summary>
    internal class InstallApplicationSequence : ControllerSequence
    {
        #region Constants

        /// <summary>
        /// Total number of WaitDelay slots in one run of DoExecute; the finally block waits every
        /// slot from the current delayCount up to this value, so slots skipped by an early
        /// exception are still waited.
        /// </summary>
        public const int DelayCount = 5;

        #endregion

        #region Constructors

        public InstallApplicationSequence(LogViewModel model, Controller controller, LicenseLocker locker, DrmIntegration drm)
            : base(model, controller, false)
        {
            //if sync licenses, check for licenses
            if (this.Data.SelectedContinueOption == ContinueOption.SynchronizeLicenses)
            {
                // A sync sub-sequence is created only when at least one configured license has a
                // nonzero Count or Points; otherwise _syncLicenseSequence stays null and both
                // SynchronizeLicenses and the IO check unlock are skipped.
                if (this.Data.Configuration.LicensesSection.GetLicenses().Any(x => x.Count != 0 || x.Points != 0))
                {
                    // The sub-sequence is built with LockLicensesLater and SkipUnlockIoCheck set;
                    // DoExecute opens the IO check port unlock itself around reboot and
                    // synchronization whenever this field is non-null.
                    _syncLicenseSequence = new SynchronizeLicensesControllerSequence(model, controller, locker, drm, true)
                    {
                        LockLicensesLater = true,
                        SkipUnlockIoCheck = true
                    };
                }
            }
        }

        #endregion

        #region Properties

        protected override bool DelayCommands
        {
            get { return true; }
        }

        /// <summary>
        /// Stays null when another continue option is selected or no license has a nonzero Count or
        /// Points; a null field makes SynchronizeLicenses only set Progress to 90.
        /// </summary>
        private readonly SynchronizeLicensesControllerSequence _syncLicenseSequence;
        /// <summary>
        /// Set by DownloadBackupFiles only when it actually downloaded files, so UploadBackupFiles
        /// skips the upload when nothing was backed up.
        /// </summary>
        private bool _needsUploadBackupFiles;
        /// <summary>
        /// Read from the workflow data on each access; when true, DownloadBackupFiles backs up
        /// retain data and UploadBackupFiles restores it from /tmp/firmware_backup_retain unless
        /// RestoreRetainFile is set.
        /// </summary>
        private bool BackupRestoreRetain
        {
            get { return this.Data.BackupIncludesInternalData; }
        }

        /// <summary>
        /// Set at the start of DoExecute when the configuration names a retain data file; it
        /// switches the retain restore from the backed-up copy to the file taken from the package.
        /// </summary>
        private bool RestoreRetainFile { get; set; }

        /// <summary>
        /// Set just before the required firmware update runs, so SynchronizeLicenses re-reads the
        /// controller identification first.
        /// </summary>
        private bool WasFirmareUpdated { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Uploads the package's settings file to /tmp/firmware_backup_settings and starts a
        /// restore from it; an empty SettingsFile setting skips the step, while a name not in the
        /// package throws before anything is uploaded.
        /// </summary>
        private void RestoreSettings()
        {
            var settingsFile = this.Data.Configuration.InstallApplicationSection.SettingsFile;
            if (!String.IsNullOrEmpty(settingsFile))
            {
                if (!this.Data.Package.Contains(settingsFile))
                    throw new ApplicationException(String.Format(Resources.LogViewModel_EntryText_SettingsFileNotFound, settingsFile));
            
                // When RestoreKeepsIpSettings is set, the settings stream is rewritten with the
                // controller's current IP settings; otherwise newStream is null, which using
                // accepts, and the original stream is uploaded.
                using (var origStream = this.Data.Package.GetFile(settingsFile))
                using (var newStream = this.Data.RestoreKeepsIpSettings
                    ? SettingsManipulator.ReplaceIpSettingsInStream(origStream, true, this.Controller.Information)
                    : null)
                {
                    this.Controller.UploadFileWithProgress(newStream ?? origStream, "firmware_backup_settings", "/tmp/");
                }

                try
                {
                    // The handler is attached only for the duration of InitPfcRestore and detached
                    // in finally, so a failed restore does not leave it subscribed.
                    this.Controller.BackupRestoreProgressChanged += Controller_SettingsBackupRestoreProgressChanged;
                    if (!this.Controller.InitPfcRestore(false, true, new List<string> { "/tmp/firmware_backup_settings" }, CancellationToken))
                    {
                        throw new ApplicationException(Resources.LogViewModel_EntryText_CouldNotRestoreSettings);
                    }
                }
                finally
                {
                    this.Controller.BackupRestoreProgressChanged -= Controller_SettingsBackupRestoreProgressChanged;
                }
            }
        }

        void Controller_SettingsBackupRestoreProgressChanged(object sender, BackupRestoreProgressChangedEventArgs e)
        {
            // Maps restore progress onto 21 to 25: a value of 50 gives 21 + 50 * 4 / 100 = 23, and
            // 100 gives 25.
            Progress = 21 + e.Progress * 4 / 100;
        }

        /// <summary>
        /// Uploads the package's application archive as /tmp/firmware_backup_codesys.tgz and
        /// restores it through InitPfcRestore, with the same empty-setting skip and not-found
        /// exception as RestoreSettings.
        /// </summary>
        private void RestoreProject()
        {
            var applicationFile = this.Data.Configuration.InstallApplicationSection.ApplicationFile;
            if (!String.IsNullOrEmpty(applicationFile))
            {
                if (!this.Data.Package.Contains(applicationFile))
                    throw new ApplicationException(String.Format(Resources.LogViewModel_EntryText_ApplicationFileNotFound, applicationFile));

                //upload new TAR.GZ (rename to codesys.tgz)
                using (var stream = this.Data.Package.GetFile(applicationFile))
                {
                    this.Controller.UploadFileWithProgress(stream, "firmware_backup_codesys.tgz", "/tmp/");
                }

                try
                {
                    this.Controller.BackupRestoreProgressChanged += Controller_ProjectBackupRestoreProgressChanged;

                    if (!this.Controller.InitPfcRestore(false, true, new List<string> { "/tmp/firmware_backup_codesys.tgz" }, CancellationToken))
                    {
                        throw new ApplicationException(Resources.LogViewModel_EntryText_CouldNotRestoreApplication);
                    }
                }
                finally
                {
                    this.Controller.BackupRestoreProgressChanged -= Controller_ProjectBackupRestoreProgressChanged;
                }

                // Retain data is deleted only after the project restore succeeded and only when
                // CommandsAfterUpload holds the boot project delete command; a null command list
                // skips the check.
                var commands = this.Data.CommandsAfterUpload;
                if (commands != null)
                {
                    if (commands.Any(x => x.Command == PlcHandlerNet.PlcCommand.OnlineCmdBootprjDelete))
                    {
                        //delete retain data (in case of corrupted retain data)
                        if (!this.Controller.DeleteRetain())
                        {
                            throw new ApplicationException(Resources.LogViewModel_EntryText_CouldNotDeleteRetainData);
                        }
                    }
                }
            }
        }

        void Controller_ProjectBackupRestoreProgressChanged(object sender, BackupRestoreProgressChangedEventArgs e)
        {
            // Maps restore progress onto 35 to 45: a value of 50 gives 35 + 50 * 10 / 100 = 40.
            Progress = 35 + e.Progress * 10 / 100;
        }

        /// <summary>
        /// Runs the license sub-sequence when one was created, feeding its progress into 80 to 90;
        /// Progress ends at 90 whether or not a sync ran.
        /// </summary>
        private void SynchronizeLicenses()
        {
            //synchronize licenses
            if (_syncLicenseSequence != null)
            {
                CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_InstallApplication_StartingLicenseSynchronization);

                try
                {
                    //we need a new license update table after the firmware update
                    if (WasFirmareUpdated)
                    {
                        Controller.Information.ReadIdentification();
                    }
                    // Subscribed per call and removed in finally, so a failed or throwing Execute
                    // leaves no handler behind.
                    _syncLicenseSequence.ProgressChanged += _syncLicenseSequence_ProgressChanged;
                    if (!_syncLicenseSequence.Execute())
                    {
                        throw new ApplicationException(Resources.LogViewModel_EntryText_InstallApplication_SynchronizingLicensesFailed);
                    }
                }
                finally
                {
                    _syncLicenseSequence.ProgressChanged -= _syncLicenseSequence_ProgressChanged;
                }
            }
            Progress = 90;
        }

        void _syncLicenseSequence_ProgressChanged(object sender, EventArgs e)
        {
            // A sub-sequence progress of 50 gives 80 + 50 / 10 = 85.
            Progress = 80 + _syncLicenseSequence.Progress / 10;
        }

        /// <summary>
        /// Compares the controller's firmware with the configuration and returns both sides as text
        /// for log messages. A non-empty RequiredFirmwareVersion wins and is compared as parsed
        /// FirmwareVersion values; otherwise a nonzero RequiredFirmwareIndex is compared with the
        /// controller's FirmwareIndex. With neither set, both strings stay empty and the method
        /// returns true.
        /// </summary>
        public static bool MatchesFirmware(WorkflowData data, Controller controller, out string requiredVersionString, out string installedVersionString)
        {
            var diff = false;
            requiredVersionString = "";
            installedVersionString = "";
            if (!String.IsNullOrEmpty(data.Configuration.InstallApplicationSection.RequiredFirmwareVersion))
            {
                requiredVersionString = data.Configuration.InstallApplicationSection.RequiredFirmwareVersion;
                installedVersionString = controller.Information.Identification.SoftwareVersion;
                var required = FirmwareVersion.AsFirmwareVersion(requiredVersionString);
                var installed = FirmwareVersion.AsFirmwareVersion(installedVersionString);

                diff = required != installed;
            }
            else if (data.Configuration.InstallApplicationSection.RequiredFirmwareIndex != 0)
            {
                // Indexes are shown with two digits, so index 3 becomes FW03 and index 12 becomes
                // FW12.
                requiredVersionString = string.Format("FW{0:00}", data.Configuration.InstallApplicationSection.RequiredFirmwareIndex);
                installedVersionString = string.Format("FW{0:00}", controller.Information.Identification.FirmwareIndex);
                diff = controller.Information.Identification.FirmwareIndex != data.Configuration.InstallApplicationSection.RequiredFirmwareIndex;
            }
            return !diff;
        }

        /// <summary>
        /// Does nothing when neither a version nor an index is configured. On a mismatch it runs
        /// the pre-update IPK and script files and then a firmware update from the package's update
        /// file.
        /// </summary>
        private void VerifyFirmware()
        {
            if (this.Data.Configuration.InstallApplicationSection.RequiredFirmwareIndex != 0
                || !String.IsNullOrEmpty(this.Data.Configuration.InstallApplicationSection.RequiredFirmwareVersion))
            {
                string requiredVersionString;
                string installedVersionString;

                if (!MatchesFirmware(Data, Controller, out requiredVersionString, out installedVersionString))
                {
                    var updateSequence = new UpdateSubSequence(Model, this.Controller);
                    // Without an update file the mismatch cannot be resolved, so the installed and
                    // required versions are reported and the whole installation fails.
                    if (!updateSequence.HasUpdateFile)
                    {
                        throw new ApplicationException(String.Format(Resources.LogViewModel_EntryText_FirmwareVersionMismatch, installedVersionString, requiredVersionString));
                    }

                    CreateLogEntry(LogEntryStatus.Info, String.Format(Resources.LogViewModel_EntryText_RequiredFirmwareUpdateStarting, installedVersionString, requiredVersionString));
                    WasFirmareUpdated = true;
                    // Pre-update files use progress 11 to 13 and 13 to 15, between the backup step
                    // at 10 and the settings phase at 20.
                    InstallIpkFiles(this.Data.Configuration.InstallIpkBeforeFirmwareUpdateSection.GetFileEntries(), 11, 2);
                    ExecuteScriptFiles(this.Data.Configuration.ExecuteScriptBeforeFirmwareUpdateSection.GetFileEntries(), 13, 2);
                    if (!updateSequence.Execute())
                    {
                        throw new ApplicationException(Resources.LogViewModel_EntryText_RequiredFirmwareUpdateFailed);
                    }
                }
                else
                {
                    CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_FirmwareVersionOk);

                    // When no update is needed, this waits delay slots 0 to 2. That keeps the same
                    // number of delays as the update path, and matches delayCount = 3 in DoExecute.
                    for (int i = 0; i < UpdateControllerSequence.DelayCount; i++)
                    {
                        WaitDelay(i);
                    }
                }
            }
        }

        /// <summary>
        /// Installs each entry as an IPK package after upload; a failing install throws and the
        /// remaining files are not handled.
        /// </summary>
        private void InstallIpkFiles(IEnumerable<IpkInstallationEntry> files, int startProgress, int progressRange)
        {
            UploadAndHandleFiles(files, startProgress, progressRange, (filename, timeout) =>
            {
                // An entry timeout of zero falls back to the IpkInstallationTimeout from the
                // timings section.
                if (!this.Controller.InstallIpkFile(filename,
                    timeout != TimeSpan.Zero ? timeout : Data.Configuration.TimingsSection.IpkInstallationTimeout))
                {
                    throw new ApplicationException(Resources.LogViewModel_EntryText_InstallingIpkFilesFailed);
                }
            });
        }

        /// <summary>
        /// Same flow as InstallIpkFiles, but each uploaded file is run as a script, with the same
        /// timeout fallback.
        /// </summary>
        private void ExecuteScriptFiles(IEnumerable<IpkInstallationEntry> files, int startProgress, int progressRange)
        {
            UploadAndHandleFiles(files, startProgress, progressRange, (filename, timeout) =>
            {
                if (!this.Controller.ExecuteScriptFile(filename,
                    timeout != TimeSpan.Zero ? timeout : Data.Configuration.TimingsSection.IpkInstallationTimeout))
                {
                    throw new ApplicationException(Resources.LogViewModel_EntryText_ExecutingScriptFilesFailed);
                }
            });
        }

        /// <summary>
        /// Shared loop for IPK and script entries: each file is read from the package, uploaded to
        /// /tmp/ under its bare file name, then passed to handle with that name and the entry's
        /// timeout. Progress advances from startProgress to startProgress + progressRange in
        /// integer steps per file.
        /// </summary>
        private void UploadAndHandleFiles(IEnumerable<IpkInstallationEntry> files, int startProgress, int progressRange, Action<string, TimeSpan> handle)
        {
            Model.CheckCancel();
            Progress = startProgress;

            var currentProcessing = 0;

            // Enumerated once so the count used for progress matches the items iterated.
            var filesList = files.ToList();

            foreach (var file in filesList)
            {
                Model.CheckCancel();
                // Only the file name part is kept, so an entry stored in a package subfolder still
                // lands directly in /tmp/ and handle receives that short name.
                var filename = new LocalFilePath(file.FileName).GetFileName();
                using (var stream = this.Data.Package.GetFile(file.FileName))
                {
                    this.Controller.UploadFileWithProgress(stream, filename, "/tmp/");
                }
                handle(filename, file.Timeout);

                currentProcessing++;
                // With startProgress 22, range 3 and two files, integer division gives 22 + 3 * 1
                // / 2 = 23 after the first file and 25 after the second.
                Progress = startProgress + progressRange * currentProcessing / filesList.Count;
            }

            // Also reached for an empty list, where the loop never divides by the zero count and
            // Progress jumps straight to the end of the range.
            Progress = startProgress + progressRange;
        }

        /// <summary>
        /// Runs first in DoExecute, so the device's files and retain data are saved before the
        /// firmware, settings or project change. Retain data is first written on the controller by
        /// InitPfcBackup and then downloaded together with the configured backup files.
        /// </summary>
        public void DownloadBackupFiles()
        {
            Model.CheckCancel();

            if (BackupRestoreRetain)
            {
                if (!this.Controller.InitPfcBackup(withRetain: true, withRegularBackup: false))
                {
                    throw new ApplicationException(Resources.LogViewModel_EntryText_CouldNotBackupRetain);
                }
            }

            var files = new List<FileObject>();

            if (Data.BackupAndRestoreFiles != null)
            {
                files.AddRange(Data.BackupAndRestoreFiles);
            }

            if (BackupRestoreRetain)
            {
                // This is the same path UploadBackupFiles later restores retain data from.
                files.Add(ControllerFileSystemModel.CreateRoot("/tmp/firmware_backup_retain"));
            }

            // With nothing to fetch the download is skipped and _needsUploadBackupFiles stays
            // false.
            if (files.Count > 0)
            {
                _needsUploadBackupFiles = true;

                CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_CreateBackupFiles);
                this.Controller.DownloadFiles(files, false, true, true, "", false, CancellationToken);
            }
        }

        /// <summary>
        /// Puts the backup taken by DownloadBackupFiles back after the project restore. The archive
        /// at Controller.FilePath is extracted and uploaded only if that file exists.
        /// </summary>
        private void UploadBackupFiles()
        {
            Model.CheckCancel();

            if (_needsUploadBackupFiles)
            {
                CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_UploadingBackupFiles);
                if (System.IO.File.Exists(this.Controller.FilePath))
                {
                    this.Controller.UploadBackupFiles(ZipFileHelper.ExtractZipFile(this.Controller.FilePath), false, CancellationToken);
                }
            }

            // When RestoreRetainFile is set, UploadNewFiles restores the package's retain file
            // instead, so restoring the backed-up retain here is skipped.
            if (BackupRestoreRetain && !RestoreRetainFile)
            {
                if (!this.Controller.InitPfcRestore(true, true, new List<string> { "/tmp/firmware_backup_retain" }))
                {
                    throw new ApplicationException(Resources.LogViewModel_EntryText_CouldNotRestoreRetain);
                }
            }
        }

        /// <summary>
        /// Uploads the user-selected files to the configured target directory and, when the package
        /// names a retain data file, uploads it and restores retain from it.
        /// </summary>
        private void UploadNewFiles()
        {
            //upload files
            if (this.Data.SelectedUploadFiles.Count > 0)
            {
                var targetDirectory = this.Data.Configuration.UploadSection.TargetDirectory;
                this.UploadFiles(this.Data.SelectedUploadFiles, targetDirectory);
            }

            //upload retain
            if (RestoreRetainFile)
            {
                var retainDataFile = this.Data.Configuration.InstallApplicationSection.RetainDataFile;
                using (var stream = this.Data.Package.GetFile(retainDataFile))
                {
                    this.Controller.UploadFileWithProgress(stream, "/tmp/firmware_backup_retain", "/tmp/");
                }

                if (!this.Controller.InitPfcRestore(true, true, new List<string> { "/tmp/firmware_backup_retain" }))
                {
                    throw new ApplicationException(Resources.LogViewModel_EntryText_CouldNotRestoreRetain);
                }
            }
        }

        /// <summary>
        /// A zero RebootTimeout means 120 seconds; a false result from Reboot throws.
        /// </summary>
        private void Reboot()
        {
            CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_RestartingController);
            var timeout = this.Data.Configuration.InstallApplicationSection.RebootTimeout;
            if (!this.Controller.Reboot(timeout == TimeSpan.Zero ? TimeSpan.FromSeconds(120) : timeout, true))
            {
                throw new ApplicationException(Resources.LogViewModel_EntryText_RestartingControllerFailed);
            }
            CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_RestartingControllerFinished);
        }

        /// <summary>
        /// Uploads the package's shadow file into /etc/ under the name shadow as the last step; an
        /// empty setting skips it and a name not in the package throws.
        /// </summary>
        private void UploadShadow()
        {
            var shadowFile = this.Data.Configuration.InstallApplicationSection.ShadowFile;
            if (!String.IsNullOrEmpty(shadowFile))
            {
                if (!this.Data.Package.Contains(shadowFile))
                    throw new ApplicationException(String.Format(Resources.LogViewModel_EntryText_ShadowFileNotFound, shadowFile));

                using (var stream = this.Data.Package.GetFile(shadowFile))
                {
                    this.Controller.UploadFileWithProgress(stream, "shadow", "/etc/");
                }
            }
        }

        /// <summary>
        /// Runs the installation phases in a fixed order and returns true only if every phase
        /// finished; any exception is logged and turns into false.
        /// </summary>
        protected override bool DoExecute()
        {
            string requiredVersionString;
            string installedVersionString;

            // This check sits before the try block, so a mismatch returns without waiting delay
            // slots or showing the web page link.
            if (Data.Configuration.RequiresFirmwareOnDevice && !MatchesFirmware(Data, Controller, out requiredVersionString, out installedVersionString))
            {
                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Resources.LogViewModel_EntryText_FirmwareVersionMismatch, installedVersionString, requiredVersionString));
                return false;
            }

            RestoreRetainFile = !string.IsNullOrEmpty(Data.Configuration.InstallApplicationSection.RetainDataFile);

            // delayCount counts delay slots already used. It is set to 3 once the firmware check passes,
            // because VerifyFirmware's matching branch waits slots 0 to 2. The later steps
            // continue from slot 3, and the finally block waits any slots still left.
            int delayCount = 0;

            Progress = 0;

            try
            {
                // Each phase opens its own UnlockSshIfRequired scope, disposed when the phase
                // ends; the nested firmware update runs inside this first scope and skips its own
                // SSH unlock.
                using (UnlockSshIfRequired(true))
                {
                    DownloadBackupFiles();

                    Progress = 10;
                    Model.CheckCancel();

                    VerifyFirmware();

                    //firmware version is ok (now or after firmware update)
                    delayCount = UpdateControllerSequence.DelayCount;
                }

                using (UnlockSshIfRequired(true))
                {
                    Progress = 20;

                    //verify eruntime version
                    if (!Data.Configuration.InstallApplicationSection.SkipVerifyRuntime)
                    {
                        this.Controller.VerifyEruntime();
                    }

                    Progress = 21;

                    //ipk files special
                    InstallIpkFiles(Data.Configuration.InstallIpkBeforeSettingsSection.GetFileEntries(), 22, 3);
                    //executable files 
                    ExecuteScriptFiles(Data.Configuration.ExecuteScriptBeforeSettingsSection.GetFileEntries(), 25, 3);

                    //restore settings
                    RestoreSettings();
                }

                using (UnlockSshIfRequired(true))
                {
                    //ipk files special
                    InstallIpkFiles(Data.Configuration.InstallIpkBeforeApplicationSection.GetFileEntries(), 28, 4);
                    //executable files 
                    ExecuteScriptFiles(Data.Configuration.ExecuteScriptBeforeApplicationSection.GetFileEntries(), 32, 3);

                    //restore project
                    RestoreProject();

                    //ipk files special
                    InstallIpkFiles(Data.Configuration.InstallIpkAfterApplicationSection.GetFileEntries(), 45, 5);
                    //executable files 
                    ExecuteScriptFiles(Data.Configuration.ExecuteScriptAfterApplicationSection.GetFileEntries(), 50, 5);

                    // UploadBeforeRestore only chooses whether newly selected files go up before
                    // or after the backed-up files are put back; both calls are made in either
                    // case.
                    if (Data.Configuration.InstallApplicationSection.UploadBeforeRestore)
                    {
                        UploadNewFiles();
                    }

                    UploadBackupFiles();

                    if (!Data.Configuration.InstallApplicationSection.UploadBeforeRestore)
                    {
                        UploadNewFiles();
                    }
                }

                using (UnlockSshIfRequired(true))
                {
                    //ipk files special
                    InstallIpkFiles(Data.Configuration.InstallIpkAfterUploadSection.GetFileEntries(), 65, 5);
                    //executable files 
                    ExecuteScriptFiles(Data.Configuration.ExecuteScriptAfterUploadSection.GetFileEntries(), 70, 5);
                
                    // Consumes the next slot after those counted for the firmware step, then reads
                    // the IO check port state and allows it to be unlocked.
                    WaitDelay(delayCount++);
                    Controller.Communication.SecuredPorts.ReadIoCheckPortState();
                    Controller.Communication.SecuredPorts.IoCheckPort.CanUnlock = true;

                    // With no license sync planned the using receives null, which C# allows, so no
                    // unlock is taken or released; otherwise the IO check port stays unlocked
                    // through reboot, license sync and the final files.
                    using (_syncLicenseSequence != null ? this.Controller.Communication.SecuredPorts.UnlockIoCheckPort() : null)
                    {
                        if (!Data.Configuration.InstallApplicationSection.SkipReboot)
                        {
                            //reboot
                            Reboot();
                        }

                        Progress = 80;

                        WaitDelay(delayCount++);

                        //after reboot
                        SynchronizeLicenses();

                        //ipk files at end
                        InstallIpkFiles(Data.Configuration.InstallIpkAtEndSection.GetFileEntries(), 90, 2);
                        //executable files at end
                        ExecuteScriptFiles(Data.Configuration.ExecuteScriptAtEndSection.GetFileEntries(), 92, 3);
                        //shadow
                        UploadShadow();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // The message is trimmed so surrounding whitespace and line breaks from the
                // exception do not end up in the log entry.
                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Resources.LogViewModel_EntryText_Exception, ex.Message.Trim()));
                return false;
            }
            finally
            {
                // Runs on success, failure and cancel alike. Any WaitDelay steps not yet consumed
                // (delayCount up to DelayCount, 5) are waited out here, so the total number of delays is
                // the same whichever step threw.
                Progress = 100;

                for (int i = delayCount; i < DelayCount; i++)
                {
                    WaitDelay(i);
                }

                // Shown by the outer sequence on every exit from the try block; the nested update
                // overrides it to do nothing, so the link appears once.
                ShowHyperlinkToWebPage();
            }
        }

        /// <summary>
        /// Firmware update run from VerifyFirmware, adjusted to run nested inside this sequence.
        /// </summary>
        private class UpdateSubSequence : UpdateControllerSequence
        {
            public UpdateSubSequence(LogViewModel model, Controller controller)
                : base(model, controller)
            {
                // The outer DoExecute already holds an SSH unlock scope while VerifyFirmware runs,
                // so the nested update does not unlock again.
                SkipSshUnlock = true;
            }
            
            //update file is mandatory
            protected override string UpdateFileName
            {
                // The update file name comes from the common section of the configuration.
                get { return this.Data.Configuration.CommonSection.FirmwareUpdateFile; }
            }

            protected override void ShowHyperlinkToWebPage() { }
        }
        #endregion
    }
}
