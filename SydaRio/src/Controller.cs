/*
 * Wraps one controller's communication object and turns user requests into file transfers and
 * remote commands. It browses controller directories, downloads files into a ZIP archive or a
 * local folder tree, uploads files and folders while creating missing remote directories, and
 * deletes files and directories. It also runs SSH command sequences for PFC backup, restore,
 * reboot, package install, script execution, password change and runtime selection, plus
 * PLC-browser commands and login for other controllers. Most operations open a connection scope
 * with UseFtp, UsePlc or UseSsh and dispose it when done. Results and log entries go out through
 * ProgressChanged, DownloadFileCountUpdated and BackupRestoreProgressChanged, and HasDrives
 * decides whether paths carry A:/S: prefixes or plain slashes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Ionic.Zip;
using PlcHandlerNet;
using SydaRio.Communication;
using SydaRio.Data;
using SydaRio.Properties;
using SydaRio.ViewModels;
using SydaRio.ViewModels.Data;
using SydaRio.ViewModels.FileSystem;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;

namespace SydaRio
{
    public class Controller : INotifyPropertyChanged
    {
        /// <summary>
        /// 20 minutes (1,200,000 ms). This is the SSH timeout for each firmware_backup part and for
        /// the synchronous firmware_restore, and it is the whole polling window of an asynchronous
        /// restore.
        /// </summary>
        private const int BackupRestoreTimeoutMs = 20 * 60 * 1000;
        /// <summary>
        /// 120 s. This is the Poke loop limit after a restore, and the default command timeout for
        /// IPK install and script execution when the caller passes TimeSpan.Zero.
        /// </summary>
        private const int PfcRebootTimeoutMs = 120 * 1000;
        /// <summary>
        /// 30 s. This is the timeout for the firmware_restore_admin existence test, for the
        /// daemonized restore acknowledgement and its status polls, and for config_runtime.
        /// </summary>
        private const int PokeTimeoutMs = 30 * 1000;

        /// <summary>
        /// The settings and codesys names also form the first two entries of _pfcBackupFiles.
        /// InitPfcRestore matches uploaded file paths against these names by their endings.
        /// RetainBackupPath is where retain_data writes (-r) and reads (-w) the retain image.
        /// </summary>
        public const string SettingsBackupFileName = "firmware_backup_settings";
        public const string CodesysBackupFileName = "firmware_backup_codesys.tgz";
        public const string RetainBackupFileName = "firmware_backup_retain";
        public const string RetainBackupPath = "/tmp/" + RetainBackupFileName;

        /// <summary>
        /// _pfcBackupParts and _pfcBackupFiles are parallel arrays: index i of one belongs to index
        /// i of the other. InitPfcRestore relies on this to map a file ending to a package name;
        /// for example, a target path ending in tmp/firmware_backup_rootfs.tgz selects "system". A
        /// new part needs its file at the same index.
        /// </summary>
        private static readonly string[] _pfcBackupParts = { "settings", "codesys", "system" };
        private static readonly string[] _pfcBackupFiles = { "tmp/" + SettingsBackupFileName, "tmp/" + CodesysBackupFileName, "tmp/firmware_backup_rootfs.tgz" };

        /// <summary>
        /// Read once from the process command line. Passing /nosudo makes the prefix empty for
        /// every command built with SudoPrefix. InstallIpkFile, ExecuteScriptFile, ChangePassword
        /// and VerifyEruntime write "sudo" into their command text and do not use this field.
        /// </summary>
        private static string SudoPrefix = Environment.GetCommandLineArgs().Contains("/nosudo") ? "" : "sudo ";
        /// <summary>
        /// The /logbrssh switch makes ExecuteBrSshCommand copy each command, result or exception
        /// message into the log entries and into the temp log file.
        /// </summary>
        private static bool LogBrSsh = Environment.GetCommandLineArgs().Contains("/logbrssh");
        /// <summary>
        /// The log sits in the user's temp directory. The same static string also serves as the
        /// lock object in LogSsh, so writes from all Controller instances are serialized.
        /// </summary>
        private static string _logFilePath = Path.Combine(Path.GetTempPath(), "SydaRio.BackupRestore.Ssh.log");
        /// <summary>
        /// Set after the first successful header write, so the stale-log check and the header run
        /// at most once per process. If a write fails, the flag stays false and the next call tries
        /// again.
        /// </summary>
        private static bool _logCreated;

        private SydaRio.Communication.IControllerCommunication _communication;

        private static readonly System.Text.RegularExpressions.Regex _failRegex = new System.Text.RegularExpressions.Regex(@"failed (Error \([0-9]+)\)");

        /// <summary>
        /// Builds a ControllerCommunication from the settings and chains to the other constructor
        /// with its Information object.
        /// </summary>
        public Controller(CommunicationSettings settings) : this(new ControllerCommunication(settings).Information)
        {
        }

        public Controller(IControllerInformation information)
        {
            // Communication is taken from the information object and assigned through the property
            // setter, so the log-message subscription below is made.
            this.Information = information;
            this.Communication = information.Communication;
        }

        /// <summary>
        /// string.Format runs only when arguments are given; text without arguments is taken as it
        /// is, braces included.
        /// </summary>
        internal void CreateLogEntry(LogEntryStatus status, string text, params object[] args)
        {
            OnProgressChanged(null, new LogEntry
            {
                Status = status,
                Text = $"[{this}] {((args != null && args.Length > 0) ? string.Format(text, args) : text)}"
            });
        }

        /// <summary>
        /// Same as the overload above, but it also sets the entry Type; Login uses it for
        /// error-typed entries.
        /// </summary>
        internal void CreateLogEntry(LogEntryType logEntryType, LogEntryStatus status, string text, params object[] args)
        {
            OnProgressChanged(null, new LogEntry
            {
                Status = status,
                Text = $"[{this}] {((args != null && args.Length > 0) ? string.Format(text, args) : text)}",
                Type = logEntryType
            });
        }

        public IControllerCommunication Communication
        {
            get => this._communication;
            // The handler is removed from the old communication before the field is replaced, so
            // the old object stops forwarding its messages here. Assigning null leaves no
            // subscription.
            set
            {
                if (this._communication != null)
                {
                    this._communication.LogMessageReceived -= this._communication_LogMessageReceived;
                }

                this._communication = value;

                if (this._communication != null)
                {
                    this._communication.LogMessageReceived += this._communication_LogMessageReceived;
                }
            }
        }

        void _communication_LogMessageReceived(object sender, SydaRio.Communication.MessageEventArgs e)
        {
            // The message is passed without format arguments, so braces inside it are kept as they
            // are rather than parsed as placeholders.
            this.CreateLogEntry(LogEntryStatus.Info, e.Message);
        }

        public IDialogService DialogService { get; set; }

        public ControllerConnectionType ConnectionType
        {
            // ConnectionType and Address read from and write straight to the communication object;
            // nothing is stored here.
            get => this.Communication.Type;
            set => this.Communication.Type = value;
        }

        public string Address
        {
            get => this.Communication.Address;
            set => this.Communication.Address = value;
        }

        /// <summary>
        /// Serial controllers get a "Controller " prefix: Address "3" gives "Controller 3".
        /// DownloadFiles and GetMatchingFilePath use this text as the ZIP or folder name.
        /// </summary>
        public string DisplayAddress => ConnectionType != ControllerConnectionType.Serial ? this.Address : $"Controller {this.Address}";

        /// <summary>
        /// Both MacAddress and Type stay null until identification has been read into Information.
        /// </summary>
        private string MacAddress => (this.Information == null || this.Information.Identification == null) ? null : this.Information.Identification.MacAddress;

        public string Type => (this.Information == null || this.Information.Identification == null) ? null : this.Information.Identification.Type;

        public string UserComment { get; set; }

        public string FilePath { get; private set; }

        /// <summary>
        /// True when the SD card state is Available or NotAvailable, or when the IP-settings
        /// restore mode is RestoreCfgFile. Every other combination makes the code use plain slash
        /// paths and strip A:/S: prefixes. Most path handling in this class branches on this flag.
        /// </summary>
        public bool HasDrives => (this.Information.SdCard == SydaRio.Communication.SdCard.Available) || (this.Information.SdCard == SydaRio.Communication.SdCard.NotAvailable) || (this.Information.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile);

        /// <summary>
        /// A serial connection to a controller without multiple-directory PLC support. Such
        /// controllers get root-only file uploads and no PLC-browser backup commands. A null
        /// Information gives false.
        /// </summary>
        public bool IsSimpleSerial => (this.ConnectionType == ControllerConnectionType.Serial) && (this.Information != null) && !this.Information.SupportsPlcMultipleDirectory;

        private void OnProgressChanged(SydaRio.ViewModels.FileSystem.FileObject file, FileStatus status)
        {
            // Both small overloads wrap their argument in a FileStatusInfo and funnel into the
            // single raise point below.
            this.OnProgressChanged(new FileStatusInfo(file) { Status = status }, null);
        }

        private void OnProgressChanged(string path, FileStatus status)
        {
            this.OnProgressChanged(new FileStatusInfo() { Path = path, Status = status }, null);
        }

        private void OnProgressChanged(FileStatusInfo status, LogEntry entry)
        {
            // The event arguments carry either a file status or a log entry, the other being null.
            // Handlers run synchronously on the calling thread, so slow handlers slow down the
            // transfer loops.
            ProgressChangedEventArgs args = new ProgressChangedEventArgs()
            {
                FileStatus = status,
                Controller = this,
                LogEntry = entry
            };
            if (ProgressChanged != null) { ProgressChanged.Invoke(this, args); }
        }


        public IControllerInformation Information { get; private set; }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<DownloadFileCountUpdatedEventArgs> DownloadFileCountUpdated;
        public event EventHandler<BackupRestoreProgressChangedEventArgs> BackupRestoreProgressChanged;

        private void OnDownloadFileCountUpdated(int count)
        {
            // Reports how many entries, files and directories alike, the following transfer loop
            // will go through.
            if (DownloadFileCountUpdated != null) { DownloadFileCountUpdated.Invoke(this, new DownloadFileCountUpdatedEventArgs() { Controller = this, Count = count }); }
        }

        private void OnBackupRestoreProgressChanged(int progress)
        {
            if (this.BackupRestoreProgressChanged != null)
            {
                // Clamps the value to 0..100 before raising; for example, 130 is reported as 100
                // and -5 as 0. Nothing happens when there is no subscriber.
                if (progress < 0)
                {
                    progress = 0;
                }
                else if (progress > 100)
                {
                    progress = 100;
                }
                this.BackupRestoreProgressChanged.Invoke(this, new BackupRestoreProgressChangedEventArgs() { Controller = this, Progress = progress });
            }
        }

        public BackupRestoreSupport BackupRestoreSupport => this.Information.BackupRestoreSupport;

        public bool FetchControllerIdentification()
        {
            try
            {
                // Only ControllerCommunicationException is turned into false; any other exception
                // reaches the caller.
                this.Information.ReadIdentification();
                return true;
            }
            catch (ControllerCommunicationException)
            {
                return false;
            }
        }

        public override string ToString()
        {
            return string.Format("{2}{0}{3} ({1})",
                this.DisplayAddress,
                this.Type,
                (string.IsNullOrEmpty(this.UserComment)) ? "" : this.UserComment + " - ",
                (string.IsNullOrEmpty(this.MacAddress)) ? "" : "/" + this.MacAddress);
        }

        public List<ControllerFileObject> GetAllControllerFilesRecursive(SydaRio.ViewModels.FileSystem.FileObject fileObject, CancellationToken cancel)
        {
            // Without drives, S: paths cannot be listed, so an empty result is returned without
            // opening any connection.
            if (!this.HasDrives && (fileObject.Path.Path.StartsWith("S:") || fileObject.Path.Path.StartsWith("/S:")))
            {
                // No point in checking for S: drive content - we can't see it anyway
                return new List<ControllerFileObject>();
            }

            // Walks the tree depth-first with an explicit stack under one FTP scope (Ethernet) or
            // PLC scope (otherwise). Child files are added directly, and child directories are
            // added and pushed for later listing. Result.Contains keeps each object at most once,
            // and the starting directory itself is only added when its listing comes back empty.
            using (this.ConnectionType == ControllerConnectionType.Ethernet ? this.Communication.UseFtp() : this.Communication.UsePlc())
            {
                var result = new List<ControllerFileObject>();
                var workList = new Stack<SydaRio.ViewModels.FileSystem.FileObject>();
                workList.Push(fileObject);
                while (workList.Count > 0)
                {
                    var parentObject = workList.Pop();
                    // Only false counts as a file. A null IsDirectory takes the directory branch,
                    // and when the listing then fails with PathIsAFile, the object is marked as a
                    // file in the catch below.
                    if (parentObject.IsDirectory == false)
                    {
                        var controllerFile = parentObject as ControllerFileObject;
                        if (!result.Contains(controllerFile))
                        {
                            result.Add(controllerFile);
                        }
                    }
                    else
                    {
                        try
                        {
                            string path;
                            // With drives, A:/S: paths are kept as they are and other paths get
                            // one leading slash ("//PLC" becomes "/PLC"). Without drives, the
                            // drive letters and a trailing backslash are removed ("A:/PLC\"
                            // becomes "/PLC").
                            if(this.HasDrives)
                            {
                                path = parentObject.Path.Path.StartsWith("A:") || parentObject.Path.Path.StartsWith("S:") ?
                                    parentObject.Path.Path :
                                    $"/{parentObject.Path.Path.TrimStart('/')}";
                            }
                            else
                            {
                                path = $"/{parentObject.Path.Path.Replace("A:", "").Replace("S:", "").TrimStart('/').TrimEnd('\\')}";
                            }

                            // A null listing is treated like an empty one.
                            var dirEntries = this.Communication.GetDirectoryContents(path)?.ToList() ?? new List<RemoteDeviceDirEntry>();
                            // For a name containing *, RemoveFileName runs after the listing has
                            // used the full path and before CreateChild builds children from this
                            // object.
                            if (parentObject.Name.Contains("*"))
                            {
                                parentObject.RemoveFileName();
                            }

                            if (dirEntries.Count > 0)
                            {
                                foreach (var fileOrDir in dirEntries)
                                {
                                    // Skipping ".", ".." and empty names keeps the walk from
                                    // re-listing the same directory or climbing to its parent.
                                    if (!fileOrDir.Name.Equals(".") && !fileOrDir.Name.Equals("..") && !fileOrDir.Name.Equals(string.Empty))
                                    {
                                        if (fileOrDir.IsDirectory)
                                        {
                                            var f = parentObject.CreateChild(fileOrDir.Name, true);

                                            if (!result.Contains(f))
                                            {
                                                result.Add(f as ControllerFileObject);
                                            }

                                            workList.Push(f);
                                        }
                                        else
                                        {
                                            var f = parentObject.CreateChild(fileOrDir.Name, false) as ControllerFileObject;
                                            if (!result.Contains(f))
                                            {
                                                result.Add(f);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                var itemAsParentObject = parentObject as ControllerFileObject;
                                // An empty listing counts as an empty directory on non-PFC
                                // controllers. On PFC, it counts only when DirectoryExists
                                // confirms the path; otherwise nothing is added for it.
                                if (this.Information.BaseSeries != BaseSeries.Pfc || this.Communication.DirectoryExists(path))
                                {
                                    itemAsParentObject.IsDirectory = true;
                                    if (!result.Contains(itemAsParentObject))
                                    {
                                        result.Add(itemAsParentObject);
                                    }
                                }
                            }


                        }
                        catch (ControllerCommunicationException ex)
                        {
                            // PathIsAFile turns the object into a file entry. Any other
                            // ControllerCommunicationException, like every other exception below,
                            // drops the path and the walk goes on.
                            if (ex.ErrorCode == CommunicationErrorCode.PathIsAFile)
                            {
                                var controllerFile = parentObject as ControllerFileObject;
                                if (!result.Contains(controllerFile))
                                {
                                    controllerFile.IsDirectory = false;
                                    result.Add(controllerFile);
                                }
                            }
                        }
                        catch
                        {
                            // If directory can not be checked, skip it and continue with next path
                        }

                        // Cancellation is checked once per listed directory, inside the using, so
                        // the connection scope is disposed when it throws.
                        cancel.ThrowIfCancellationRequested();
                    }
                }

                return result;
            }
        }

        internal void DownloadFiles(List<SydaRio.ViewModels.FileSystem.FileObject> files, bool isForCompleteBackup, bool isZipRequired, bool overwriteZipFile, string targetDirectory, bool backupIncludesInternalData = false, CancellationToken cancel = default(CancellationToken))
        {
            // Maps each remote path to its local temp file, or to "" for a directory.
            // Dictionary.Add throws ArgumentException if the same remote path is added twice, e.g.
            // when two entries of files lead to the same remote file.
            var downloaded = new Dictionary<string, string>();

            // Must not be disposed before the ZIP file is created
            var downloadedStreams = new List<IDisposable>();

            try
            {
                // Ethernet and multiple-directory serial controllers are listed recursively first.
                // Plain serial controllers download the given entries directly.
                if (this.ConnectionType == ControllerConnectionType.Ethernet || this.Information.SupportsPlcMultipleDirectory)
                {
                    // A using statement over null disposes nothing, so each scope is opened only
                    // when its condition holds. Non-PFC Ethernet controllers get both PLC and FTP
                    // scopes at once, and PFC gets FTP only.
                    using (this.Information.BaseSeries != BaseSeries.Pfc ? this.Communication.UsePlc() : null)
                    using (this.ConnectionType == ControllerConnectionType.Ethernet ? this.Communication.UseFtp() : null)
                    {
                        var allFiles = new List<ControllerFileObject>();
                        foreach (var fileObject in files)
                        {
                            // Do not include S: drive in a full backup if no sd-card is available
                            if (!isForCompleteBackup || !fileObject.IsRoot || !fileObject.Path.IsOnDriveS || this.Communication.CheckSdCardAvailability())
                            {
                                allFiles.AddRange(GetAllControllerFilesRecursive(fileObject, cancel));
                                cancel.ThrowIfCancellationRequested();
                            }
                        }

                        // Without drives, S: entries are dropped. The count event then reports
                        // files and directories together, e.g. 12 files and 3 directories give 15.
                        var reachableFiles = allFiles.Where(x => HasDrives || !x.Path.IsOnDriveS).ToList();

                        OnDownloadFileCountUpdated(reachableFiles.Count);

                        var sw = new Stopwatch();
                        sw.Start();

                        foreach (var file in reachableFiles)
                        {
                            if (file.IsDirectory != true)
                            {
                                // GetTempFileName creates an empty temp file for each remote file,
                                // and its path is used as the download target.
                                downloaded.Add(file.Path.Path, Path.GetTempFileName());
                                var transferFile = new TransferFile(downloaded[file.Path.Path], file.Path.Path);

                                // Without drives, the A:/S: prefix and any trailing separator are
                                // removed before the transfer.
                                if(transferFile.RemotePath.IsOnAnyDrive && !this.HasDrives)
                                {
                                    transferFile.RemotePath = transferFile.RemotePath.WithoutDrive;
                                    transferFile.RemotePath.RemoveTrailingSeparator();
                                }

                                OnProgressChanged(file, FileStatus.DownloadStarted);
                                // A failed download is only reported. Its temp file stays in
                                // downloaded and is packed or copied like the others.
                                if (!this.Communication.DownloadFile(transferFile.RemotePath.Path, transferFile.LocalPath.Path))
                                {
                                    OnProgressChanged(file, FileStatus.DownloadFailed);
                                }
                                else
                                {
                                    OnProgressChanged(file, FileStatus.DownloadWasSuccessful);
                                }
                            }
                            else
                            {
                                // Directories are recorded once with an empty value. The start
                                // event carries the bare name and the success event the full path.
                                if (!downloaded.ContainsKey(file.Path.Path))
                                {
                                    OnProgressChanged(file.Path.GetFileName(), FileStatus.DownloadDirectoryStarted);
                                    downloaded.Add(file.Path.Path, "");
                                    OnProgressChanged(file.Path.Path, FileStatus.DownloadDirectorySuccessful);
                                }
                            }

                            cancel.ThrowIfCancellationRequested();
                        }

                        sw.Stop();
                        
                        // After the download, the files and directories under /COPY and /SETTINGS
                        // are deleted on the controller. With drives, the prefix becomes S: when
                        // an SD card is present and A: otherwise, e.g. "S:/COPY". Paths are
                        // upper-cased before the comparison, so "s:/copy/a" also matches.
                        if (backupIncludesInternalData)
                        {
                            string sSearchCopy = "/COPY";
                            string sSearchSettings = "/SETTINGS";
                            if (this.HasDrives)
                            {
                                if (this.Communication.CheckSdCardAvailability())
                                {
                                    sSearchCopy = sSearchCopy.Insert(0, "S:");
                                    sSearchSettings = sSearchSettings.Insert(0, "S:");
                                }
                                else
                                {
                                    sSearchCopy = sSearchCopy.Insert(0, "A:");
                                    sSearchSettings = sSearchSettings.Insert(0, "A:");
                                }
                            }
                            var copyFilesToBeDeleted = reachableFiles.FindAll(p => p.Path.Path.ToUpper().StartsWith(sSearchCopy) || (p.Path.Path.ToUpper().StartsWith(sSearchSettings)));

                            // Assemble a list of generic FileObjects from the ControllerFileObjects
                            List<SydaRio.ViewModels.FileSystem.FileObject> toBeDeletedList = new List<SydaRio.ViewModels.FileSystem.FileObject>();
                            foreach (ControllerFileObject deleteFileObject in copyFilesToBeDeleted)
                            {
                                toBeDeletedList.Add(deleteFileObject);
                            }
                            // DeleteFiles opens its own FTP or PLC scope inside the scopes already
                            // open here.
                            this.DeleteFiles(toBeDeletedList, cancel);
                        }
                    }
                }
                else if (this.ConnectionType == ControllerConnectionType.Serial)
                {
                    // Plain serial: every entry gets a temp file, directories included, and only
                    // non-directories are fetched by bare file name. The first failed download
                    // throws ControllerCommunicationException, and the finally block still removes
                    // all temp files.
                    OnDownloadFileCountUpdated(files.Count);

                    foreach (var file in files)
                    {
                        // Because directory entries also get a temp file here, the ZIP branch adds
                        // them as empty file entries rather than directory entries.
                        downloaded.Add(file.Path.Path, Path.GetTempFileName());
                        string localPath = downloaded[file.Path.Path];
                        OnProgressChanged(file, FileStatus.DownloadStarted);
                        if (file.IsDirectory != true)
                        {
                            if (!this.DownloadFileViaPlcHandler(file.Path.GetFileName(), localPath))
                            {
                                OnProgressChanged(file, FileStatus.DownloadFailed);
                                throw new ControllerCommunicationException("PLC download failed.");
                            }
                            else
                            {
                                OnProgressChanged(file, FileStatus.DownloadWasSuccessful);
                            }
                        }
                        cancel.ThrowIfCancellationRequested();
                    }
                }

                if (isZipRequired)
                {
                    using (var zipFile = new ZipFile())
                    {
                        // The ZIP comment stores the controller's order number and software
                        // version. This needs Identification to have been read.
                        zipFile.Comment = new TargetSystemString() { OrderNumber = this.Information.Identification.OrderNumber, SoftwareVersion = this.Information.Identification.SoftwareVersion }.ToString();
                        // Without a target directory, the ZIP goes to the temp directory as
                        // "<DisplayAddress>.zip". Otherwise GetMatchingFilePath picks the name,
                        // which may be numbered.
                        this.FilePath = string.IsNullOrEmpty(targetDirectory) ? Path.Combine(Path.GetTempPath(), $"{this.DisplayAddress}.zip") : this.GetMatchingFilePath(overwriteZipFile, targetDirectory, true);
                        // With drives, the drive letters become the placeholders {$DriveA} and
                        // {$DriveS}; without drives, they become "/". For example, "S:/COPY/a.txt"
                        // is stored as "{$DriveS}/COPY/a.txt".
                        string localDriveReplacement = this.HasDrives ? "{$DriveA}" : "/";
                        string serverDriveReplacement = this.HasDrives ? "{$DriveS}" : "/";
                        foreach (var kvp in downloaded)
                        {
                            string filepath = kvp.Key;
                            // With drives, plain paths are placed under A:. For example,
                            // "/PLC/x.prg" becomes "A:/PLC/x.prg", which is stored as
                            // "{$DriveA}/PLC/x.prg".
                            if (!filepath.StartsWith("A:") && !filepath.StartsWith("S:") && this.HasDrives)
                            {
                                filepath = $"A:/{kvp.Key.TrimStart('/')}";
                            }

                            if (String.IsNullOrEmpty(kvp.Value))
                            {
                                // Directory names are stored with backslashes, while file entry
                                // names keep their forward slashes.
                                zipFile.AddDirectoryByName(filepath.Replace('/', '\\').Replace("A:", localDriveReplacement).Replace("S:", serverDriveReplacement));
                            }
                            else
                            {
                                // The stream must stay open until Save reads it. It is recorded in
                                // downloadedStreams and closed in the finally block.
                                FileStream fs = File.OpenRead(kvp.Value);
                                zipFile.AddEntry(filepath.Replace("A:", localDriveReplacement).Replace("S:", serverDriveReplacement), fs);
                                downloadedStreams.Add(fs);
                            }
                            cancel.ThrowIfCancellationRequested();
                        }

                        // When there are no entries, no archive is written, and any existing file
                        // at FilePath is deleted, with errors ignored. FilePath still points to
                        // that path afterwards.
                        if (zipFile.Entries != null && zipFile.Entries.Count > 0)
                        {
                            zipFile.Save(this.FilePath);
                        }
                        else
                        {
                            if (File.Exists(this.FilePath))
                            {
                                try
                                {
                                    File.Delete(this.FilePath);
                                }
                                catch { }
                            }
                        }
                    }
                }
                else
                {
                    // Without a target directory, the folder is created under a fixed subfolder of
                    // LocalApplicationData. It is named "<DisplayAddress>.zip" even though it is a
                    // directory.
                    this.FilePath = string.IsNullOrEmpty(targetDirectory) ?
                        Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLERIO Software\\SydaRio"), $"{this.DisplayAddress}.zip")
                        : this.GetMatchingFilePath(overwriteZipFile, targetDirectory, false);

                    // The root folder is created only when at least one entry was downloaded.
                    if (downloaded.Count > 0 && !Directory.Exists(this.FilePath))
                    {
                        Directory.CreateDirectory(this.FilePath);
                    }

                    string localDriveReplacement = this.HasDrives ? "{$DriveA}" : "/";
                    string serverDriveReplacement = this.HasDrives ? "{$DriveS}" : "/";
                    foreach (var kvp in downloaded)
                    {
                        string filepath = kvp.Key;
                        if (!filepath.StartsWith("A:") && !filepath.StartsWith("S:") && this.HasDrives)
                        {
                            filepath = $"A:/{kvp.Key}";
                        }

                        var replacedfilepath = filepath.Replace("A:", localDriveReplacement).Replace("S:", serverDriveReplacement);

                        // Every segment except the last is created as a nested directory under
                        // FilePath, and empty segments are skipped. "{$DriveA}/PLC/x.prg" creates
                        // FilePath\{$DriveA}\PLC. For a directory entry the last segment is its
                        // own name, so an empty leaf directory is not created.
                        var replacedfilepatharray = replacedfilepath.Replace("/", "\\").Split('\\');

                        if (replacedfilepatharray != null)
                        {
                            string tmpFilepathBase = this.FilePath;

                            foreach (var tmpFilepath in replacedfilepatharray.Take(replacedfilepatharray.Length - 1))
                            {
                                if (!string.IsNullOrEmpty(tmpFilepath) && !Directory.Exists(Path.Combine(tmpFilepathBase, tmpFilepath)))
                                {
                                    Directory.CreateDirectory(Path.Combine(tmpFilepathBase, tmpFilepath));
                                }
                                tmpFilepathBase = Path.Combine(tmpFilepathBase, tmpFilepath);
                            }
                        }

                        // Builds the local target from FilePath plus the relative path with
                        // backslashes. Directory entries have no temp file and copy nothing.
                        var filename = Path.Combine(this.FilePath.Replace("/", "\\"), replacedfilepath.Trim('/').Replace("/", "\\"));
                        var tmpFilepathForFile = kvp.Value;
                        if (!String.IsNullOrEmpty(tmpFilepathForFile))
                        {
                            // File will be overwritten in all cases
                            System.IO.File.Copy(tmpFilepathForFile, filename, true);
                        }
                        cancel.ThrowIfCancellationRequested();
                    }
                }
            }
            finally
            {
                // Runs on success, exception and cancellation alike. ZIP input streams are closed
                // first so that their temp files can be deleted; directory entries have empty
                // values and are skipped.
                if (downloadedStreams != null && downloadedStreams.Count > 0)
                {
                    foreach (var stream in downloadedStreams)
                    {
                        stream.Dispose();
                    }
                }

                foreach (var kvp in downloaded)
                {
                    if (!String.IsNullOrEmpty(kvp.Value))
                    {
                        File.Delete(kvp.Value);
                    }
                }
            }
        }

        private string GetMatchingFilePath(bool overwriteFile, string targetDirectory, bool isZip)
        {
            var ending = isZip ? ".zip" : "";
            var replacedFilepath = Path.Combine(targetDirectory, $"{this.DisplayAddress}{ending}");
            if (!overwriteFile)
            {
                if (File.Exists(replacedFilepath) || Directory.Exists(replacedFilepath))
                {
                    int i = 1;
                    var replacedFilepathTemp = $"{this.DisplayAddress}({i}){ending}";
                    while (File.Exists(Path.Combine(targetDirectory, replacedFilepathTemp)) || Directory.Exists(Path.Combine(targetDirectory, replacedFilepathTemp)))
                    {
                        replacedFilepathTemp = $"{this.DisplayAddress}({i++}){ending}";
                    }
                    return Path.Combine(targetDirectory, replacedFilepathTemp);
                }
            }

            return replacedFilepath;
        }

        internal bool UploadFileViaFtp(string sourceFilename, string destinationFilename, string targetDirectory)
        {
            // Without drives, the drive is stripped from the target directory, e.g. "A:/PLC"
            // becomes "/PLC". The stream overload below does the same.
            targetDirectory = this.HasDrives ? targetDirectory : RemoveDriveLetter(targetDirectory);
            return this.Communication.UploadFile(sourceFilename, destinationFilename, targetDirectory);
        }

        internal bool UploadFileViaFtp(Stream stream, string destinationFilename, string targetDirectory)
        {
            targetDirectory = this.HasDrives ? targetDirectory : RemoveDriveLetter(targetDirectory);
            return this.Communication.UploadFile(stream, destinationFilename, targetDirectory);
        }

        internal bool UploadFileWithProgress(Stream stream, string destinationFilename, string targetDirectory, CancellationToken? cancellationToken = null)
        {
            // No drive stripping is done here. The destination name is reported before and after
            // the upload, and a null token becomes an uncancellable default token.
            this.OnProgressChanged(destinationFilename, FileStatus.UploadStarted);
            if (this.Communication.UploadFile(stream, destinationFilename, targetDirectory, cancellationToken ?? default(CancellationToken)))
            {
                this.OnProgressChanged(destinationFilename, FileStatus.UploadWasSuccessful);
                return true;
            }
            this.OnProgressChanged(destinationFilename, FileStatus.UploadFailed);
            return false;
        }

        public void UploadBackupFiles(Dictionary<string, string> filepaths, bool isFullBackup, CancellationToken cancel = default(CancellationToken))
        {
            // Restores backup files onto the controller. The keys of filepaths are remote paths,
            // and the values are local temp files, or empty for directories. On non-PFC
            // controllers a full backup first deletes everything below the drive roots. S: entries
            // are dropped without an SD card, A: entries are uploaded first, and all local files
            // are deleted at the end.
            using (this.ConnectionType == ControllerConnectionType.Ethernet ? this.Communication.UseFtp() : this.Communication.UsePlc())
            {
                try
                {
                    // The SD card is only queried when the controller has drives.
                    bool isSdCardAvailable = this.HasDrives && this.Communication.CheckSdCardAvailability();
                    bool hasFilesForDriveS = filepaths.Keys.Any(x => x.Contains("S:"));
                    if (isFullBackup && this.Information.BaseSeries != BaseSeries.Pfc)
                    {
                        this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_DeleteFiles);
                        this.DeleteFiles(GetFilesToDeleteForFullBackup(isSdCardAvailable, cancel), cancel);
                    }

                    Dictionary<string, string> filesToUpload = PrepareFilesForUpload(filepaths, isSdCardAvailable, hasFilesForDriveS);

                    foreach (var kvp in filesToUpload)
                    {
                        // SD card specific workaround
                        string key = kvp.Key;
                        // With drives, plain keys are placed under A:, e.g. "PLC/x.prg" and
                        // "/PLC/x.prg" both become "A:/PLC/x.prg".
                        if (!kvp.Key.Contains("S:") && !kvp.Key.Contains("A:") && this.HasDrives)
                        {
                            key = $"A:{(kvp.Key.StartsWith("/") ? "" : "/")}{kvp.Key}";
                        }
                        // Adds a leading slash, so "A:/PLC/x.prg" becomes "/A:/PLC/x.prg", with
                        // the first slash at index 0.
                        string tmpPathTargetFile = key.StartsWith("/") ? key : $"/{key}";
                        string tmpPathTargetDir = (tmpPathTargetFile.IndexOf('/') == tmpPathTargetFile.LastIndexOf('/')) ? "" : tmpPathTargetFile.Substring(tmpPathTargetFile.IndexOf('/') + 1, tmpPathTargetFile.LastIndexOf('/') - 1);
                        string drive = tmpPathTargetFile.Contains("S:") ? "S:" : tmpPathTargetFile.Contains("A:") ? "A:" : (this.HasDrives ? "A:" : "/");
                        // A drive letter loses the leading slash again, so RemoteFilePath gets
                        // "A:/PLC/x.prg". Without drives, the path stays "/PLC/x.prg".
                        if (drive.Length == 2 && drive[1] == ':')
                        {
                            tmpPathTargetFile = tmpPathTargetFile.TrimStart('/');
                        }

                        var targetFilePath = new RemoteFilePath(tmpPathTargetFile);

                        // Nothing is uploaded directly to the root
                        if (!targetFilePath.IsRoot)
                        {
                            // The parent directory is created first. An entry with an empty value
                            // is a directory, for which only the directory is created.
                            this.CreateDirectoryIfNotExisting(targetFilePath.GetDirectory().Path);

                            if (!String.IsNullOrEmpty(kvp.Value))
                            {
                                this.OnProgressChanged(targetFilePath.Path, FileStatus.UploadStarted);
                                // The local file is looked up in the original filepaths under the
                                // original key, which is also the key in the reordered copy.
                                if (this.UploadFileViaFtp(filepaths[kvp.Key], targetFilePath.GetFileName(), tmpPathTargetDir))
                                {
                                    this.OnProgressChanged(targetFilePath.Path, FileStatus.UploadWasSuccessful);
                                }
                                else
                                {
                                    this.OnProgressChanged(targetFilePath.Path, FileStatus.UploadFailed);
                                }
                            }

                            cancel.ThrowIfCancellationRequested();
                        }
                    }
                }
                finally
                {
                    // Every local file in the original dictionary is deleted, including S: entries
                    // that were filtered out. Deletion errors are ignored.
                    foreach (var kvp in filepaths)
                    {
                        try
                        {
                            if (!String.IsNullOrEmpty(kvp.Value))
                            {
                                File.Delete(kvp.Value);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        private Dictionary<string, string> ChangeOrderOfDictonary(Dictionary<string, string> dict)
        {
            // Builds a new dictionary, inserting the entries whose key contains "A:" before all
            // others. Each group keeps the order in which the source enumerates it.
            // UploadBackupFiles uploads in the enumeration order of this result.
            Dictionary<string, string> tmpDictionary = new Dictionary<string, string>();

            var others = dict.Where(x => !x.Key.Contains("A:")).ToList();

            foreach (var x in dict.Where(x => x.Key.Contains("A:")).ToList())
            {
                tmpDictionary.Add(x.Key, x.Value);
            }

            foreach (var y in others)
            {
                tmpDictionary.Add(y.Key, y.Value);
            }

            return tmpDictionary;
        }

        public Dictionary<string, string> PrepareFilesForUpload(Dictionary<string, string> backupDictionary, bool isSdCardAvailable, bool hasFilesForDriveS)
        {
            var resultDictionary = backupDictionary;
            // S: entries are removed only when there is no SD card and some S: entry exists. For
            // example, {"S:/a", "A:/b", "/c"} without a card keeps "A:/b" and "/c".
            if (!isSdCardAvailable && hasFilesForDriveS)
            {
                IEnumerable<KeyValuePair<string, string>> filteredFiles = backupDictionary.Where(x => !x.Key.Contains("S:"));
                resultDictionary = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> kvp in filteredFiles)
                {
                    resultDictionary.Add(kvp.Key, kvp.Value);
                }
            }

            return this.ChangeOrderOfDictonary(resultDictionary);
        }

        private List<FileObject> GetFilesToDeleteForFullBackup(bool isSdCardAvailable, CancellationToken cancel)
        {
            List<FileObject> objectsToGetFilesRecursivley;

            // The roots to empty are S: and A: with an SD card, A: alone without one, and "/"
            // without drives.
            if (this.HasDrives)
            {
                if (isSdCardAvailable)
                {
                    objectsToGetFilesRecursivley = new List<FileObject> { ControllerFileSystemModel.CreateRoot("S:"), ControllerFileSystemModel.CreateRoot("A:") };
                }
                else
                {
                    objectsToGetFilesRecursivley = new List<FileObject> { ControllerFileSystemModel.CreateRoot("A:") };
                }
            }
            else
            {
                objectsToGetFilesRecursivley = new List<FileObject> { ControllerFileSystemModel.CreateRoot("/") };
            }

            List <FileObject> filesToDelete = new List<FileObject>();

            foreach (FileObject fileObject in objectsToGetFilesRecursivley)
            {
                filesToDelete.AddRange(this.GetAllControllerFilesRecursive(fileObject, cancel));
            }

            if (filesToDelete.Count > 0)
            {
                try
                {
                    // The root objects themselves are removed by name, so only their contents get
                    // deleted. If this filtering throws, the list is returned unfiltered.
                    var roots = filesToDelete.Where(x =>
                            x.Name == "S:" ||
                            x.Name == "S:/" ||
                            x.Name == "A:" ||
                            x.Name == "A:/" ||
                            x.Name == "/").ToList();

                    if (roots.Any())
                    {
                        foreach (FileObject fileObject in roots)
                        {
                            filesToDelete.Remove(fileObject);
                        }
                    }

                }
                catch
                {
                    return filesToDelete;
                }
            }
            return filesToDelete;
        }

        public void UploadFiles(IEnumerable<UploadFileData> files, string targetDirectory, CancellationToken cancel)
        {
            // The list is materialized once, so the finally block disposes the same UploadFileData
            // objects that were uploaded. Their streams are set to null there, so the objects
            // cannot be uploaded again.
            var filesList = files.ToList();
            try
            {
                if (this.ConnectionType == ControllerConnectionType.Ethernet || !IsSimpleSerial)
                {
                    var targetDir = new LocalFilePath(targetDirectory).ToRemote();

                    // PLC access is needed when the target directory, or any file's final remote
                    // path, lies in the PLC directory.
                    var requiresPlc =
                        targetDir.IsInPlcDirectory ||
                        filesList.Any(x => x.File.GetRemotePath(targetDir.Path).ToRemote().IsInPlcDirectory);

                    // A PLC scope is opened for serial links, for multiple-directory controllers,
                    // and for PLC-directory targets when FTP active mode is off and the controller
                    // supports PLC file transfer. An FTP scope is opened for Ethernet. Both may be
                    // open together.
                    using (this.ConnectionType == ControllerConnectionType.Serial || this.Information.SupportsPlcMultipleDirectory || (requiresPlc && !this.Communication.FtpSettings.IsActiveFtpModeSelected && this.Information.SupportsPlcFileTransfer) ? this.Communication.UsePlc() : null)
                    using (this.ConnectionType == ControllerConnectionType.Ethernet ? this.Communication.UseFtp() : null)
                    {
                        foreach (var file in filesList)
                        {
                            cancel.ThrowIfCancellationRequested();
                            // A missing stream stops the whole upload with FileNotFoundException;
                            // files uploaded before it stay on the controller.
                            if(file.Stream == null)
                            {
                                throw new FileNotFoundException(string.Format(Resources.LogViewModel_EntryText_SourceFileNotFound, file.File.RelativePath));
                            }
                            this.UploadFileWithSubfolders(file.Stream, file.File, targetDir.Path, cancel);
                        }
                    }
                }
                else
                {
                    this.UploadFilesSimpleSerial(filesList, cancel);
                }
            }
            finally
            {
                foreach (var file in filesList)
                {
                    if (file.Stream != null)
                    {
                        file.Stream.Dispose();
                        file.Stream = null;
                    }
                }
            }
        }

        private string SanitizePath(string targetDirectory)
        {
            // Without drives, the drive letter goes first. "/S:..." (with drives) and "/A:..."
            // lose their leading slash, and any other path without a drive or leading slash gets
            // one. For example, "/A:/PLC" becomes "A:/PLC", "PLC" becomes "/PLC", and "/" is kept.
            if(!this.HasDrives)
            {
                targetDirectory = RemoveDriveLetter(targetDirectory);
            }

            if (this.HasDrives && targetDirectory.StartsWith("/S:", StringComparison.OrdinalIgnoreCase))
            {
                targetDirectory = targetDirectory.TrimStart('/');
            }

            if (targetDirectory.StartsWith("/A:", StringComparison.OrdinalIgnoreCase))
            {
                targetDirectory = targetDirectory.TrimStart('/');
            }

            if (!targetDirectory.Equals("/") && !targetDirectory.StartsWith("S:", StringComparison.OrdinalIgnoreCase) && !targetDirectory.StartsWith("A:", StringComparison.OrdinalIgnoreCase) && !targetDirectory.StartsWith("/"))
            {
                targetDirectory = "/" + targetDirectory;
            }

            return targetDirectory;
        }

        public void UploadFolders(IEnumerable<UploadFileData> directories, string targetDirectory, CancellationToken cancel)
        {
            // All entries go through UploadFileWithSubfolders within one scope. Streams are
            // neither checked for null nor disposed here.
            using (this.ConnectionType == ControllerConnectionType.Ethernet ? this.Communication.UseFtp() : this.Communication.UsePlc())
            {
                foreach (var folder in directories)
                {
                    FileObject fileObject = folder.File;

                    cancel.ThrowIfCancellationRequested();
                    this.UploadFileWithSubfolders(folder.Stream, fileObject, targetDirectory, cancel);
                }
            }
        }

        private void UploadFilesSimpleSerial(IEnumerable<UploadFileData> files, CancellationToken cancel)
        {
            // Only entries whose relative path has no separator, i.e. root-level files, are sent.
            // Zero-size files are reported as ErrorFileSize and skipped, and the rest go through a
            // temp file to the PLC handler.
            using (this.Communication.UsePlc())
            {
                foreach (var file in files)
                {
                    var fileObject = file.File;

                    // Only files in the root directory are uploaded here.
                    if (!fileObject.RelativePath.ToRemote().ContainsSeparator())
                    {
                        this.OnProgressChanged(fileObject, FileStatus.UploadStarted);
                        if (fileObject.Size == 0)
                        {
                            this.OnProgressChanged(fileObject, FileStatus.ErrorFileSize);
                        }
                        else if (this.UploadFileViaPlcHandler(file.Stream, fileObject.Name))
                        {
                            this.OnProgressChanged(fileObject, FileStatus.UploadWasSuccessful);
                        }
                        else
                        {
                            this.OnProgressChanged(fileObject, FileStatus.UploadFailed);
                        }
                    }

                    cancel.ThrowIfCancellationRequested();
                }
            }
        }

        public void UploadFileWithSubfolders(Stream s, FileObject file, string targetDir, CancellationToken cancel)
        {
            // Bare drive roots written as "A:\" or "S:\" are turned into their remote form before
            // the target path is built.
            if (targetDir.Equals("A:\\") || targetDir.Equals("S:\\"))
            {
                targetDir = new LocalFilePath(targetDir).ToRemote().ToString();
            }

            FilePath fullTargetFilePath = file.GetRemotePath(targetDir);
            // Directories only need to exist. For a file, the parent directory is created, then
            // the file is uploaded, or reported as ErrorFileSize when it is empty.
            if (file.IsDirectory ?? false)
            {
                this.CreateDirectoryIfNotExisting(fullTargetFilePath.Path);
            }
            else
            {
                cancel.ThrowIfCancellationRequested();
                this.CreateDirectoryIfNotExisting(fullTargetFilePath.GetDirectory().Path);

                if (file.Size == 0)
                {
                    this.OnProgressChanged(file, FileStatus.ErrorFileSize);
                }
                else
                {
                    this.OnProgressChanged(file, FileStatus.UploadStarted);
                    // The file name comes from the source object, and the directory from the
                    // computed remote target path.
                    if (this.UploadFileViaFtp(s, file.Path.GetFileName(), fullTargetFilePath.GetDirectory().ToString()))
                    {
                        this.OnProgressChanged(file, FileStatus.UploadWasSuccessful);
                    }
                    else
                    {
                        this.OnProgressChanged(file, FileStatus.UploadFailed);
                    }
                }
            }
        }

        private static string RemoveDriveLetter(string path)
        {
            // Examples: "/A:/PLC" gives "/PLC", "A:/PLC" gives "/PLC", "A:" and "/S:" give "/",
            // "S:x" gives "x", and "PLC" stays "PLC". A leading slash is kept only when the input
            // had one or the remainder starts with one.
            if (path == null)
                return null;

            bool isRoot = path.StartsWith("/");
            path = path.TrimStart('/');
            if (path.Length >= 2 && path[1] == ':')
            {
                path = path.Substring(2);
                if (path == "")
                    return "/";
                if(isRoot)
                    return "/" + path.TrimStart('/');
            }

            return (isRoot ? "/" : "") + path;
        }

        internal bool CreateDirectoryIfNotExisting(string targetDirPath)
        {

            if(!this.HasDrives)
            {
                targetDirPath = RemoveDriveLetter(targetDirPath);
            }

            // SanitizePath also strips drives when HasDrives is false, so the stripping above
            // repeats what it does.
            targetDirPath = this.SanitizePath(targetDirPath);

            var initialDirectory = new RemoteFilePath(targetDirPath).ToRemote();

            // The root and existing directories need no work and return true.
            if (initialDirectory.IsRoot || this.Communication.DirectoryExists(initialDirectory.Path))
            {
                return true;
            }

            Stack<RemoteFilePath> dirsToCreate = new Stack<RemoteFilePath>();
            RemoteFilePath rootDir = initialDirectory;
            // Walks upward and pushes each missing level, stopping at "/" or at a parent without a
            // separator, such as a bare drive. For "/PLC/a/b" with only "/PLC" existing, the stack
            // gets "/PLC/a/b" and then "/PLC/a".
            do
            {
                if (!this.Communication.DirectoryExists(rootDir.Path))
                {
                    dirsToCreate.Push(rootDir);
                }

                rootDir = rootDir.GetDirectory().ToRemote();

                if (!rootDir.ContainsSeparator())
                    break;
            }
            while (rootDir.Path != "/");

            // Popping creates the shallowest missing directory first, so each parent exists before
            // its child. The first failed creation returns false and leaves the deeper levels
            // uncreated.
            while (dirsToCreate.Count > 0)
            {
                rootDir = dirsToCreate.Pop();

                this.OnProgressChanged(rootDir.Path, FileStatus.CreatingDirectory);
                if (!this.Communication.CreateDirectory(rootDir.Path, false))
                {
                    this.OnProgressChanged(rootDir.Path, FileStatus.CreatingDirectoryFailed);
                    return false;
                }

                this.OnProgressChanged(rootDir.Path, FileStatus.CreatedDirectorySuccessfully);
            }

            return true;
        }

        internal void DeleteFiles(List<FileObject> files, CancellationToken cancel)
        {
            using (this.ConnectionType == ControllerConnectionType.Ethernet ? this.Communication.UseFtp() : this.Communication.UsePlc())
            {
                // Each file and directory gets up to three delete attempts, with a 250 ms pause
                // after every failure. Every failed attempt raises its own failure event, and
                // nothing is thrown when all three fail.
                int attemptsAllowed = 3;
                var dirs = new Stack<SydaRio.ViewModels.FileSystem.FileObject>();

                foreach (var file in files)
                {
                    if (file.IsDirectory != true)
                    {
                        for (int runs = 0; runs < attemptsAllowed; runs++)
                        {
                            if (this.Communication.DeleteFile(file.Path.Path))
                            {
                                this.OnProgressChanged(file, FileStatus.DeletingOfFileSuccessful);
                                break;
                            }
                            else
                            {
                                this.OnProgressChanged(file, FileStatus.DeletingOfFileFailed);
                                Thread.Sleep(250);
                            }
                        }
                    }
                    else
                    {
                        // Directories are collected and handled only after all files, since a
                        // directory can only be removed once its contents are gone.
                        dirs.Push(file);
                    }

                    cancel.ThrowIfCancellationRequested();
                }

                // The longest paths go first, so children are removed before their parents, e.g.
                // "/a/b/c" before "/a/b".
                foreach (var dir in dirs.OrderByDescending(x => x.Path.Path.Length))
                {
                    // /PLC, /webserv and /etc, and their A: forms, are never deleted, whatever
                    // their case.
                    if (!dir.Path.Path.Equals("/PLC", StringComparison.OrdinalIgnoreCase) && !dir.Path.Path.Equals("/webserv", StringComparison.OrdinalIgnoreCase) && !dir.Path.Path.Equals("/etc", StringComparison.OrdinalIgnoreCase) &&
                        !dir.Path.Path.Equals("A:/PLC", StringComparison.OrdinalIgnoreCase) && !dir.Path.Path.Equals("A:/webserv", StringComparison.OrdinalIgnoreCase) && !dir.Path.Path.Equals("A:/etc", StringComparison.OrdinalIgnoreCase))
                    {
                        for (int runs = 0; runs < attemptsAllowed; runs++)
                        {
                            // Ethernet uses DeleteDirectory, while serial sends a PLC-browser
                            // SysDirRemove with backslash paths and expects the reply "OK". Any
                            // other connection type fails every attempt.
                            if ((this.ConnectionType == ControllerConnectionType.Ethernet && this.Communication.DeleteDirectory(dir.Path.Path)) || ((this.ConnectionType == ControllerConnectionType.Serial) && this.Communication.ExecutePlcBrowserCommand("syscall SysDirRemove " + dir.Path.Path.Replace("/", "\\")) == "OK"))
                            {
                                this.OnProgressChanged(dir, FileStatus.DeletingOfDirectorySuccessful);
                                break;
                            }
                            else
                            {
                                this.OnProgressChanged(dir, FileStatus.DeletingOfDirectoryFailed);
                                Thread.Sleep(250);
                            }

                            cancel.ThrowIfCancellationRequested();
                        }
                    }
                }
            }
        }

        internal void DeleteFilesViaFtp(List<SydaRio.ViewModels.FileSystem.FileObject> files)
        {
            // Like DeleteFiles, but each item gets a single FTP attempt with no retry. The
            // collected directories are popped from the stack in reverse order of their appearance
            // in files.
            using (this.Communication.UseFtp())
            {
                var dirs = new Stack<SydaRio.ViewModels.FileSystem.FileObject>();

                foreach (var file in files)
                {
                    if (file.IsDirectory != true)
                    {
                        if (this.Communication.DeleteFile(file.Path.Path))
                        {
                            this.OnProgressChanged(file, FileStatus.DeletingOfFileSuccessful);
                        }
                        else
                        {
                            this.OnProgressChanged(file, FileStatus.DeletingOfFileFailed);
                        }
                    }
                    else
                    {
                        dirs.Push(file);
                    }
                }

                while (dirs.Count > 0)
                {
                    dirs.OrderByDescending(x => x.Path.Path.Length);
                    var dir = dirs.Pop();
                    if (!dir.Path.Path.Equals("/PLC", StringComparison.OrdinalIgnoreCase) && !dir.Path.Path.Equals("/webserv", StringComparison.OrdinalIgnoreCase) && !dir.Path.Path.Equals("/etc", StringComparison.OrdinalIgnoreCase) &&
                        !dir.Path.Path.Equals("A:/PLC", StringComparison.OrdinalIgnoreCase) && !dir.Path.Path.Equals("A:/webserv", StringComparison.OrdinalIgnoreCase) && !dir.Path.Path.Equals("A:/etc", StringComparison.OrdinalIgnoreCase))
                    {
                        if (this.Communication.DeleteDirectory(dir.Path.Path))
                        {
                            this.OnProgressChanged(dir, FileStatus.DeletingOfDirectorySuccessful);
                        }
                        else
                        {
                            this.OnProgressChanged(dir, FileStatus.DeletingOfDirectoryFailed);
                        }
                    }
                }
            }
        }

        internal bool UploadFileViaPlcHandler(string sourceFilePath, string targetFileName)
        {
            // A null target directory is passed to the generic upload call.
            return this.Communication.UploadFile(sourceFilePath, targetFileName, null);
        }

        internal bool UploadFileViaPlcHandler(Stream stream, string targetFileName)
        {
            // A null stream returns false. Otherwise the stream is copied to a temp file for the
            // path-based overload, and that file is deleted whether or not the upload succeeds.
            if (stream == null)
            {
                return false;
            }

            var tmpFilePath = Path.GetTempFileName();
            try
            {
                using (var tmpFile = File.Create(tmpFilePath))
                {
                    stream.CopyTo(tmpFile);
                }

                return UploadFileViaPlcHandler(tmpFilePath, targetFileName);
            }
            finally
            {
                File.Delete(tmpFilePath);
            }
        }

        internal bool DownloadFileViaPlcHandler(string sourceFileName, string targetFilePath)
        {
            return this.Communication.DownloadFile(sourceFileName, targetFilePath);
        }

        internal bool SendCommandViaPlcHandler(PlcCommand command)
        {
            return this.Communication.SendCommand(command);
        }

        internal bool Logout()
        {
            return this.Communication.Logout();
        }

        internal bool GetControllerStatusViaPlcHandler()
        {
            // Reports the result of a Poke on the communication object.
            return this.Communication.Poke();
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        // Returns the exit code from the last line, or null if it could not be read; remaining receives the other lines
        private int? GetExitCode(string lines, out string remaining)
        {
            remaining = null;
            if (lines == null)
                return null;

            // CR and LF both split lines, and empty lines are dropped. For "abc\r\n0\n", the lines
            // are ["abc", "0"]; the method returns 0 and remaining is "abc".
            var resultLines = lines.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (resultLines.Length == 0)
            {
                return null;
            }
            // remaining is set to all lines first. When the last line does not parse, null is
            // returned with this full text. When the output is a single numeric line, remaining
            // keeps that line.
            remaining = string.Join(Environment.NewLine, resultLines);

            int code;
            if (!int.TryParse(resultLines.Last(), out code))
            {
                return null;
            }

            if (resultLines.Length > 1)
            {
                remaining = string.Join(Environment.NewLine, resultLines.Take(resultLines.Length - 1));
            }

            return code;
        }

        private int? GetExitCode(string lines)
        {
            return this.GetExitCode(lines, out string _);
        }

        private static string QuoteShellArgument(string value)
        {
            // Standard POSIX single quoting. Each embedded quote becomes '\'' , so a'b becomes
            // 'a'\''b', and null becomes ''.
            if (value == null)
            {
                return "''";
            }

            return "'" + value.Replace("'", "'\\''") + "'";
        }

        #region BackupRestore SSH support and commands

        private string ExecuteBrSshCommand(string command, int timeout)
        {
            // With /logbrssh, the full command text goes to the log and to the file. On failure,
            // the exception message is logged and the exception is rethrown unchanged.
            if (LogBrSsh)
            {
                this.CreateLogEntry(LogEntryStatus.Info, "Executing: {0}", command);
                this.LogSsh("Executing: {0}", command);
            }
            try
            {
                var lines = this.Communication.ExecuteSecureShellCommand(command, timeout);

                if (LogBrSsh)
                {
                    this.CreateLogEntry(LogEntryStatus.Info, "Result: {0}", lines);
                    this.LogSsh("Result: {0}", lines);
                }

                return lines;
            }
            catch (Exception exc)
            {
                if (LogBrSsh)
                {
                    this.CreateLogEntry(LogEntryStatus.Info, "Result: {0}", exc.Message);
                    this.LogSsh("Result: {0}", exc.Message);
                }
                throw;
            }
        }

        private void LogSsh(string text, params object[] args)
        {
            // Every write is done under the static lock and all I/O errors are swallowed, so
            // logging never interrupts a backup or restore.
            lock (_logFilePath)
            {
                try
                {
                    if (!_logCreated)
                    {
                        if (File.Exists(_logFilePath))
                        {
                            // Deletes a log whose last write was on an earlier date than today, so
                            // one file covers at most one day's runs.
                            if ((DateTime.Today - File.GetLastWriteTime(_logFilePath).Date).TotalDays > 0)
                            {
                                File.Delete(_logFilePath);
                            }
                        }
                        using (StreamWriter logFile = File.AppendText(_logFilePath))
                        {
                            logFile.WriteLine("BackupRestore SSH log created {0}.", DateTime.Now);
                        }

                        _logCreated = true;
                    }

                    using (StreamWriter logFile = File.AppendText(_logFilePath))
                    {
                        logFile.WriteLine("[{0}][{1}] {2}", DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture.DateTimeFormat), this, string.Format(text, args));
                    }
                }
                catch
                {
                }
            }
        }

        public bool InitPfcBackup(bool withRetain, bool withRegularBackup = true, CancellationToken cancel = default(CancellationToken))
        {
            using (this.Communication.UseSsh())
            {
                // Progress is parts done × 100 / part count. With retain on FullSupport plus the
                // regular backup, there are 4 parts: 0, then 25 after retain, then 50, 75 and 100.
                var regularBackupPartCount = withRegularBackup ? _pfcBackupParts.Length : 0;
                var retainPartCount = (withRetain && this.Information.BackupRestoreSupport == BackupRestoreSupport.FullSupport) ? 1 : 0;
                var partCount = regularBackupPartCount + retainPartCount;

                var curPart = 0;
                // Math.Max avoids a division by zero when both retain and regular backup are off.
                // The later divisions only run when partCount is at least 1.
                this.OnBackupRestoreProgressChanged((curPart * 100) / Math.Max(partCount, 1));

                string lines;

                if (withRetain && this.Information.BackupRestoreSupport == BackupRestoreSupport.FullSupport)
                {
                    lines = ExecuteBrSshCommandRedirect(SudoPrefix + "/etc/config-tools/terminate_codesys 15; echo $?", 20 * 1000);
                    var code = GetExitCode(lines);
                    // For int?, null != 0 is true, so unreadable output fails the same way as a
                    // nonzero exit code.
                    if (code != 0)
                    {
                        return false;
                    }

                    this.CreateLogEntry(LogEntryStatus.Info, string.Format(Resources.LogViewModel_EntryText_CreatingPfcBackupFor, "retain"));
                    curPart++;

                    lines = ExecuteBrSshCommandRedirect(SudoPrefix + $"/sbin/retain_data -r {RetainBackupPath}; echo $?", 20 * 1000);
                    this.OnBackupRestoreProgressChanged((curPart * 100) / partCount);

                    code = GetExitCode(lines);
                    if (code != 0)
                    {
                        return false;
                    }
                }

                if (withRegularBackup)
                {
                    foreach (var part in _pfcBackupParts)
                    {
                        // Cancellation is checked before each part starts, not during a running
                        // firmware_backup.
                        cancel.ThrowIfCancellationRequested();

                        this.CreateLogEntry(LogEntryStatus.Info, string.Format(Resources.LogViewModel_EntryText_CreatingPfcBackupFor, part));
                        curPart++;

                        // One firmware_backup call per part, e.g. package-settings=1, writing into
                        // /tmp on the controller.
                        lines = ExecuteBrSshCommandRedirect(string.Format(SudoPrefix + "/etc/config-tools/firmware_backup package-{0}=1 device-medium=network download-dir=/tmp; echo $?", part), BackupRestoreTimeoutMs);
                        this.OnBackupRestoreProgressChanged((curPart * 100) / partCount);
                        var code = GetExitCode(lines);
                        if (code != 0)
                        {
                            return false;
                        }
                    }
                }

                if (withRetain && this.Information.BackupRestoreSupport == BackupRestoreSupport.FullSupport)
                {
                    lines = ExecuteBrSshCommandRedirect(SudoPrefix + "/etc/init.d/runtime start; echo $?", 20 * 1000);
                    var code = GetExitCode(lines);
                    if (code != 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public bool Reboot(TimeSpan timeout, bool preferSsh = true)
        {
            Action<string> log = (string text) =>
            {
            };

            // On PFC with preferSsh, a marker file is written to /tmp, the reboot is issued over
            // SSH, and the method then waits for the controller to answer again. Other
            // controllers, and calls with preferSsh false, use RestartControllerWbc.
            if (preferSsh && this.Information.BaseSeries == BaseSeries.Pfc)
            {
                using (this.Communication.UseSsh())
                {
                    try
                    {
                        // The marker is read back before rebooting. If it cannot be read back, the
                        // controller is not rebooted and false is returned.
                        ExecuteSshCommandRedirect("echo reboot > /tmp/wupl-reboot-marker", 10 * 1000);
                        var rebootMarkerResult = ExecuteSshCommandRedirect("cat /tmp/wupl-reboot-marker", 10 * 1000);
                        if (rebootMarkerResult?.Trim() != "reboot")
                        {
                            log("Could not prepare reboot.");
                            return false;
                        }

                        var lines = ExecuteSshCommandRedirect("/sbin/reboot; echo $?", 10 * 1000);
                        log(string.Format("Reboot: SSH result <{0}>.", lines));
                        var code = GetExitCode(lines);
                        // Only a readable nonzero exit code fails here, because the connection may
                        // drop before the echo output returns.
                        if (code.HasValue && code.Value != 0)
                        {
                            log(string.Format("Reboot: Exit Code {0}.", code));
                            return false;
                        }
                    }
                    catch (SFTPException)
                    {
                        // Could not normally close the command channel
                        // Might happen before really executed the command
                        log("Reboot: SFTPException");
                    }
                    catch (ObjectDisposedException)
                    {
                        // Could not normally close the command channel
                        // Might happen before really executed the command
                        log("Reboot: ObjectDisposedException");
                    }
                    catch (IOException exc) when (exc.StackTrace.Contains("SecureFTPConnection.InvokeCommandSSH"))
                    {
                        // Could not normally close the command channel
                        // Might happen before really executed the command
                        log("Reboot: Good IOException");
                    }
                    catch (IOException)
                    {
                        log("Reboot: Bad IO exception");
                        throw;
                    }
                }
                log("Reboot: Going down.");
                // It takes LONG for a controller to reboot!
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                // The fixed 40 s sleep counts against the timeout, since the stopwatch starts
                // before it. A timeout under 40 s therefore returns false without trying to
                // connect again.
                Thread.Sleep(40 * 1000);
                while (stopWatch.ElapsedMilliseconds < timeout.TotalMilliseconds)
                {
                    try
                    {
                        // Each attempt opens a fresh SSH scope, and connection-type exceptions are
                        // swallowed so the loop retries. There is no pause between attempts beyond
                        // the command timeouts.
                        using (this.Communication.UseSsh())
                        {
                            var lines = ExecuteSshCommandRedirect("echo Back", 5 * 1000);
                            if (lines != null && lines.Trim() == "Back")
                            {
                                var rebootMarkerResult = ExecuteSshCommandRedirect("cat /tmp/wupl-reboot-marker", 10 * 1000);
                                // A controller that answers but still has the marker has not
                                // rebooted, so false is returned.
                                if (rebootMarkerResult?.Trim() == "reboot")
                                {
                                    log("Reboot: Still got reboot marker.");
                                    return false;
                                }

                                log("Reboot: Done.");
                                return true;
                            }
                        }
                    }
                    catch (SFTPException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (IOException exc) when (exc.StackTrace.Contains("SecureFTPConnection.InvokeCommandSSH"))
                    {
                    }
                }
                log("Reboot: Controller not back after timeout.");
                return false;
            }
            else
            {
                return this.Communication.RestartControllerWbc(timeout);
            }
        }

        private string ExecuteBrSshCommandRedirect(string command, int timeout)
        {
            try
            {
                return this.ExecuteBrSshCommand(command, timeout);
            }
            catch (SFTPException exc)
            {
                // An SFTPException whose message contains "ambiguous redirect", or whose ReplyCode
                // is -1, has its message returned as the command output so that GetExitCode can
                // parse it. All other SFTPExceptions are rethrown.
                if (exc.Message.Contains("ambiguous redirect"))
                {
                    // Some commands fail if redirected to the log
                    return exc.Message;
                }
                if (exc.ReplyCode == -1)
                {
                    return exc.Message;
                }
                throw;
            }
        }

        public bool DeleteRetain()
        {
            // Opens no SSH scope of its own, unlike InitPfcBackup and InitPfcRestore. It stops the
            // runtime, deletes the retain data, and returns false on an unreadable or nonzero exit
            // code or on SFTPException.
            this.CreateLogEntry(LogEntryStatus.Info, "Deleting retain data...");
            try
            {
                string lines = this.ExecuteBrSshCommandRedirect(SudoPrefix + "/etc/config-tools/terminate_codesys 15; echo $?", 20 * 1000);
                int? code = this.GetExitCode(lines);
                if (code != 0)
                {
                    return false;
                }

                lines = this.ExecuteBrSshCommandRedirect(SudoPrefix + $"/sbin/retain_data --delete ; echo $?", 20 * 1000);
                code = this.GetExitCode(lines);
                if (code != 0)
                {
                    return false;
                }

                return true;
            }
            catch (SFTPException)
            {
                return false;
            }
        }

        public bool InitPfcRestore(bool withRetain, bool waitForReboot, List<string> targetFiles, CancellationToken cancel = default(CancellationToken))
        {
            bool isAsyncRestore = false;

            using (this.Communication.UseSsh())
            {
                string lines;
                int? code;

                this.OnBackupRestoreProgressChanged(0);

                cancel.ThrowIfCancellationRequested();

                List<string> toRestore = new List<string>();
                for (int i = 0; i < _pfcBackupFiles.Length; ++i)
                {
                    // A target file selects the part at the same index, e.g.
                    // "/tmp/firmware_backup_settings" adds "settings".
                    if (targetFiles.Any(x => x.EndsWith(_pfcBackupFiles[i])))
                    {
                        toRestore.Add(_pfcBackupParts[i]);
                    }
                }

                this.OnBackupRestoreProgressChanged(10);

                // Retain is restored only when it was requested, a file ending in
                // firmware_backup_retain is present, and the controller has FullSupport.
                withRetain = withRetain && targetFiles.Any(x => x.EndsWith(RetainBackupFileName)) && (this.Information.BackupRestoreSupport == BackupRestoreSupport.FullSupport);

                // Having nothing to restore counts as failure, and it is logged as such.
                if (toRestore.Count == 0 && !withRetain)
                {
                    this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_RestoringPfcNothingToRestore);
                    return false;
                }

                if (withRetain)
                {
                    this.CreateLogEntry(LogEntryStatus.Info, string.Format(Resources.LogViewModel_EntryText_RestoringPfcFor, "retain"));
                    try
                    {
                        this.OnBackupRestoreProgressChanged(20);
                        // The runtime is stopped before the retain image at RetainBackupPath is
                        // written back.
                        lines = ExecuteBrSshCommandRedirect(SudoPrefix + "/etc/config-tools/terminate_codesys 15; echo $?", 20 * 1000);
                        code = GetExitCode(lines);
                        if (code != 0)
                        {
                            return false;
                        }

                        this.OnBackupRestoreProgressChanged(21);
                        lines = ExecuteBrSshCommandRedirect(SudoPrefix + $"/sbin/retain_data -w {RetainBackupPath}; echo $?", 20 * 1000);
                        this.OnBackupRestoreProgressChanged(22);
                        code = GetExitCode(lines);
                        if (code != 0)
                        {
                            return false;
                        }
                    }
                    catch (SFTPException)
                    {
                        return false;
                    }
                }

                if (toRestore.Count > 0)
                {
                    this.CreateLogEntry(LogEntryStatus.Info, string.Format(Resources.LogViewModel_EntryText_RestoringPfcFor, string.Join("/", toRestore)));
                    try
                    {
                        // Check if "firmware_restore_admin" is available and use asynchronous command in this case
                        code = GetExitCode(this.ExecuteBrSshCommand(SudoPrefix + $"test -f /etc/config-tools/firmware_restore_admin;echo $?", PokeTimeoutMs));
                        // isAsyncRestore is true only when test -f found firmware_restore_admin and
                        // returned 0. It selects the daemonized script, the 30 s acknowledgement
                        // timeout and the polling below.
                        isAsyncRestore = (code == 0);

                        // The daemonized script is given 30 s to acknowledge, while the
                        // synchronous script is given the full 20-minute window.
                        var fwRestoreScipt = isAsyncRestore ? "firmware_restore_admin --daemonize" : "firmware_restore";
                        var cmdAckReceiveTimeout = isAsyncRestore ? PokeTimeoutMs : BackupRestoreTimeoutMs;

                        // Builds, for example, "sudo /etc/config-tools/firmware_restore_admin
                        // --daemonize package-settings=1 package-codesys=1 device-medium=network
                        // upload-dir=/tmp; echo $?".
                        lines = this.ExecuteBrSshCommand(string.Format(SudoPrefix + @"/etc/config-tools/{1} {0} device-medium=network upload-dir=/tmp; echo $?", string.Join(" ", toRestore.Select(x => string.Format("package-{0}=1", x))), fwRestoreScipt),
                            cmdAckReceiveTimeout);
                        this.OnBackupRestoreProgressChanged(30);

                        code = GetExitCode(lines);
                        if (code != 0)
                        {
                            return false;
                        }
                    }
                    catch (SFTPException exc)
                    {
                        // Only ReplyCode -1 is recovered, by parsing the exit code from the
                        // exception message. If no code can be read, or the ReplyCode is
                        // different, the exception is rethrown.
                        if (exc.ReplyCode != -1)
                        {
                            throw;
                        }
                        var exitCode = this.GetExitCode(exc.Message);
                        if (!exitCode.HasValue)
                        {
                            throw;
                        }
                        code = exitCode;
                        if (code != 0)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return true;
                }
            }

            // If asynchronous command was successful, poll status every 2 seconds until job completion and update progressBar
            if (isAsyncRestore)
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                int progress = 0;
                // Polls outside the first SSH scope, opening a new scope on each pass until 20
                // minutes have passed. Output is lower-cased, "finished" is checked before
                // "failed", and connection exceptions are ignored so polling continues.
                while (stopWatch.ElapsedMilliseconds < BackupRestoreTimeoutMs)
                {
                    cancel.ThrowIfCancellationRequested();
                    try
                    {
                        using (this.Communication.UseSsh())
                        {                            
                            var lines = ExecuteBrSshCommand(string.Format(SudoPrefix + $"/etc/config-tools/firmware_restore_admin --status"), PokeTimeoutMs).ToLower();

                            if (lines.Contains("finished"))
                            {
                                return true;
                            }

                            if (lines.Contains("failed"))
                            {
                                return false;
                            }

                            // Time based progress estimation. 
                            // After 5 minutes the progress bar reaches 80 % and is slowly increased until job finishes

                            if (stopWatch.ElapsedMilliseconds < 5 * 60 * 1000)
                            {
                                // At 150 s, 150000 × 80 / 300000 = 40; at 5 min, 80. From then on,
                                // progress rises by 20 points over the remaining 15 minutes.
                                progress = (int)(stopWatch.ElapsedMilliseconds * 80 / (5 * 60 * 1000));
                            }
                            else
                            {
                                progress = 80 + (int)((stopWatch.ElapsedMilliseconds - 5 * 60 * 1000) * (100 - 80) / (BackupRestoreTimeoutMs - 5 * 60 * 1000));
                            }

                            // Scales the 0..100 estimate into 30..100. At 150 s, 40 gives 30 + 40
                            // × 70 / 100 = 58; at 5 min, 80 gives 86.
                            this.OnBackupRestoreProgressChanged(30 + (progress * (100 - 30) / 100));
                        }
                    }
                    catch (SFTPException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (IOException exc) when (exc.StackTrace.Contains("SecureFTPConnection.InvokeCommandSSH"))
                    {
                    }
                }

                // If no true received until here, timeout occured.
                return false;
            }

            if (waitForReboot)
            {
                this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_Restoring_WaitingForReboot);
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                // Calls Poke repeatedly until it succeeds or 120 s have passed, checking
                // cancellation before each call.
                while (stopWatch.ElapsedMilliseconds < PfcRebootTimeoutMs)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (this.Communication.Poke())
                    {
                        return true;
                    }
                }

                return false;
            }
            // Without waitForReboot, a successful synchronous restore returns true right away.
            return true;
        }

        /// <summary>
        /// Installs an IPK file on a PFC controller
        /// </summary>
        /// <returns>True on success, false if the installation failed or on any other error</returns>
        public bool InstallIpkFile(string fileName, TimeSpan timeout)
        {
            this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_IpkInstallingFile, fileName);

            // The file name is shell-quoted and expected in /tmp. The lambda picks opkg or ipkg,
            // and a zero timeout becomes 120 s.
            Func<bool, string> installCommand = (bool opkg) => this.ExecuteSshCommandRedirect(
                string.Format("sudo {1} install /tmp/{0} --force-reinstall --force-downgrade --force-overwrite --force-space; echo $?", QuoteShellArgument(fileName), opkg ? "opkg" : "ipkg"), 
                timeout == TimeSpan.Zero ? PfcRebootTimeoutMs : (int)timeout.TotalMilliseconds);

            using (this.Communication.UseSsh())
            {
                string result = installCommand(true);
                string resultmessage;
                var code = this.GetExitCode(result, out resultmessage);

                // When opkg does not work because firmware was to old, check for ipkg result
                if ((code.HasValue && code.Value == 127) || (result != null && result.Contains("command not found")))
                {
                    // Exit code 127 is the shell's code for a command that was not found. In that
                    // case, or when the output says "command not found", the install is retried
                    // with ipkg.
                    result = installCommand(false);
                    code = this.GetExitCode(result, out resultmessage);
                }

                try
                {
                    // Any output lines other than the exit code are logged as the error detail,
                    // followed by the failure message with the code, or -1 when none was read.
                    if (!code.HasValue || code.Value != 0)
                    {
                        this.CreateLogEntry(LogEntryStatus.Error, resultmessage);
                        this.CreateLogEntry(LogEntryStatus.Error, Resources.LogViewModel_EntryText_IpkInstallingFileFailed, fileName, code ?? -1);
                        return false;
                    }
                }
                finally
                {
                    // Delete the file, also in case of errors
                    this.ExecuteSshCommandRedirect(string.Format("rm /tmp/{0}", QuoteShellArgument(fileName)), 5 * 1000);
                }
            }

            this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_IpkInstallingFileSuccessful, fileName);
            return true;
        }

        /// <summary>
        /// Excutes a script file that was previsously uploaded to /tmp/
        /// </summary>
        /// <param name="fileName">The filename. File must be in /tmp/.</param>
        public bool ExecuteScriptFile(string fileName, TimeSpan timeout)
        {
            this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_ExecutingScriptFile, fileName);

            using (this.Communication.UseSsh())
            {
                // The chmod result is not checked. With a zero timeout, chmod gets 5 s and the
                // script run gets 120 s.
                this.ExecuteSshCommandRedirect(string.Format("sudo chmod +x /tmp/{0}", QuoteShellArgument(fileName)), timeout == TimeSpan.Zero ? 5 * 1000 : (int)timeout.TotalMilliseconds);
                var result = this.ExecuteSshCommandRedirect(string.Format("sudo /tmp/{0}; echo $?", QuoteShellArgument(fileName)), timeout == TimeSpan.Zero ? PfcRebootTimeoutMs : (int)timeout.TotalMilliseconds);

                string resultmessage;
                var code = this.GetExitCode(result, out resultmessage);

                try
                {
                    if (!code.HasValue || code.Value != 0)
                    {
                        this.CreateLogEntry(LogEntryStatus.Error, resultmessage);
                        this.CreateLogEntry(LogEntryStatus.Error, Resources.LogViewModel_EntryText_ExecutingScriptFileFailed, fileName, code ?? -1);
                        return false;
                    }
                }
                finally
                {
                    // Delete the file, also in case of errors
                    this.ExecuteSshCommandRedirect(string.Format("rm /tmp/{0}", QuoteShellArgument(fileName)), 5 * 1000);
                }
            }

            this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_ExecutingScriptFileSuccessful, fileName);
            return true;
        }

        public bool ChangePassword(string user, string password)
        {
            using (this.Communication.UseSsh())
            {
                password = QuoteShellArgument(password);
                // The quoted password is stored in a shell variable and fed twice to passwd
                // through a here-document, once as the new password and once as its confirmation.
                // The doubled braces are string.Format escapes that yield ${password}. The result
                // is true only for exit code 0.
                var result = this.ExecuteSshCommandRedirect(string.Format("password={1}; sudo passwd {0} << EOD\n${{password}}\n${{password}}\nEOD\necho $?", QuoteShellArgument(user), password), 10 * 1000);
                string resultmessage;
                var code = this.GetExitCode(result, out resultmessage);
                return (code.HasValue && code.Value == 0);
            }
        }

        public bool VerifyEruntime()
        {
            this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_VerifyRuntime);

            using (this.Communication.UseSsh())
            {
                string lines;
                int? code;
                string active;
                // echo -e "\n$?" puts the exit code on its own line even when the version output
                // has no trailing newline, which leaves the version alone in active.
                lines = this.ExecuteSshCommandRedirect("sudo /etc/config-tools/get_runtime_config running-version; echo -e \"\\n$?\"", 10 * 1000);
                code = this.GetExitCode(lines, out active);
                // Only running versions 0 to 3 are accepted. Version 2 additionally requires the
                // runtime to be stopped first.
                if (!code.HasValue || code.Value != 0 || ((active != "0") && (active != "1") && (active != "2") && (active != "3")))
                {
                    this.CreateLogEntry(LogEntryStatus.Error, Resources.LogViewModel_EntryText_VerifyRuntimeFailed);
                    return false;
                }

                if (active == "2")
                {
                    lines = this.ExecuteBrSshCommandRedirect("sudo /etc/config-tools/terminate_codesys 15; echo $?", 20 * 1000);
                    code = this.GetExitCode(lines);
                    if (code != 0)
                    {
                        this.CreateLogEntry(LogEntryStatus.Error, Resources.LogViewModel_EntryText_VerifyRuntimeFailed);
                        return false;
                    }
                }

                string prefer = "3";
                // A running 1 or 3 is kept. Otherwise 1 is chosen when get_possible_runtimes lists
                // it, and 3 when it does not, e.g. active "0" with "1 3" available gives "1".
                if (active != "3" && active != "1")
                {
                    lines = this.ExecuteSshCommandRedirect("sudo /etc/config-tools/get_possible_runtimes; echo $?", 10 * 1000);
                    code = this.GetExitCode(lines, out active);
                    if (code.HasValue && code.Value == 0)
                    {
                        // The list is split on spaces and keeps one-character tokens only, e.g. "1
                        // 2 3\n" gives ["1", "2", "3"].
                        var runtimes = active.Trim(new[] { ' ', '\n' }).Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim(new[] { ' ', '\n' })).Where(x => x.Length == 1).ToList();
                        if (runtimes.Contains("1"))
                        {
                            prefer = "1";
                        }
                    }
                }
                else
                {
                    prefer = active;
                }
                // Writes the chosen runtime with -w. Any unreadable or nonzero exit code fails the
                // whole check.
                lines = this.ExecuteSshCommandRedirect(string.Format("sudo /etc/config-tools/config_runtime runtime-version={0} -w; echo $?", prefer), PokeTimeoutMs);

                code = this.GetExitCode(lines, out active);
                if (!code.HasValue || code.Value != 0)
                {
                    this.CreateLogEntry(LogEntryStatus.Error, Resources.LogViewModel_EntryText_VerifyRuntimeFailed);
                    return false;
                }

                this.CreateLogEntry(LogEntryStatus.Info, prefer == "1" ? Resources.LogViewModel_EntryText_VerifyRuntimeCodesysOk : Resources.LogViewModel_EntryText_VerifyRuntimeEruntimeOk);

                return true;
            }
        }

        private string ExecuteSshCommandRedirect(string command, int timeout)
        {
            // Same SFTPException recovery as ExecuteBrSshCommandRedirect, but it never logs
            // through the /logbrssh switch.
            try
            {
                return this.Communication.ExecuteSecureShellCommand(command, timeout);
            }
            catch (SFTPException exc)
            {
                if (exc.Message.Contains("ambiguous redirect"))
                {
                    // Some commands fail if redirected to the log
                    return exc.Message;
                }
                if (exc.ReplyCode == -1)
                {
                    return exc.Message;
                }
                throw;
            }
        }

        #endregion

        #region Internal BackupRestore (PLC-Browser based)

        /// <returns>true if started, false if an error occured</returns>
        public bool InitInternalDataBackup(bool failIfLoginFails)
        {
            // Applies to non-PFC controllers only; PFC returns false. Over a simple serial link,
            // true is returned without sending anything. Success needs the exact text "Backup
            // returned exitcode 0." in the reply.
            if (this.Information.BaseSeries != BaseSeries.Pfc)
            {
                if (this.IsSimpleSerial)
                    return true;     // PLC-Browser Command not available over serial link

                using (this.Communication.UsePlc())
                {
                    var loginState = this.Login(false);
                    // With failIfLoginFails false, the command is sent even after a failed login,
                    // and a "Not authenticated" reply then returns false.
                    if (failIfLoginFails && (loginState != PlcHandlerNet.LoginState.Success && loginState != PlcHandlerNet.LoginState.AlreadyLoggedIn))
                        return false;

                    var reply = this.Communication.ExecutePlcBrowserCommand("backup");
                    if (String.IsNullOrEmpty(reply) || reply.Contains("Not authenticated"))
                    {
                        return false;
                    }

                    if (reply.Contains("Backup failed"))
                    {
                        return false;
                    }

                    if (reply.Contains("Backup returned exitcode 0."))
                    {
                        return true;
                    }

                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public bool IsApplicationRunning()
        {
            return this.Communication.IsApplicationRunning();
        }

        /// <summary>
        /// Checks if the Backup is finished.
        /// </summary>
        /// <returns>Returns true if it is successful, returns false if it fails or not finished</returns>
        public bool CheckBackupFinished()
        {
            // PFC counts as finished at once, while simple serial links count as not finished.
            // Otherwise a silent login is followed by "gbs", and a reply containing "finished" in
            // any case means true.
            if (this.Information.BaseSeries == BaseSeries.Pfc)
            {
                return true;
            }
            else
            {
                if (this.IsSimpleSerial)
                    return false;       // PLC-Browser Command not available over serial link

                using (this.Communication.UsePlc())
                {
                    var loginState = this.Login(true);

                    // First ensure, that we are authenticated
                    if (loginState != PlcHandlerNet.LoginState.Success && loginState != PlcHandlerNet.LoginState.AlreadyLoggedIn)
                    {
                        return false;
                    }

                    var reply = this.Communication.ExecutePlcBrowserCommand("gbs");
                    if (String.IsNullOrEmpty(reply) || reply.Contains("Not authenticated"))
                    {
                        return false;
                    }

                    if (reply.ToLower().Contains("finished"))
                    {
                        return true;
                    }

                    return false;

                }
            }
        }

        public bool InitInternalDataRestore(bool failIfLoginFails)
        {
            // Over a simple serial link, true is returned without sending anything. A failed login
            // returns false whatever failIfLoginFails says.
            if (this.IsSimpleSerial)
                return true;     // PLC-Browser Command not available over serial link

            using (this.Communication.UsePlc())
            {
                var loginState = this.Login(false);
                if (loginState != PlcHandlerNet.LoginState.Success && loginState != PlcHandlerNet.LoginState.AlreadyLoggedIn)
                {
                    return false;
                }

                var reply = this.Communication.ExecutePlcBrowserCommand("restore");
                // An empty reply counts as a started restore, as does a reply that is exactly
                // "restore" after trimming, in any case.
                if (String.IsNullOrEmpty(reply))
                {
                    return true;
                }

                if (reply.Contains("Not authenticated"))
                {
                    return false;
                }

                if (reply.Contains("failed"))
                {
                    return false;
                }

                if (reply.ToLower().Trim() == "restore")
                {
                    return true;
                }

                return false;
            }
        }
        #endregion

        /// <summary>
        /// Authenticates a connection using login
        /// </summary>
        /// <returns>true if login was successful, false if the login was rejected and no new login data was provided or on other error</returns>
        public PlcHandlerNet.LoginState Login(bool suppressInfoMessages = false)
        {
            // With a V3 runtime active, AlreadyLoggedIn is returned without contacting the
            // controller.
            if (this.Information.Identification != null && this.Information.Identification.IsV3RuntimeActive)
            {
                // Don't login, because it has been lost when switching between v2 and v3
                return PlcHandlerNet.LoginState.AlreadyLoggedIn;
            }
            
            if (!suppressInfoMessages)
            {
                this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_NeedLogin);
                this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_SendingLoginService);
            }

            // Credentials come from the login handler for this address. A null result skips the
            // loop and ends in Cancelled.
            var credentials = this.Communication.CommunicationSettings.LoginHandler.GetCredentials(CredentialType.Standard, this.Address, LoginType.Plc);
            while (credentials != null)
            {
                var authResult = this.Communication.Login(credentials.User, credentials.Password);

                // If somehow successful: done
                if (authResult == LoginState.AlreadyLoggedIn || authResult == LoginState.Success || authResult == LoginState.LoginNotNecessary)
                {
                    // Any successful state stores the credentials as known-good for this address
                    // before returning.
                    this.Communication.CommunicationSettings.LoginHandler.SetKnownGood(CredentialType.Standard, this.Address, credentials);
                    return authResult;
                }

                if (authResult == LoginState.InvalidCredentials || authResult == LoginState.AuthTimeout)
                {
                    this.CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, Resources.LogViewModel_EntryText_IncorrectLoginData);
                }

                // If Auth failed: Get login data (if something was saved before, the login service has already sent it)
                if (this.DialogService == null)
                {
                    // Without a dialog service, no new credentials can be entered, so
                    // LoginNotNecessary is returned even after a rejected login.
                    return LoginState.LoginNotNecessary;
                }

                this.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_WaitingForLoginData);
                // Insert login data dialog is shown
                this.Communication.CommunicationSettings.LoginHandler.Invalidate(CredentialType.Standard);
                this.Communication.CommunicationSettings.LoginHandler.SetKnownGood(CredentialType.Standard, this.Address, null);
                credentials = this.Communication.CommunicationSettings.LoginHandler.GetCredentials(CredentialType.Standard, this.Address, LoginType.Plc);
                if (credentials == null)
                {
                    return LoginState.Cancelled;
                }
                // and we will try again
            }

            this.CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, Resources.LogViewModel_EntryText_CancelledLogin);
            return LoginState.Cancelled;
        }
    }
}
