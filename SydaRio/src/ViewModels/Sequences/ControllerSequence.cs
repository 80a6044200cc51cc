/*
 * Runs one controller's work as a logged sequence. Execute logs the version data, calls the
 * subclass's DoExecute, forces Progress to 100, records HasError, signals a static CountdownEvent
 * that WaitFinished blocks on, and then hands the log to the model. Subclasses draw on shared
 * helpers: ExecuteCommands sends PLC commands and retries a failed Start after a login,
 * UploadFiles pushes package files and folders, and the default-file helpers extract, rename and
 * upload default programs. PrepareDelayEvents must run before any sequence reaches WaitDelay,
 * which uses static CountdownEvents as barriers across concurrent sequences.
 * DisablePortAuthentication and ReenablePortAuthentication are paired through one instance flag.
 */
using Newtonsoft.Json;
using PlcHandlerNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SydaRio.Communication;
using SydaRio.ConfigurationFile;
using SydaRio.Properties;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;

namespace SydaRio.ViewModels.Sequences
{
    internal class ControllerSequence
    {
        private readonly bool _isChildSequence;
        /// <summary>
        /// Case-insensitive match of a file named exactly "default" with a .prg or .chk extension,
        /// either at the start or right after a '/'. Groups 1 and 3 are kept on replace, so
        /// "dir/Default.prg" becomes "dir/upload.prg", while "mydefault.prg" is left alone because
        /// 'y' is neither a start nor a '/'.
        /// </summary>
        private readonly Regex _renameRegex = new Regex(@"(?i)(^|/)(default)(\.prg|\.chk)");
        private int _progress;
        /// <summary>
        /// Shared by every top-level sequence. Its count is the number of such sequences
        /// constructed in the current batch that have not yet finished Execute.
        /// </summary>
        private static CountdownEvent _waitFinishedEvent;
        /// <summary>
        /// One barrier per delay index, each created with a count equal to the number of
        /// participating threads.
        /// </summary>
        private static CountdownEvent[] _delayEvent;
        private static readonly object _waitFinishedEventMutex = new object();

        /// <summary>
        /// Set only from the result of DisablePortAuthentication, so ReenablePortAuthentication
        /// undoes only a change this instance made.
        /// </summary>
        private bool _mustEnablePortAuthentication;

        /// <summary>
        /// Set to the number of collected file entries, and uploadedFileCount reset to zero, each
        /// time UploadFiles uploads a batch of files.
        /// </summary>
        protected int uploadFileCount;
        protected int uploadedFileCount;

        /// <summary>
        /// Child sequences skip AddExecute here, and Execute skips SignalFinished for them. This
        /// keeps the additions and signals on the shared event balanced.
        /// </summary>
        protected ControllerSequence(LogViewModel model, Controller controller, bool isChildSequence = false)
        {
            _isChildSequence = isChildSequence;

            Model = model;
            Controller = controller;

            if (!isChildSequence)
                AddExecute();
        }

        #region Public Methoden

