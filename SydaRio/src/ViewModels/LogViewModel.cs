/*
 * Runs an execution over a list of controllers and shows it as a live log with a progress value.
 * Init queues Execute on a thread-pool thread; Execute optionally prepares Workflow.Data from the
 * configuration, identifies and checks each controller, then builds one ControllerSequence per
 * controller through CreateSequence and runs them either one after another or in threaded batches
 * of up to five. Entries from sequences, from controller ProgressChanged events and from Execute
 * itself all pass through AddEntry, which adds them on the dispatcher and tracks the last entry
 * per controller key to drive a run indicator. Cancellation uses two token sources plus the
 * _cancel flag that CheckCancel turns into an OperationCanceledException. Progress, state and the
 * final result text are mirrored to Remoting.InstanceManager.Instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using SydaRio.Communication;
using SydaRio.Communication.Drm;
using SydaRio.ConfigurationFile;
using SydaRio.ViewModels.Dialogs;
using SydaRio.ViewModels.FileSystem;
using SydaRio.ViewModels.Sequences;
using SydaRio.Workflow;
using SydaRio.Remoting.Interface;
using SydaRio.Communication.Ftp;
using SydaRio.Drm;

namespace SydaRio.ViewModels
{
    /// <summary>
    /// Page view model for the execution step; it both drives the run and owns the log collection
    /// that the view binds to.
    /// </summary>
    public class LogViewModel : SydaRioPageViewModel
    {
        /// <summary>
        /// Values count up from 0, so Delay is 4; CommandsAfter is declared equal to Commands,
        /// which is set to 5, so both names share the value 5 and UploadBackup and Finished follow
        /// as 6 and 7.
        /// </summary>
        public enum SequenceState
        {
            CommandsBefore,
            DownloadBackup,
            DeleteOld,
            Upload,
            Delay,
            CommandsAfter = Commands,
            Commands = 5,
            UploadBackup,
            Finished,            
        }

        /// <summary>
        /// Set once in the constructor; when true, UpdateProgress never switches ShowProgress back
        /// on.
        /// </summary>
        private readonly bool _hideProgress;
        /// <summary>
        /// Set by Cancel once cancellation is final; CheckCancel throws on it and UpdateButtons
        /// uses it to choose between BackToMainMenu and Cancel while busy.
        /// </summary>
        private bool _cancel;
        /// <summary>
        /// Backing field of TotalProgress, kept within 0 to 100 by its writers.
        /// </summary>
        private int _totalProgress;
        /// <summary>
        /// First cancellation stage; replaced with a fresh source by InitCancel at the start of
        /// every Execute.
        /// </summary>
        private CancellationTokenSource _operationCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Second cancellation stage, only cancelled by a further confirmed request in workflows
        /// where SupportsCancelWait is true.
        /// </summary>
        private CancellationTokenSource _waitCancellationTokenSource = new CancellationTokenSource();
        private ObservableCollection<LogEntry> _entries = new ObservableCollection<LogEntry>();
        /// <summary>
        /// Maps a controller key, or "" for entries without one, to the newest entry for that key
        /// so its run indicator can be switched off when a newer entry arrives.
        /// </summary>
        private Dictionary<string, LogEntry> _lastEntryPerController = new Dictionary<string, LogEntry>();
        /// <summary>
        /// Supplies the LicenseLocker used by the license synchronization and application install
        /// workflows.
        /// </summary>
        private DrmIntegration _drm;

        /// <summary>
        /// The "/hideprogress" switch must appear as an exact, case-sensitive element of the
        /// command line arguments, because LINQ Contains compares whole strings.
        /// </summary>
        public LogViewModel(DrmIntegration drm)
        {
            _drm = drm;

            _hideProgress = Environment.GetCommandLineArgs().Contains("/hideprogress");
            ShowProgress = !_hideProgress;
        }


        /// <summary>
        /// The base Init runs first so IsOnline and the workflow data are available. Only when
        /// online are the old entries cleared, the buttons set, _cancel reset and Execute queued.
        /// </summary>
        public override void Init(Workflow.Step<SydaRioStep> step)
        {
            base.Init(step);
            DialogService = ViewModels.DialogService.Instance;

            if (IsOnline)
            {
                Entries?.Clear();

                AddButton(PageButtons.Finish);
                AddButton(PageButtons.BackToMainMenu);

                _cancel = false;
                {
                    // Execute runs on a pool thread so the UI stays responsive; this is why every
                    // change to Entries goes through DoDispatched.
                    ThreadPool.QueueUserWorkItem((state) => Execute());
                }
            }
        }

        #region LogText
        /// <summary>
        /// Taken from the shared instance in Init and handed to each controller in Execute before
        /// any sequence starts.
        /// </summary>
        private IDialogService DialogService { get; set; }

        public override string MainTitle => Properties.Resources.Wizard_MainTitle_Execution;
        #endregion

        /// <summary>
        /// Handler for controller ProgressChanged events. A ready-made LogEntry is forwarded as is;
        /// a file status is then mapped to a localized message with the path as its format
        /// argument. Status values without a case add nothing.
        /// </summary>
        private void controller_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.LogEntry != null)
                AddEntry(e.LogEntry);

            if (e.FileStatus == null)
                return;

            // addFileLogEntry passes the full path, addFileNameLogEntry only its last part; for a
            // path "dir/sub/a.txt" the second yields "a.txt".
            var addFileLogEntry = new Action<LogEntryStatus, string>((status, text) => { CreateLogEntry(status, text, e.Controller, e.FileStatus.Path); });
            var addFileNameLogEntry = new Action<LogEntryStatus, string>((status, text) => { CreateLogEntry(status, text, e.Controller, System.IO.Path.GetFileName(e.FileStatus.Path)); });

            switch (e.FileStatus.Status)
            {
                case FileStatus.UploadStarted:
                    addFileNameLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_UploadingFile);
                    break;
                case FileStatus.UploadFailed:
                    addFileNameLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_ErrorUploadingFile);
                    break;
                case FileStatus.UploadWasSuccessful:
                    addFileLogEntry(LogEntryStatus.Success, Properties.Resources.LogViewModel_EntryText_UploadSuccessful);
                    break;
                case FileStatus.ErrorFileSize:
                    addFileNameLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_NoUploadFileSizeNull);
                    break;
                case FileStatus.DeletingFile:
                    addFileNameLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_DeleteFile);
                    break;
                case FileStatus.DeletingOfFileFailed:
                    addFileLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_CannotDeleteFile);
                    break;
                case FileStatus.DeletingOfFileSuccessful:
                    addFileLogEntry(LogEntryStatus.Success, Properties.Resources.LogViewModel_EntryText_DeletedFile);
                    break;
                case FileStatus.DeletingOfDirectoryFailed:
                    addFileLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_CannotDeleteDirectory);
                    break;
                case FileStatus.DeletingOfDirectorySuccessful:
                    addFileLogEntry(LogEntryStatus.Success, Properties.Resources.LogViewModel_EntryText_DeletedDirectory);
                    break;
                case FileStatus.DownloadStarted:
                    addFileNameLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_DownloadingFile);
                    break;
                case FileStatus.DownloadFailed:
                    addFileLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_DownloadFailed);
                    break;
                case FileStatus.DownloadWasSuccessful:
                    addFileLogEntry(LogEntryStatus.Success, Properties.Resources.LogViewModel_EntryText_DownloadSuccessful);
                    break;
                case FileStatus.DownloadDirectoryStarted:
                    addFileLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_DownloadDirectoryStarted);
                    break;
                case FileStatus.DownloadDirectoryFailed:
                    addFileLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_DownloadDirectoryFailed);
                    break;
                case FileStatus.DownloadDirectorySuccessful:
                    addFileLogEntry(LogEntryStatus.Success, Properties.Resources.LogViewModel_EntryText_DownloadDirectorySuccessful);
                    break;
                case FileStatus.ErrorCreateDirectory:
                    addFileLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_CannotCreateDirectory);
                    break;
                case FileStatus.FileNotFound:
                    addFileLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_FileNotFound);
                    break;
                case FileStatus.CreatingDirectory:
                    addFileLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_CreatingDirectory);
                    break;
                case FileStatus.CreatedDirectorySuccessfully:
                    addFileLogEntry(LogEntryStatus.Success, Properties.Resources.LogViewModel_EntryText_CreatedDirectorySuccessfully);
                    break;
                case FileStatus.CreatingDirectoryFailed:
                    addFileLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_CreatingDirectoryFailed);
                    break;
            }
        }

        /// <summary>
        /// Fresh sources keep a cancellation from an earlier run out of the new one; tokens read
        /// before this call still belong to the old sources.
        /// </summary>
        private void InitCancel()
        {
            _operationCancellationTokenSource = new CancellationTokenSource();
            _waitCancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// The token is read from the current source on every access, so callers must fetch it
        /// after InitCancel to observe this run's cancellation.
        /// </summary>
        public CancellationToken OperationCancellationToken
        {
            get
            {
                return _operationCancellationTokenSource.Token;
            }
        }

        /// <summary>
        /// Only cancelled by the second confirmed request in Cancel, which needs SupportsCancelWait
        /// to be true.
        /// </summary>
        public CancellationToken WaitCancellationToken
        {
            get
            {
                return _waitCancellationTokenSource.Token;
            }
        }

        /// <summary>
        /// While busy, all buttons are replaced: BackToMainMenu before cancellation is final and
        /// Cancel after it, plus Back. When idle, Finish and Cancel are shown.
        /// </summary>
        public override void UpdateButtons()
        {
            base.UpdateButtons();
            if (IsBusy)
            {
                RemoveButton(PageButtons.All);
                if (!_cancel)
                    AddButton(PageButtons.BackToMainMenu);
                else
                    AddButton(PageButtons.Cancel);
                AddButton(PageButtons.Back);
            }
            else
            {
                RemoveButton(PageButtons.All);
                AddButton(PageButtons.Finish);
                AddButton(PageButtons.Cancel);
            }
        }

        /// <summary>
        /// Returns true when not busy, when cancellation is already final, or after a confirmed
        /// request; it returns false only when the user answers No. The first confirmed request
        /// cancels the operation token; where SupportsCancelWait holds, a second confirmed request
        /// is needed to cancel the wait token and set _cancel.
        /// </summary>
        public override bool Cancel(bool withoutAskingUser)
        {
            if (!IsBusy)
                return true;

            if (_cancel)
                return true;

            string question = (SupportsCancelWait && !_waitCancellationTokenSource.IsCancellationRequested)
                ? Properties.Resources.MessageBox_Text_Cancel
                : Properties.Resources.MessageBox_Text_Cancel;

            if (withoutAskingUser || (MessageBox.Show(question, Properties.Resources.MessageBox_Caption_Cancel, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes))
            {
                // The first stage logs the request; without SupportsCancelWait it is final at
                // once, otherwise a hint tells the user to click again.
                if (!_operationCancellationTokenSource.IsCancellationRequested)
                {
                    _operationCancellationTokenSource.Cancel();

                    CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_CancellationRequested);

                    if (!SupportsCancelWait)
                        _cancel = true;
                    else
                        CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_CancellationClickAgain);
                }
                else if (SupportsCancelWait && !_waitCancellationTokenSource.IsCancellationRequested)
                {
                    // Second stage: logs the abort, cancels the wait token and makes cancellation
                    // final so the next CheckCancel throws.
                    CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_CancellationAborted);
                    _waitCancellationTokenSource.Cancel();
                    _cancel = true;
                }
                else
                {
                    _cancel = true;
                }

                // The remote state moves to Cancelling only when cancellation is final and the run
                // is Active, so a Preparing run keeps its state.
                if (_cancel && Remoting.InstanceManager.Instance.State == SydaRio.Remoting.Interface.State.Active)
                {
                    Remoting.InstanceManager.Instance.State = SydaRio.Remoting.Interface.State.Cancelling;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// True only for the Update workflow, the one case with a two-stage cancel.
        /// </summary>
        private bool SupportsCancelWait => Workflow.Data.MainWorkflow == MainWorkflow.Update;

        /// <summary>
        /// Bound to the view and changed only inside dispatched delegates through DoAdd.
        /// </summary>
        public ObservableCollection<LogEntry> Entries
        {
            get
            {
                return _entries;
            }
        }

        /// <summary>
        /// Status Error is turned into type Error, which is what CheckProcessResult counts; any
        /// other status becomes type Other and cannot make the run fail.
        /// </summary>
        public LogEntry CreateLogEntry(LogEntryStatus status, string text, params object[] args)
        {
            return CreateLogEntry(status == LogEntryStatus.Error ? LogEntryType.Error : LogEntryType.Other, status, text, args);
        }

        /// <summary>
        /// Builds the entry and hands it to AddEntry. For example, text "{0} done" with the
        /// argument "A" gives "A done".
        /// </summary>
        public LogEntry CreateLogEntry(LogEntryType logEntryType, LogEntryStatus status, string text, params object[] args)
        {
            // string.Format runs only when arguments are given; text without arguments is taken
            // as it is, braces included.
            var entry = new LogEntry
            {
                Text = args != null && args.Length > 0 ? string.Format(text, args) : text,
                Status = status,
                Type = logEntryType
            };
            // The returned instance is the same one that the dispatched delegate adds, so callers
            // may keep it, as Execute does for ResultText.
            return AddEntry(entry);
        }

        /// <summary>
        /// Keeps at most one run indicator per controller key. For example, when a new Active entry
        /// for key "A" arrives, the previous "A" entry loses its indicator, and so does the last
        /// general entry under "". A Success entry shows none but still becomes the last entry for
        /// its key.
        /// </summary>
        private void DoAdd(LogEntry entry)
        {
            LogEntry lastEntryOfController;
            // Entries without a controller all share the "" slot.
            var controllerKey = entry.ControllerKey ?? "";

            if (_lastEntryPerController.TryGetValue(controllerKey, out lastEntryOfController))
            {
                lastEntryOfController.ShowRunIndicator = false;
            }

            Entries.Add(entry);
            // Each line is also passed as text to the remoting instance, in the same order as in
            // the view.
            Remoting.InstanceManager.Instance.AddLogEntry(entry.ToString());

            // Only Other and Active entries show the indicator; Info, Success and Error entries
            // never do.
            entry.ShowRunIndicator = (entry.Status == LogEntryStatus.Other || entry.Status == LogEntryStatus.Active);
            if (entry.ShowRunIndicator)
            {
                // A running controller entry takes the indicator from the newest general entry, so
                // the overall preparation line stops showing as running.
                if (controllerKey != "" && _lastEntryPerController.TryGetValue("", out lastEntryOfController))
                {
                    lastEntryOfController.ShowRunIndicator = false;
                }
            }
            // The map keeps only the newest entry per key; older entries stay in Entries.
            _lastEntryPerController[controllerKey] = entry;
        }

        /// <summary>
        /// DoAdd and Log.AddEntry share one dispatched delegate, so the view and the log receive
        /// entries in the same order.
        /// </summary>
        private LogEntry AddEntry(LogEntry entry)
        {
            DoDispatched(() =>
                {
                    DoAdd(entry);
                    Log.AddEntry(entry);
                });

            return entry;
        }

        /// <summary>
        /// When OemSection.AppUrl is empty, linkText serves as both the shown text and the target;
        /// otherwise every "%s" in AppUrl is replaced by controllerAddress, so "%s/app" with
        /// address "A" gives "A/app". The entry goes only through DoAdd and not through
        /// Log.AddEntry.
        /// </summary>
        public LogEntry CreateLogEntryWithHyperlink(LogEntryStatus status, string text, 
            string linkText, string controllerAddress, LogEntryType logEntryType = LogEntryType.Other)
        {
            // The trailing space in Text separates the message from the link text shown after it.
            var entry = new LogEntry
            {
                Status = status,
                Text = $"{text} ",
                Type = logEntryType,
                LinkText = string.IsNullOrEmpty(Workflow.Data.Configuration.OemSection.AppUrl) ? linkText : Workflow.Data.Configuration.OemSection.AppUrl.Replace("%s", controllerAddress),
                LinkUri = string.IsNullOrEmpty(Workflow.Data.Configuration.OemSection.AppUrl) ? linkText : Workflow.Data.Configuration.OemSection.AppUrl.Replace("%s", controllerAddress)
            };

            DoDispatched(() =>
            {
                DoAdd(entry);
            });
            return entry;
        }

        /// <summary>
        /// Reflects only entries that the dispatcher has already added, or null when there are
        /// none.
        /// </summary>
        public LogEntry LastLogEntry
        {
            get
            {
                return Entries.LastOrDefault();
            }
        }

        /// <summary>
        /// Reads only _cancel, so a first-stage request in the Update workflow, which cancels just
        /// the operation token, does not throw here.
        /// </summary>
        internal void CheckCancel()
        {
            if (_cancel)
                throw new OperationCanceledException();
        }
        
        /// <summary>
        /// Picks the sequence type from the main workflow; every sequence receives this view model
        /// for logging and cancellation. Workflows without a case return null, and the serial loop
        /// skips null sequences.
        /// </summary>
        ControllerSequence CreateSequence(Controller controller)
        {
            switch (Workflow.Data.MainWorkflow)
            {
                case MainWorkflow.UploadFiles:
                    return new UploadControllerSequence(this, controller);
                case MainWorkflow.DownloadFiles:
                    return new DownloadControllerSequence(this, controller);
                case MainWorkflow.Backup:
                    return new CreateBackupControllerSequence(this, controller);
                case MainWorkflow.Restore:
                    return new RestoreControllerSequence(this, controller);
                case MainWorkflow.Clone:
                    return new CloneControllerSequence(this, controller);
                case MainWorkflow.Update:
                    return new UpdateControllerSequence(this, controller);
                case MainWorkflow.SynchronizeLicenses:
                    return new SynchronizeLicensesControllerSequence(this, controller, _drm.LicenseLocker, _drm, false);
                case MainWorkflow.InstallApplication:
                    return new InstallApplicationSequence(this, controller, _drm.LicenseLocker, _drm);
            }
            return null;
        }

        /// <summary>
        /// When true, a failing controller does not stop the remaining ones, and a controller
        /// without a type is kept instead of ending the run.
        /// </summary>
        private bool ErrorSkip
        {
            get
            {
                return Workflow.Data.Configuration.CommonSection.ErrorSkip;
            }
        }

        /// <summary>
        /// Reads Workflow.Data.Controllers on every access, so it sees the list that Execute
        /// rebuilds in automatic runs.
        /// </summary>
        private List<Controller> Controllers
        {
            get
            {
                return Workflow.Data.Controllers;
            }
        }

        /// <summary>
        /// Replaced for each identified controller during preparation; it only holds the last
        /// controller checked.
        /// </summary>
        private ControllerLimitations Limitations { get; set; }

        /// <summary>
        /// Drives one full run. TotalProgress goes to 1 at preparation, rises toward 8 over
        /// identification, is set to 9 after file selection, and is then handed to UpdateProgress,
        /// which works in the 10 to 100 range. Every exit path, including early returns, goes
        /// through finally, which unhooks handlers and clears busy state.
        /// </summary>
        public void Execute()
        {
            // Fresh tokens exist before AddBusy, so a Cancel during the busy phase always hits
            // this run's sources.
            InitCancel();
            AddBusy();
            try
            {
                // Security_HandleSecurity is hooked only for the duration of the run and removed
                // again in finally.
                Workflow.Data.CommunicationSettings.Security.IsInExecution = true;
                Workflow.Data.CommunicationSettings.Security.HandleSecurity += Security_HandleSecurity;

                // Log
                CreateLogEntry(LogEntryStatus.Info, $"SydaRio {Assembly.GetExecutingAssembly().GetName().Version}");
                // Only automatic runs take their controllers, files and settings from the
                // configuration; otherwise this block is skipped and Workflow.Data is used as it
                // stands.
                if (Workflow.Data.RunAutomatically)
                {
                    if (Workflow.Data.MainWorkflow == MainWorkflow.Update
                        || Workflow.Data.MainWorkflow == MainWorkflow.SynchronizeLicenses
                        || Workflow.Data.MainWorkflow == MainWorkflow.InstallApplication)
                    {
                        // update and license synchronization runs in most cases at the deice itself. It is configured to not support SSH at all.
                        // We don't want to wait 30 seconds here only because our client is not able to use WBM-Login instead of SSH-login (and then to use the SFTP protocol).
                        Workflow.Data.CommunicationSettings.AllowSecuredPortFallbacks = AllowSecuredPortFallback.Wbm;
                    }
                    else
                    {
                        // All other workflows allow falling back to SSH.
                        Workflow.Data.CommunicationSettings.AllowSecuredPortFallbacks = AllowSecuredPortFallback.Ssh;
                    }
                    // Preparing is the state that finally turns into Failed if the run stops
                    // before reaching an end state.
                    Remoting.InstanceManager.Instance.State = SydaRio.Remoting.Interface.State.Preparing;
                    TotalProgress = 1;

                    // Preparation
                    CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_PreparingExecution);

                    // Create Controller sections
                    Workflow.Data.Controllers = Workflow.Data.Configuration.ControllersSection.GetControllerAddresses().Distinct().Select(x => CreateController(x)).ToList();

                    // Counts controllers that passed their checks; the address list was made
                    // distinct, so an address listed twice yields one controller.
                    int controllerCount = 0;

                    // Identify controllers and read information
                    foreach (var controller in Workflow.Data.Controllers)
                    {
                        CreateLogEntry(LogEntryStatus.Info, string.Format(Properties.Resources.LogViewModel_EntryText_IdentifyController, controller.DisplayAddress));
                        // Identification runs for every controller before its type is logged and
                        // checked.
                        controller.FetchControllerIdentification();

                        // Fetch information
                        switch (Workflow.Data.MainWorkflow)
                        {
                            // Only these workflows read detailed controller information here;
                            // uploads, downloads and clones skip ReadInformation.
                            case MainWorkflow.Backup:
                            case MainWorkflow.Restore:
                            case MainWorkflow.Update:
                            case MainWorkflow.SynchronizeLicenses:
                            case MainWorkflow.InstallApplication:
                                // Active login now triggered called.
                                controller.Information.ReadInformation(true, false, false);
                                break;
                        }

                        CreateLogEntry(LogEntryStatus.Info, string.Format(Properties.Resources.LogViewModel_EntryText_Controller, controller.DisplayAddress,
                            !string.IsNullOrEmpty(controller.Type) ? controller.Type : Properties.Resources.LogViewModel_EntryText_TypeNotFound));
                        // A controller whose type stays empty ends the whole run unless ErrorSkip
                        // is set.
                        if (string.IsNullOrEmpty(controller.Type) && !Workflow.Data.Configuration.CommonSection.ErrorSkip)
                        {
                            CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_SequenceCancelled);
                            // These early returns still run finally, but they skip the final
                            // result entry; finally reports the run as failed to the remoting client.
                            return;
                        }
                        // Limitations are checked only for controllers with a known type; with
                        // ErrorSkip, a typeless controller passes unchecked.
                        if (!string.IsNullOrEmpty(controller.Type))
                        {
                            // check limitations
                            Limitations = new ControllerLimitations(Workflow.Data, controller.Information);

                            // An unsupported series or a mismatch ends the run regardless of
                            // ErrorSkip.
                            if (!Limitations.IsControllerSeriesSupported())
                            {
                                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_Exception, Properties.Resources.LogViewModel_EntryText_SeriesNotSupported));
                                return;
                            }
                            else if (!Limitations.MatchesLimitations())
                            {
                                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_Exception, Properties.Resources.LogViewModel_EntryText_LimitationsMismatch));

                                // ValidationStatus is a flag set; each flag that is set logs its
                                // own line, so an IP and a firmware mismatch together give two
                                // extra entries.
                                var errors = Limitations.ValidationStatus;

                                if (errors.HasFlag(ControllerLimitations.Errors.IpAddressInvalid))
                                    CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_InvalidIpAddress, Limitations.Limitations.IpAddress));

                                if (errors.HasFlag(ControllerLimitations.Errors.IpAddressMismatch))
                                    CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_MismatchIpAddress,
                                        Limitations.Limitations.IpAddress, Limitations.Information.Communication.Address));

                                if (errors.HasFlag(ControllerLimitations.Errors.MacAddressMismatch))
                                    CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_MismatchMacAddress,
                                        Limitations.Limitations.MacAddress, Limitations.Information.Identification.MacAddress));

                                if (errors.HasFlag(ControllerLimitations.Errors.TypeMismatch))
                                    CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_MismatchType,
                                        Limitations.Limitations.ControllerType, Limitations.Information.Identification.OrderNumber));

                                if (errors.HasFlag(ControllerLimitations.Errors.FirmwareMismatch))
                                    CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_MismatchFw,
                                        Limitations.Limitations.FirmwareVersion, Limitations.Information.Identification.SoftwareVersion));

                                return;
                            }
                        }
                        controllerCount++;
                        // The result rises from 1 to 8 in integer steps. For example, with 4
                        // controllers: 1+7/4=2, 1+14/4=4, 1+21/4=6, 1+28/4=8; Math.Min caps it at
                        // 8.
                        TotalProgress = Math.Min(1 + controllerCount * 7 / Workflow.Data.Controllers.Count, 8);

                        // Lets a final cancellation stop the run between controller
                        // identifications.
                        CheckCancel();
                    }

                    TotalProgress = 8;

                    // Default credentials are set up only after all controllers have been
                    // identified.
                    Workflow.LoginHandler.InitDefaultCredentials();

                    // FTP-Options
                    UpdateFtpSettings(Workflow.Data.FtpSettings);

                    // Local source file selection
                    if (Workflow.Data.MainWorkflow == MainWorkflow.UploadFiles)
                    {
                        // Each configured upload name becomes a root object. Roots are marked
                        // selected and expanded recursively into SelectedUploadFiles, with
                        // duplicates removed by Distinct.
                        var localFileObjects = Workflow.Data.Configuration.UploadSection
                            .GetUploadFileNames().Select(x => CreateUploadFileObject(x)).Cast<LocalFileObject>().ToList();
                        foreach (var localFileObject in localFileObjects)
                        {
                            localFileObject.IsSelected = true;
                        }
                        Workflow.Data.SelectedUploadFiles = localFileObjects.SelectMany(x => SelectUploadFilesViewModel.GetAllFilesRecursive(x)).Distinct().ToList();
                        // The upload workflow also loads the backup file list from the
                        // backup/restore section.
                        Workflow.Data.BackupAndRestoreFiles = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().Select(x => ControllerFileSystemModel.CreateRoot(x)).Distinct().ToList();

                        // ZIP file view
                        if (Workflow.Data.ZipEntries == null)
                        {
                            // Makes sure ZipEntries is not null before the package tree is used.
                            Workflow.Data.ZipEntries = new List<FileObject>();
                        }

                        // Update tree structure according to configuration file
                        Workflow.Data.InstallIpk = Workflow.Data.CanInstallIpk;
                        // Zip entries are refreshed from the configuration only when no IPK is
                        // installed.
                        if (!Workflow.Data.InstallIpk)
                            Workflow.Data.UpdateZipFileEntries();
                    }
                    else if (Workflow.Data.MainWorkflow == MainWorkflow.DownloadFiles)
                    {
                        Workflow.Data.SelectedDownloadFiles = Workflow.Data.Configuration.DownloadSection.GetDownloadFileNames().Select(x => ControllerFileSystemModel.CreateRoot(x)).Distinct().ToList();
                    }
                    else if (Workflow.Data.MainWorkflow == MainWorkflow.Backup)
                    {
                        // Only the first configured backup name is used; with none configured, the
                        // selection becomes null.
                        Workflow.Data.SelectedBackupFile = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().FirstOrDefault();
                    }
                    else if (Workflow.Data.MainWorkflow == MainWorkflow.Restore)
                    {
                        Workflow.Data.SelectedRestoreFile = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().FirstOrDefault();
                    }
                    else if (Workflow.Data.MainWorkflow == MainWorkflow.Update)
                    {
                        // The Update workflow carries its firmware file in SelectedRestoreFile.
                        Workflow.Data.SelectedRestoreFile = Workflow.Data.Configuration.CommonSection.FirmwareUpdateFile;
                    }

                    // Only a command set marked as default sets the commands run before and after;
                    // without one, the limitations section keeps its values.
                    var commandSet = Workflow.Data.Configuration.GetCommandSetSections().FirstOrDefault(x => x.IsDefault);
                    if (commandSet != null)
                    {
                        Workflow.Data.Configuration.LimitationsSection.CommandPost = (PlcHandlerNet.PlcCommand)commandSet.CommandPost;
                        Workflow.Data.Configuration.LimitationsSection.CommandPrev = (PlcHandlerNet.PlcCommand)commandSet.CommandPrev;
                    }
                }

                // Runs in both automatic and interactive mode. Install files are built with
                // CreateInstallFileObject and not expanded recursively; SelectUploadFiles marks
                // them selected next.
                if(Workflow.Data.MainWorkflow == MainWorkflow.InstallApplication)
                {
                    Workflow.Data.BackupAndRestoreFiles = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().Select(x => ControllerFileSystemModel.CreateRoot(x)).Distinct().ToList();
                    var localFileObjects = Workflow.Data.Configuration.UploadSection
                            .GetUploadFileNames().Select(x => CreateInstallFileObject(x)).Cast<LocalFileObject>().ToList();
                    Workflow.Data.SelectedUploadFiles = localFileObjects.Cast<FileObject>().Distinct().ToList();
                }

                // selection in view
                DoDispatched(() => SelectUploadFiles());

                // Preparation is complete; from here on, UpdateProgress computes the value
                // starting at 10.
                TotalProgress = 9;

                // event handler for progress events
                if (Workflow.Data.Controllers != null)
                {
                    // Each controller's file events are routed to the log and it gets the dialog
                    // service; finally unhooks the events again.
                    foreach (Controller controller in Workflow.Data.Controllers)
                    {
                        controller.ProgressChanged += controller_ProgressChanged;
                        controller.DialogService = DialogService;
                    }
                }

                // Remote clients see Active from here until the run sets an end state or Cancel
                // switches it to Cancelling.
                Remoting.InstanceManager.Instance.State = SydaRio.Remoting.Interface.State.Active;

                // Log start time
                CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_ExecutionStarted);

                if (Workflow.Data.MainWorkflow == MainWorkflow.DownloadFiles)
                {
                    CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_TargetDirectory, Workflow.Data.SelectedLocalTargetDirectory);
                }

                if (Workflow.Data.MainWorkflow == MainWorkflow.Backup)
                {
                    CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_TargetDirectory, Workflow.Data.SelectedBackupFile);
                }

                // With parallel upload, the clone source controller runs alone first; if it fails,
                // the run stops before any target is touched.
                if (Workflow.Data.MainWorkflow == MainWorkflow.Clone)
                {
                    CheckCancel();

                    if (Workflow.Data.Configuration.CommonSection.ParallelUpload)
                    {
                        var sequence = CreateSequence(Workflow.Data.SourceControllerForClone);
                        if (sequence != null)
                        {
                            if (!sequence.Execute())
                            {
                                // Checking cancellation first makes a user cancel end as Cancelled
                                // rather than being logged as an aborted sequence.
                                CheckCancel();
                                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_SequenceAborted);
                                return;
                            }
                        }
                    }
                }

                if (Workflow.Data.MainWorkflow == MainWorkflow.InstallApplication)
                {
                    // The install package path is logged only when one is set.
                    if (!string.IsNullOrEmpty(Workflow.Data.Package.Path))
                        CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_ApplicationInstallationFile, Workflow.Data.Package.Path);
                }

                if (Workflow.Data.MainWorkflow == MainWorkflow.SynchronizeLicenses || Workflow.Data.MainWorkflow == MainWorkflow.InstallApplication)
                {
                    // The locker is reset and the available articles are fetched before any
                    // sequence runs, so the summary counts cover this run only.
                    _drm.LicenseLocker.Reset();
                    _drm.LicenseLocker.FetchAvailableArticles();
                }

                // The serial branch runs controllers one at a time with no delay between
                // sequences.
                if (!Workflow.Data.Configuration.CommonSection.ParallelUpload)
                {
                    // delay events
                    ControllerSequence.PrepareDelayEvents(0, 0);

                    {
                        // left counts the controllers not yet done, so Controllers.Count - left is
                        // the number finished; with 3 controllers and the second running, left is
                        // 2 and done is 1.
                        int left = Controllers.Count;
                        foreach (Controller controller in Controllers)
                        {
                            CheckCancel();

                            ControllerSequence sequence = CreateSequence(controller);
                            if (sequence != null)
                            {
                                // The lambda reads left when the event fires, so progress reflects
                                // the controllers finished at that moment.
                                sequence.ProgressChanged += (s, e) => UpdateProgress(Controllers.Count - left, Controllers.Count, sequence.Progress, 1);

                                // A failure stops the remaining controllers only when ErrorSkip is
                                // off and more than one controller is still left; a failure of the
                                // last one simply ends the loop.
                                if (!sequence.Execute() && !ErrorSkip && left > 1)
                                {
                                    CheckCancel();
                                    CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_SequenceAborted);
                                    break;
                                }

                                left--;
                            }
                        }
                    }

                    if (Workflow.Data.MainWorkflow == MainWorkflow.Clone)
                    {
                        // For Clone, the file at the source controller's FilePath is deleted once
                        // all sequences are done, if it still exists.
                        if (System.IO.File.Exists(Workflow.Data.SourceControllerForClone.FilePath))
                            System.IO.File.Delete(Workflow.Data.SourceControllerForClone.FilePath);
                    }
                }
                else
                {
                    // The parallel branch runs batches of up to five controllers, each in its own
                    // thread, and waits for each batch to finish.
                    int doneSequences = 0;
                    // Here left is the index of the next controller to take; Clone starts at 1
                    // because its source controller already ran above.
                    int left = Workflow.Data.MainWorkflow == MainWorkflow.Clone ? 1 : 0;
                    while (true)
                    {

                        // With 12 controllers, the batches are indices 0–4, 5–9 and 10–11; the
                        // next, empty batch ends the loop.
                        var currentSequences = Controllers.Skip(left).Take(5).Select(x => CreateSequence(x)).ToList();
                        if (currentSequences.Count == 0)
                            break;

                        left += currentSequences.Count;

                        // delay events
                        PrepareDelays(currentSequences.Count);

                        // Start all current sequences.
                        foreach (var sequence in currentSequences)
                        {
                            // Batch progress is the average of its sequences; two sequences at 40
                            // and 60 give 50, weighted by a count of 2 in UpdateProgress.
                            sequence.ProgressChanged += (s, e) => UpdateProgress(doneSequences, Controllers.Count, currentSequences.Sum(x => x.Progress) / currentSequences.Count, currentSequences.Count);
                            // The result of Execute is dropped here; the batch is judged later
                            // through HasError.
                            new Thread(new ParameterizedThreadStart((s) => (s as ControllerSequence).Execute())).Start(sequence);
                        }

                        // Wait until they have finished.
                        ControllerSequence.WaitFinished();

                        // Check for errors.
                        if (currentSequences.Any(x => x.HasError) && !ErrorSkip)
                        {
                            // This runs after WaitFinished; a cancellation still wins over the
                            // batch-abort message.
                            CheckCancel();
                            CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_SequenceAbortedBatch);
                            break;
                        }
                        // Only batches that finished without a blocking error count as done for
                        // progress.
                        doneSequences += currentSequences.Count;
                    }

                    if (Workflow.Data.MainWorkflow == MainWorkflow.Clone)
                    {
                        if (System.IO.File.Exists(Workflow.Data.SourceControllerForClone.FilePath))
                            System.IO.File.Delete(Workflow.Data.SourceControllerForClone.FilePath);
                    }
                }

                // Cancellation is final only after all sequences; this keeps a cancelled run from
                // producing the license summary or a result entry.
                CheckCancel();

                if (Workflow.Data.MainWorkflow == MainWorkflow.SynchronizeLicenses || Workflow.Data.MainWorkflow == MainWorkflow.InstallApplication)
                {
                    // DRM summary
                    SummarizeLicenseSync(_drm.LicenseLocker);

                    if (Workflow.Data.IsCreateUsageListEnabled)
                    {
                        CreateUsageList(_drm.LicenseLocker);
                    }

                    // Install application resets license counts elsewhere, so only synchronization
                    // clears them here.
                    if (Workflow.Data.MainWorkflow != MainWorkflow.InstallApplication)
                    {
                        // done in install application already due to follow up hints
                        ResetLicenseCounts();
                    }
                }

                // In the Update workflow, a first-stage cancel without a second click ends here:
                // the token throws and the run is reported as Cancelled.
                OperationCancellationToken.ThrowIfCancellationRequested();

                // Log hand run time
                var result = CheckProcessResult();
                // The completion entry uses the status found by CheckProcessResult, which counts
                // all Error-type entries logged so far.
                var logEntry = CreateLogEntry(LogEntryType.Completion, result.Item1, string.Format(Properties.Resources.LogViewModel_EntryText_ExecutionFinished, result.Item2));
                // Only a Success result maps to Succeeded; any other status is reported as Failed.
                Remoting.InstanceManager.Instance.State = (result.Item1 == LogEntryStatus.Success) ? SydaRio.Remoting.Interface.State.Succeeded : SydaRio.Remoting.Interface.State.Failed;
                Remoting.InstanceManager.Instance.ResultText = logEntry.ToString(); 

            }
            catch (OperationCanceledException)
            {
                // CheckCancel and ThrowIfCancellationRequested both land here; the remote state
                // becomes Cancelled with this entry as the result text.
                var logEntry = CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_ExecutionCancelledByUser);
                Remoting.InstanceManager.Instance.State = SydaRio.Remoting.Interface.State.Cancelled;
                Remoting.InstanceManager.Instance.ResultText = logEntry.ToString();
            }
            catch (Exception ex)
            {
                // Any other exception becomes an Error entry with the trimmed message, so the run
                // counts as failed.
                var logEntry = CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_Exception, ex.Message.Trim()));
                Remoting.InstanceManager.Instance.State = SydaRio.Remoting.Interface.State.Failed;
                Remoting.InstanceManager.Instance.ResultText = logEntry.ToString();
            }
            finally
            {
                // Unhooking in finally ensures security prompts outside a run are no longer
                // intercepted by this view model.
                Workflow.Data.CommunicationSettings.Security.HandleSecurity -= Security_HandleSecurity;
                Workflow.Data.CommunicationSettings.Security.IsInExecution = false;

                // After the run, no entry may keep showing the run indicator. The map belongs to
                // the dispatcher thread, where the entries are added.
                DoDispatched(() =>
                {
                    // The final cleanup is dispatched, so it runs after the entries queued before
                    // it.
                    if (Entries.Count > 0)
                    {
                        foreach (var entry in _lastEntryPerController.Values)
                        {
                            entry.ShowRunIndicator = false;
                        }
                    }
                });
                // A run that stopped early has no end state yet.
                if (Remoting.InstanceManager.Instance.State == SydaRio.Remoting.Interface.State.Preparing
                    || Remoting.InstanceManager.Instance.State == SydaRio.Remoting.Interface.State.Active)
                {
                    Remoting.InstanceManager.Instance.State = SydaRio.Remoting.Interface.State.Failed;
                }
                // Busy is cleared before UpdateButtons, so the idle set of buttons, Finish and
                // Cancel, is shown.
                RemoveBusy();
                UpdateButtons();
                if (Workflow.Data.Controllers != null)
                {
                    // set progress indication to 100% if empty 
                    if (Workflow.Data.Controllers.Count == 0)
                        UpdateProgress(1, 1, 100, 1);

                    foreach (Controller controller in Workflow.Data.Controllers)
                    {
                        // The handlers added before the sequences are removed, so a later run does
                        // not log twice.
                        controller.ProgressChanged -= controller_ProgressChanged;
                    }
                }
            }
        }

        /// <summary>
        /// During a sequence, a host key mismatch that no one else has handled is denied without
        /// asking, and the connection fails with a ControllerCommunicationException carrying a
        /// fixed message.
        /// </summary>
        private void Security_HandleSecurity(object sender, HandleSecurityEventArgs e)
        {
            if (!e.Handled && Workflow.SequenceActive && e.Security != null)
            {
                if (e.Security.CurrentState == SecurityManager.SecurityState.KeyMismatch)
                {
                    e.Handled = true;
                    e.Choice = AcceptHostKeyChoice.Deny;
                    e.ExceptionToThrow = new ControllerCommunicationException(Properties.Resources.SecurityManager_HostKeyMismatchInExecution);
                }
            }
        }

        private string GetLicenseUsageFileName()
        {
            // A user-given file name wins over everything else.
            if (Log.UserLicenseUsageReportFileName != null) return Log.UserLicenseUsageReportFileName;

            // Falls back to the log folder when no report directory is set; the name is stamped
            // with the local time in yyyy-MM-dd_HH-mm-ss form, using invariant culture so it does
            // not depend on the locale.
            return System.IO.Path.Combine(Log.UserLicenseUsageReportDirectory ?? Log.Instance.LogFilesFolderPath, $"SydaRio-Licenses-{DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat)}.csv");
        }

        /// <summary>
        /// File.Create replaces an existing file of that name. Any failure is logged with Error
        /// status, which becomes an Error-type entry and makes the run result Error.
        /// </summary>
        private void CreateUsageList(LicenseLocker locker)
        {
            string fileName = GetLicenseUsageFileName();
            try
            {
                using (var fstream = System.IO.File.Create(fileName))
                {
                    locker.WriteUsageList(fstream);
                }
                CreateLogEntry(LogEntryStatus.Info, string.Format(Properties.Resources.LogViewModel_EntryText_CreateUsageList_CreatedAt, fileName));
            }
            catch (Exception ex)
            {
                CreateLogEntry(LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_CreateUsageList_Error, fileName, ex.Message));
            }
        }

        private void ResetLicenseCounts()
        {
            // Clears the licenses held in the configuration's licenses section.
            Workflow.Data.Configuration.LicensesSection.ClearLicenses();
        }

        /// <summary>
        /// Logs five counters from the locker. A nonzero fail count uses Error status and so fails
        /// the run; nonzero evaluation or exceeded counts are only Info.
        /// </summary>
        private void SummarizeLicenseSync(LicenseLocker locker)
        {
            CreateLogEntry(LogEntryStatus.Success, Properties.Resources.Drm_DeviceSynchronization_SummarySuccess,
                locker.SuccessCount);
            CreateLogEntry(locker.FailCount == 0 ? LogEntryStatus.Success : LogEntryStatus.Error,
                Properties.Resources.Drm_DeviceSynchronization_SummaryLicenseFailed, locker.FailCount);
            CreateLogEntry(LogEntryStatus.Success, Properties.Resources.Drm_DeviceSynchronization_SummaryLicensed,
                locker.LicensedCount);
            CreateLogEntry(locker.EvalCount == 0 ? LogEntryStatus.Success : LogEntryStatus.Info,
                Properties.Resources.Drm_DeviceSynchronization_SummaryEvaluation, locker.EvalCount);
            CreateLogEntry(locker.ExceedCount == 0 ? LogEntryStatus.Success : LogEntryStatus.Info,
                Properties.Resources.Drm_DeviceSynchronization_SummaryExceeded, locker.ExceedCount);
        }

        /// <summary>
        /// The private setter raises PropertyChanged and updates the remote progress only when the
        /// value actually changes.
        /// </summary>
        public int TotalProgress
        {
            get
            {
                return _totalProgress;
            }
            private set
            {
                if (_totalProgress != value)
                {
                    _totalProgress = value;
                    OnPropertyChanged(nameof(TotalProgress));
                    Remoting.InstanceManager.Instance.Progress = _totalProgress;
                }
            }
        }

        /// <summary>
        /// Starts as the opposite of _hideProgress; afterwards only UpdateProgress changes it,
        /// raising PropertyChanged itself.
        /// </summary>
        public bool ShowProgress { get; private set; }

        /// <summary>
        /// Reserves 0–10 for preparation and splits 90 evenly across controllers. For example, with
        /// 4 controllers, 1 done and the current one at 50%: 90/4 = 22.5 per controller, 10 + 22.5
        /// + 50*22.5/100 = 43.75, truncated to 43.
        /// </summary>
        private void UpdateProgress(int doneControllers, int totalControllers, int currentProgress, int currentCount)
        {
            float progressPerController = 90f / totalControllers;
            float totalProgress = 10;

            totalProgress += doneControllers * progressPerController;
            totalProgress += currentProgress * progressPerController * currentCount / 100f;

            if (totalProgress > 100)
                TotalProgress = 100;
            else
                TotalProgress = (int)totalProgress;

            // The display hides once progress reaches 100, or always when /hideprogress was given.
            bool newShow = !_hideProgress && TotalProgress < 100;
            if (newShow != ShowProgress)
            {
                ShowProgress = newShow;
                OnPropertyChanged(nameof(ShowProgress));
            }
        }

        /// <summary>
        /// Switches off the indicator of the newest entry whose key equals the sequence's
        /// controller ToString; it runs on the calling thread and is not dispatched.
        /// </summary>
        internal void FinishLog(ControllerSequence sequence)
        {
            LogEntry lastEntryOfController;
            if (_lastEntryPerController.TryGetValue(sequence.Controller.ToString(), out lastEntryOfController))
            {
                lastEntryOfController.ShowRunIndicator = false;
            }
        }

        /// <summary>
        /// Upload, restore and update use 3 delay sequences, install application uses 5, and every
        /// other workflow uses 0; the batch size is passed along with it.
        /// </summary>
        private void PrepareDelays(int currentSequenceCount)
        {
            int delaySequences = 0;
            switch (Workflow.Data.MainWorkflow)
            {
                case MainWorkflow.UploadFiles:
                    delaySequences = 3;
                    break;
                case MainWorkflow.Restore:
                    delaySequences = 3;
                    break;
                case MainWorkflow.Update:
                    delaySequences = 3;
                    break;
                case MainWorkflow.InstallApplication:
                    delaySequences = 5;
                    break;
                case MainWorkflow.Clone:
                    break;
                case MainWorkflow.SynchronizeLicenses:
                    break;
            }

            ControllerSequence.PrepareDelayEvents(currentSequenceCount, delaySequences);
        }

        /// <summary>
        /// Turns the entry scan into a status and a message: Error when any Error-type entry
        /// exists, otherwise Success.
        /// </summary>
        public Tuple<LogEntryStatus, string> CheckProcessResult()
        {
            switch (CheckEntriesForOccurences())
            {
                case LogEntryType.Error:
                    return new Tuple<LogEntryStatus, string>(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_ExecutionStateError);
                case LogEntryType.Completion:
                    return new Tuple<LogEntryStatus, string>(LogEntryStatus.Success, Properties.Resources.LogViewModel_EntryText_ExecutionStateSuccess);
            }

            return new Tuple<LogEntryStatus, string>(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_ExecutionStateSuccess);
        }

        /// <summary>
        /// Counts over the whole collection, which Init cleared at the start of the run, so only
        /// this run's entries matter.
        /// </summary>
        private LogEntryType CheckEntriesForOccurences()
        {
            if (_entries.Count(entry => entry.Type == LogEntryType.Error) > 0)
                return LogEntryType.Error;

            return LogEntryType.Completion;
        }

        /// <summary>
        /// Opens LinkUri through the shell with its default handler; a failure becomes an
        /// Error-type entry, which counts in any later CheckProcessResult.
        /// </summary>
        public void OpenWebsite(LogEntry logEntry)
        {
            if (logEntry != null && !string.IsNullOrEmpty(logEntry.LinkUri))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(logEntry.LinkUri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, ex.Message.Trim());
                }
            }
        }

        private void UpdateFtpSettings(FtpSettings settings)
        {
            settings.IsActiveFtpModeSelected = Workflow.Data.Configuration.FtpSection.IsActiveFtpSelected;
            settings.UseSftpIfSupported = Workflow.Data.Configuration.FtpSection.UseSftpIfSupported;
            // An SSH port of 0 in the configuration means no port is set, so it is passed on as
            // null.
            settings.SshPort = Workflow.Data.Configuration.FtpSection.SshPort == 0 ? (int?)null : Workflow.Data.Configuration.FtpSection.SshPort;
            settings.IsLimitationOptionForLocalPortsSelected = Workflow.Data.Configuration.FtpSection.IsLimitationOfPortRangeSelected;
            // The port limits are stored as text in the FTP settings.
            settings.LowerFtpPort = Workflow.Data.Configuration.FtpSection.LowestPort.ToString();
            settings.HighestFtpPort = Workflow.Data.Configuration.FtpSection.HighestPort.ToString();
        }

        /// <summary>
        /// Every controller from the configuration is reached over Ethernet with the shared
        /// communication settings.
        /// </summary>
        Controller CreateController(string address) => new Controller(Workflow.Data.CommunicationSettings) { Address = address, ConnectionType = ControllerConnectionType.Ethernet };

        /// <summary>
        /// Paths found inside the package's zip get an empty base; other paths are resolved from
        /// the package's folder, so a package "dir/p.zip" gives the base "dir".
        /// </summary>
        FileObject CreateUploadFileObject(string path) => LocalFileSystemModel.CreateRoot(Workflow.Data.Package.ContainsInZip(path) ? "" : System.IO.Path.GetDirectoryName(Workflow.Data.Package.Path)
            , path);

        /// <summary>
        /// Builds install files with the same rule as CreateUploadFileObject.
        /// </summary>
        FileObject CreateInstallFileObject(string path) => LocalFileSystemModel.CreateRoot(Workflow.Data.Package.ContainsInZip(path) ? "" : System.IO.Path.GetDirectoryName(Workflow.Data.Package.Path)
            , path);

        /// <summary>
        /// Runs on the dispatcher because the view binds to IsSelected; a null selection is
        /// skipped.
        /// </summary>
        void SelectUploadFiles()
        {
            if (Workflow.Data.SelectedUploadFiles != null)
            {
                foreach (var fileObject in Workflow.Data.SelectedUploadFiles)
                {
                    fileObject.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Forwards to CreateSequence unchanged.
        /// </summary>
        ControllerSequence CreateSequenceForController(Controller controller) => CreateSequence(controller);
    }
}