        public int Progress
        {
            get =>
                _progress;
            // ProgressChanged fires only on a real change, so setting 100 twice raises a single
            // event.
            protected set
            {
                if (_progress != value)
                {
                    _progress = value;
                    ProgressChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler ProgressChanged;

        public bool Execute()
        {
            Controller.Communication.ResetLoginEvents();
            if (Controller.Information != null)
            {
                if (Controller.Information.Identification != null)
                {
                    CreateLogEntry(LogEntryStatus.Info,
                        string.Format(Resources.LogViewModel_EntryText_FirmwareHardwareVersion,
                            Controller.Information.Identification.SoftwareVersion,
                            Controller.Information.Identification.HardwareVersion));
                }
            }

            // The base DoExecute returns false, so a subclass that does not override it always
            // ends with HasError set. Progress is forced to 100 whether or not the run succeeded.
            var success = DoExecute();
            Progress = 100;
            HasError = !success;
            if (!_isChildSequence)
                SignalFinished();
            Model.FinishLog(this);
            return success;
        }

        protected virtual bool DoExecute() => false;

        private void SignalFinished()
        {
            // Under the same lock as AddExecute, so the count cannot reach zero between its
            // IsSet check and AddCount.
            lock (_waitFinishedEventMutex)
                _waitFinishedEvent.Signal();
        }

        /// <summary>
        /// Starts a new event with count 1 when none exists or the previous batch has fully
        /// signalled. Otherwise it adds one to the count. CountdownEvent.AddCount throws once the
        /// event is set, which is why the IsSet check is needed. Example: three constructions give
        /// counts 1, 2, 3, and after three SignalFinished calls the count is 0 and WaitFinished
        /// returns.
        /// </summary>
        private static void AddExecute()
        {
            lock (_waitFinishedEventMutex)
            {
                if (_waitFinishedEvent == null || _waitFinishedEvent.IsSet)
                    _waitFinishedEvent = new CountdownEvent(1);
                else
                    _waitFinishedEvent.AddCount();
            }
        }

        /// <summary>
        /// Returns at once if no top-level sequence was ever constructed. Otherwise it blocks until
        /// every counted sequence has signalled.
        /// </summary>
        public static void WaitFinished() =>
            _waitFinishedEvent?.Wait();

        #endregion

        #region Protected Methoden

        public bool HasError { get; protected set; }
        public Controller Controller { get; }
        protected LogViewModel Model { get; }
        public CancellationToken CancellationToken => Model.OperationCancellationToken;
        public CancellationToken WaitCancellationToken => Model.WaitCancellationToken;
        protected WorkflowData Data => Model.Workflow.Data;

        /// <summary>
        /// Only Ethernet controllers get the link. The link text uses the Pfc prefix for that base
        /// series and the generic prefix otherwise, followed by the controller address.
        /// </summary>
        protected virtual void ShowHyperlinkToWebPage()
        {
            if (Controller.ConnectionType == ControllerConnectionType.Ethernet)
            {
                CreateLogEntryWithHyperlink(LogEntryStatus.Info,
                    string.Format(Resources.LogViewModel_EntryText_SeeWebPage, Controller),
                    $"{(Controller.Information.BaseSeries == BaseSeries.Pfc ? Resources.LogViewModel_EntryText_LinkTextPfc : Resources.LogViewModel_EntryText_LinkText)}{Controller.Address}",
                    Controller.DisplayAddress);
            }
        }

        /// <summary>
        /// Both overloads prefix the text with the controller's string form in brackets, for
        /// example "[X] text". The hyperlink variant below adds no such prefix.
        /// </summary>
        protected LogEntry CreateLogEntry(LogEntryStatus status, string text) =>
            Model.CreateLogEntry(status, $"[{Controller}] {text}");

        protected LogEntry CreateLogEntry(LogEntryType logEntryType, LogEntryStatus status, string text) =>
            Model.CreateLogEntry(logEntryType, status, $"[{Controller}] {text}");

        protected LogEntry CreateLogEntryWithHyperlink(LogEntryStatus status, string text, string linkText,
            string controllerAddress) =>
            Model.CreateLogEntryWithHyperlink(status, text, linkText, controllerAddress, LogEntryType.Other);

        /// <summary>
        /// Looks for the login section named "Controller" plus the number, so 2 gives
        /// "Controller2". It returns an empty string when no section matches.
        /// </summary>
        protected string GetUsernameFromControllerSection(int number)
        {
            var controller = Data.Configuration.GetControllerLoginSections().FirstOrDefault(y => y.Name == $"Controller{number}");
            return controller != null ? controller.PlcLoginUsername : string.Empty;
        }

        protected string GetUsernameFromCommonSection()
        {
            var username = Data.Configuration.CommonSection.PlcLoginUsername;
            // Both an empty value and "*" count as not configured and come back as an empty
            // string. The password getter below follows the same rule.
            return !(string.IsNullOrEmpty(username) || username == "*") ? username : string.Empty;
        }

        protected string GetPasswordFromControllerSection(int number)
        {
            var controller = Data.Configuration.GetControllerLoginSections().FirstOrDefault(y => y.Name == $"Controller{number}");
            return controller != null ? controller.PlcLoginPassword : string.Empty;
        }

        protected string GetPasswordFromCommonSection()
        {
            var password = Data.Configuration.CommonSection.PlcLoginPassword;
            return !(string.IsNullOrEmpty(password) || password == "*") ? password : string.Empty;
        }

        /// <summary>
        /// Returns without logging if the list is null, empty or all Noop. Every non-Noop command
        /// overwrites success, so only the outcome of the last one decides whether the final
        /// exception is thrown. For example, a failed Reset followed by a successful Start throws
        /// nothing.
        /// </summary>
        public void ExecuteCommands(List<CommandEntry> commands, string entryText)
        {
            if (commands == null || commands.Count <= 0)
            {
                return;
            }
            if (commands.All(x => x.Command == PlcCommand.Noop))
            {
                return;
            }
            var success = true;
            if (!string.IsNullOrEmpty(entryText))
            {
                CreateLogEntry(LogEntryStatus.Info, entryText);
            }
            foreach (var commandEntry in commands)
            {
                // Checked before every command, including Noop entries, so a cancellation stops
                // the list between commands.
                Model.CheckCancel();
                if (commandEntry.Command == PlcCommand.Noop)
                {
                    continue;
                }
                CreateLogEntry(LogEntryStatus.Info, string.Format(Resources.LogViewModel_EntryText_SendingCommand, commandEntry.Text));
                // Reset is handled as a reboot rather than a PlcHandler command. On serial links
                // the port is closed first. A configured timeout of zero falls back to 120
                // seconds, and a ControllerCommunicationException is treated as a failed send.
                if (commandEntry.Command == PlcCommand.Reset)
                {
                    if (Controller.Communication.Type == ControllerConnectionType.Serial)
                    {
                        Controller.Communication.ClosePlc();
                    }
                    try
                    {
                        var rebootTimeout = Data.Configuration.InstallApplicationSection.RebootTimeout;
                        if (Controller.Reboot(
                            rebootTimeout == TimeSpan.Zero
                                ? TimeSpan.FromSeconds(120)
                                : rebootTimeout, true))
                        {
                            CreateLogEntry(LogEntryStatus.Success,
                                string.Format(Resources.LogViewModel_EntryText_SendingCommandSuccess, commandEntry.Text));
                            success = true;
                            continue;
                        }
                        CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error,
                            string.Format(Resources.LogViewModel_EntryText_SendingCommandError, commandEntry.Text));
                        success = false;
                        continue;
                    }
                    catch (ControllerCommunicationException)
                    {
                        CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error,
                            string.Format(Resources.LogViewModel_EntryText_SendingCommandError, commandEntry.Text));
                        success = false;
                        continue;
                    }
                }
                // A failed send is final for every command except Start. Start gets one retry
                // after a login.
                if (!Controller.SendCommandViaPlcHandler(commandEntry.Command))
                {
                    if (commandEntry.Command != PlcCommand.Start)
                    {
                        CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error,
                            string.Format(Resources.LogViewModel_EntryText_SendingCommandError, commandEntry.Text));
                        success = false;
                        continue;
                    }
                    // Finds the configured controller number whose address matches this
                    // controller. With no match, FirstOrDefault yields a default pair, so the key
                    // is 0 and the lookup goes to "Controller0".
                    var key = Data.Configuration.ControllersSection.GetControllers().FirstOrDefault(x => x.Value == Controller.Address).Key;
                    // The per-controller section wins, and the common section is a fallback for
                    // each value on its own. Credentials are pushed only when both the username
                    // and the password are non-empty.
                    var controllerUsername = GetUsernameFromControllerSection(key);
                    if (string.IsNullOrEmpty(controllerUsername))
                        controllerUsername = GetUsernameFromCommonSection();
                    var controllerPassword = GetPasswordFromControllerSection(key);
                    if (string.IsNullOrEmpty(controllerPassword))
                        controllerPassword = GetPasswordFromCommonSection();
                    if (!string.IsNullOrEmpty(controllerUsername) && !string.IsNullOrEmpty(controllerPassword))
                    {
                        Controller.Communication.CommunicationSettings.LoginHandler.PushCredentials(
                            SydaRio.Data.CredentialType.Standard,
                            new SydaRio.Data.Credentials(controllerUsername, controllerPassword),
                            Controller.Address);
                    }

                    // LoggedIn resends the command and then always attempts a logout. A failed
                    // logout only skips the logged-out entry and leaves success unchanged.
                    // Cancelled logs three errors. Any other login state falls through to the
                    // generic error after the switch.
                    switch (Controller.Login(false))
                    {
                        case LoginState.LoggedIn:
                            {
                                CreateLogEntry(LogEntryStatus.Success, Resources.LogViewModel_EntryText_LoggedIn);
                                if (Controller.SendCommandViaPlcHandler(commandEntry.Command))
                                {
                                    success = true;
                                    CreateLogEntry(LogEntryStatus.Success,
                                        string.Format(Resources.LogViewModel_EntryText_SendingCommandSuccess, commandEntry.Text));
                                }
                                else
                                {
                                    success = false;
                                    CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error,
                                        string.Format(Resources.LogViewModel_EntryText_SendingCommandError, commandEntry.Text));
                                }
                                CreateLogEntry(LogEntryStatus.Success, Resources.LogViewModel_EntryText_SendingLogoutService);
                                if (!Controller.Logout())
                                {
                                    continue;
                                }
                                CreateLogEntry(LogEntryStatus.Success, Resources.LogViewModel_EntryText_LoggedOut);
                                continue;
                            }
                        case LoginState.Cancelled:
                            {
                                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, Resources.LogViewModel_EntryText_CancelledLogin);
                                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, Resources.LogViewModel_EntryText_ExecutionCancelledByUser);
                                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error,
                                    string.Format(Resources.LogViewModel_EntryText_SendingCommandError, commandEntry.Text));
                                success = false;
                                continue;
                            }
                    }
                    CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error,
                        string.Format(Resources.LogViewModel_EntryText_SendingCommandError, commandEntry.Text));
                    success = false;
                }
                else
                {
                    // After a successful send there is a fixed 250 ms pause before the success
                    // entry.
                    Thread.Sleep(250);
                    CreateLogEntry(LogEntryStatus.Success,
                        string.Format(Resources.LogViewModel_EntryText_SendingCommandSuccess, commandEntry.Text));
                    success = true;
                }
            }
            if (!success)
            {
                throw new Exception(Resources.LogViewModel_CouldNotSendCommand);
            }
        }

        /// <summary>
        /// The base returns null, which makes ExecuteInitCommand log an error and throw.
        /// </summary>
        protected virtual Dictionary<string, string> GetDefaultFiles() => null;

        /// <summary>
        /// Extracts only the archive entries whose remote path counts as a default path. It lets
        /// Data choose the default files among them and maps each renamed remote path to its
        /// extracted local path. ToDictionary throws on duplicate keys, for example when
        /// "Default.prg" and "default.prg" both rename to "upload.prg". A path with no extracted
        /// match gets a null value.
        /// </summary>
        protected Dictionary<string, string> GetDefaultFilesFromZip(string zipPath)
        {
            var extractedFilePaths = ZipFileHelper.ExtractZipFile(zipPath,
                path => Data.IsDefaultPath(new LocalFilePath(path).ToRemote()));

            var backupFilesFromZip = extractedFilePaths.Keys
                .Select(path => new ControllerFileObject(null, path, null, null, false));

            var defaultFilesFromZip = Data.GetDefaultFilesFromExtractedBackupFile(backupFilesFromZip).ToList();

            return defaultFilesFromZip.ToDictionary(
                x => RenameDefaultFile(x.Path.Path),
                x => extractedFilePaths.FirstOrDefault(y => y.Key == x.Path.Path).Value);
        }

        protected virtual void UploadDefaultFiles(Dictionary<string, string> defaultFiles) =>
            Controller.UploadBackupFiles(defaultFiles, false, CancellationToken);

        /// <summary>
        /// Runs ResetOrigin, uploads the defaults, sends Start (with its login retry), waits 4.75
        /// seconds, then runs ResetOrigin again. ExecuteCommands throws when its last command
        /// fails, which stops the remaining steps.
        /// </summary>
        public void ExecuteInitCommand()
        {
            var defaultFiles = GetDefaultFiles();

            if (defaultFiles != null)
            {
                ExecuteCommands(new List<CommandEntry>
                {
                    new CommandEntry(Resources.Command_ResetOrigin, PlcCommand.ResetOrigin, Resources.CommandResetOrigin_Tooltip)
                }, $"{Resources.LogViewModel_EntryText_StartInitExecution}...");

                UploadDefaultFiles(defaultFiles);
                ExecuteCommands(new List<CommandEntry>
                {
                    new CommandEntry(Resources.Command_Load, PlcCommand.Start, Resources.CommandLoad_Tooltip)
                }, "");
                Thread.Sleep(4750);
                ExecuteCommands(new List<CommandEntry>
                {
                    new CommandEntry(Resources.Command_ResetOrigin, PlcCommand.ResetOrigin, Resources.CommandResetOrigin_Tooltip)
                }, "");
                CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_FinishedInitExecution);
            }
            else
            {
                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, Resources.LogViewModel_EntryText_CannotExecuteInitCommand);
                throw new Exception(Resources.LogViewModel_EntryText_CannotExecuteInitCommand);
            }
        }

        /// <summary>
        /// Example: "Default.CHK" becomes "upload.CHK", because the extension group keeps its
        /// original case.
        /// </summary>
        protected string RenameDefaultFile(string input) =>
            _renameRegex.Replace(input, @"$1upload$3");

        protected virtual bool DelayCommands => Model.Workflow.Data.Configuration.CommonSection.DelayCommands;

        /// <summary>
        /// Disposes any previous events first. An eventCount of zero leaves no events, which turns
        /// WaitDelay into a state change only. Each event is released only after threadCount
        /// signals, so threadCount must equal the number of sequences that will reach each delay
        /// index.
        /// </summary>
        internal static void PrepareDelayEvents(int threadCount, int eventCount)
        {
            if (_delayEvent != null)
                foreach (var countdownEvent in _delayEvent)
                    countdownEvent.Dispose();
            if (eventCount == 0)
            {
                _delayEvent = null;
                return;
            }

            _delayEvent = new CountdownEvent[eventCount];
            for (var i = 0; i < _delayEvent.Length; i++)
                _delayEvent[i] = new CountdownEvent(threadCount);
        }

        /// <summary>
        /// Acts as a barrier: this sequence signals the event for the given index and then waits
        /// until all participants have signalled it. The index must be below the eventCount passed
        /// to PrepareDelayEvents. State passes through Delay to CommandsAfter even when the wait is
        /// skipped. A signal beyond the event's count throws InvalidOperationException.
        /// </summary>
        protected void WaitDelay(int index)
        {
            State = LogViewModel.SequenceState.Delay;
            if (DelayCommands && _delayEvent != null)
            {
                _delayEvent[index].Signal();
                _delayEvent[index].Wait();
            }

            State = LogViewModel.SequenceState.CommandsAfter;
        }

        /// <summary>
        /// Acts only when the common configuration or the communication settings allow automatic
        /// disabling, and only when the controller reports authentication as Enabled or
        /// ProbablyEnabled.
        /// </summary>
        protected void DisablePortAuthentication()
        {
            if (!(Data.Configuration.CommonSection.AutoDisablePlcPortAuthentication ||
                Controller.Communication.AutomaticallyDisablePortAuthentication))
                return;
            if (Controller.Information.PlcPortAuthenticationState != PlcPortAuthenticationState.Enabled &&
                Controller.Information.PlcPortAuthenticationState != PlcPortAuthenticationState.ProbablyEnabled)
                return;

            Controller.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_PortAuthenticationDisabling);
            _mustEnablePortAuthentication = Controller.Communication.DisablePortAuthentication(true);
        }

        /// <summary>
        /// Clears the flag after re-enabling, so a second call does nothing.
        /// </summary>
        protected void ReenablePortAuthentication()
        {
            if (!_mustEnablePortAuthentication)
                return;

            Controller.CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_PortAuthenticationReenabling);
            Controller.Communication.EnablePortAuthentication(true);
            _mustEnablePortAuthentication = false;
        }

        public LogViewModel.SequenceState State { get; protected set; }

        #endregion

        #region Übergreifende Sequenzen

        /// <summary>
        /// Package directories are detected, except the two drive placeholders, and marked
        /// IsDirectory. Their sub-files are added with names relative to the directory. The
        /// directories are then removed from the file list and uploaded first as folders with no
        /// stream. The remaining files follow, with their streams read from the package.
        /// </summary>
        protected void UploadFiles(IEnumerable<FileObject> files, string targetDirectory)
        {
            var fileObjects = files.ToList();

            var directories = files.Where(file => Data.Package.IsDirectory(file.Path.Path) && !file.Name.Equals("{$DriveA}") && !file.Name.Equals("{$DriveS}")).ToList();
            directories.ForEach(dir => dir.IsDirectory = true);

            var subFiles = directories
                .SelectMany(dir => Data.Package.GetSubFilePaths(dir.Path.Path),
                    (dir, sub) => new LocalFileObject(sub, dir.Path.CreateNew(sub).SubtractRoot(dir.Path).ToString(), false));
            fileObjects.AddRange(subFiles);

            // Removes duplicates by path and keeps the first entry. Entries from the input list
            // come before the added sub-files, so an explicitly listed file wins over the same
            // path found under a directory.
            fileObjects = fileObjects.GroupBy(x => x.Path.Path).Select(x => x.First()).ToList();

            if (directories.Count > 0)
            {
                foreach (var directory in directories)
                    fileObjects.Remove(directory);

                Controller.UploadFolders(
                    directories.Select(
                        x => new UploadFileData { File = x, Stream = null }).ToList(),
                    targetDirectory, CancellationToken);
            }

            if (fileObjects.Count > 0)
            {
                Model.CheckCancel();

                // The count covers every remaining entry, including any "*" or directory-marked
                // entries that the filter below keeps out of the upload.
                uploadFileCount = fileObjects.Count;
                uploadedFileCount = 0;
                CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_UploadingFiles);
                Controller.UploadFiles(
                    fileObjects.Where(x => x.IsDirectory != true && x.Path.Path != "*").Select(
                        x => new UploadFileData { File = x, Stream = Data.Package.GetFile(x.Path.Path) }).ToList(), targetDirectory,
                    CancellationToken);
            }

            Model.CheckCancel();
        }


        /// <summary>
        /// Passes deepCheck through, with the second argument fixed to false, and returns the
        /// communication's IDisposable unchanged.
        /// </summary>
        protected IDisposable UnlockSshIfRequired(bool deepCheck = false)
        {
            return Controller.Communication.UnlockSshIfRequired(deepCheck, false);
        }

        protected IDisposable UseSshWithUnlock()
        {
            return Controller.Communication.UseSshWithUnlock();
        }

        #endregion
    }
}
