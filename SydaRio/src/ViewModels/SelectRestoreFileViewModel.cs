/*
 * Wizard page for choosing one restore zip archive, built on the file-upload selection page.
 * Offline, the chosen path is written into the configuration's backup/restore section. Online,
 * Accept stores the path in _selectedPath, starts a background worker and pumps the dispatcher
 * until it finishes. The worker checks the archive comment against each controller, extracts the
 * archive and checks SD-card presence and disk space. It leaves its findings in shared fields that
 * the completion handler turns into error dialogs, warnings or a step back. Selected paths are
 * also kept in a restore-specific history stored in application settings.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SydaRio.Communication;
using SydaRio.Dialogs;
using SydaRio.Properties;
using SydaRio.ViewModels.Dialogs;
using SydaRio.Workflow;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Data;
using System.Collections.Specialized;

namespace SydaRio.ViewModels
{
    public class SelectRestoreFileViewModel : SelectUploadFilesViewModel
    {
        #region Fields

        /// <summary>
        /// Captured by Accept just before the worker starts; DoWork reads this rather than
        /// Model.SelectedPath.
        /// </summary>
        private string _selectedPath;
        /// <summary>
        /// Written by DoWork only when the archive holds SD files and at least one controller has
        /// drives.
        /// </summary>
        private bool _isSdCardAvailable;
        /// <summary>
        /// Stays true when the archive holds SD files but no passing SD-card check followed, either
        /// because no controller has drives or because some controller reported no card.
        /// </summary>
        private bool _hasMissingSdCard;
        /// <summary>
        /// Set when DoWork caught an exception; the completion handler then shows e.Result as the
        /// error text and goes back.
        /// </summary>
        private bool _hasError;
        /// <summary>
        /// Set when a DiskSpaceRequestException occurs while querying space for the SD or the flash
        /// files.
        /// </summary>
        private bool _hasErrorGettingDiskSpaceInformation;
        /// <summary>
        /// Controllers lacking space for the SD or flash files, merged without duplicates;
        /// recreated at the start of each verification run.
        /// </summary>
        private List<Controller> _controllersWithMissingDiskSpace;
        /// <summary>
        /// Controllers that cannot take this archive; any entry ends verification before extraction
        /// and makes the completion handler go back.
        /// </summary>
        private List<Controller> _incompatibleControllers;
        /// <summary>
        /// Order number and software version from the archive comment, formatted for the
        /// incompatibility dialog.
        /// </summary>
        private string _restoreFileTargetSystemString;
        /// <summary>
        /// Maps each archive entry name to the temporary path it was extracted to; the values are
        /// what the disk-space checks measure and what gets deleted afterwards.
        /// </summary>
        private Dictionary<string, string> _extractedRestoreFile;
        private BackgroundWorker _verifyBackupFileForRestoreBackgroundWorker = new BackgroundWorker();

        #endregion Fields

        #region Constructors

        public SelectRestoreFileViewModel() : base()
        {
            // Handlers are attached once here, so every Accept call reuses the same worker without
            // adding subscriptions.
            _verifyBackupFileForRestoreBackgroundWorker.RunWorkerCompleted += _verifyBackupFileForRestoreBackgroundWorker_RunWorkerCompleted;
            _verifyBackupFileForRestoreBackgroundWorker.DoWork += _verifyBackupFileForRestoreBackgroundWorker_DoWork;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets a string which represents the task of this view model
        /// </summary>
        public override string MainTitle
        {
            get { return Resources.Wizard_MainTitle_SelectRestoreFile; }
        }

        public override bool IsSkipAllowed
        {
            // Skipping is offered only online, on an unlocked page, while no verification is
            // running.
            get { return !SydaRioPageViewModel.IsOffline && IsUnlocked && !IsActive; }
        }

        public override bool IsMultiselect
        {
            // Exactly one restore archive can be chosen.
            get { return false; }
        }

        public override bool IsFilesSelectedLabelVisible
        {
            get { return false; }
        }



        public override bool IsLockIconVisible
        {
            // Shown online on a locked page when the configuration already names a backup file or
            // locks the CopySdCardContent entry.
            get { return !SydaRioPageViewModel.IsOffline && !IsUnlocked && (Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileEntries().Any() || Workflow.Data.Configuration.BackupRestoreSection.IsEntryLocked("CopySdCardContent")); }
        }

        public override string GetToolTipTextForLockIcon()
        {
            // The first configured backup entry's value goes into the tooltip, or an empty string
            // when no entry exists.
            string backupFile = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileEntries().FirstOrDefault() != null ? Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileEntries().FirstOrDefault().Value : "";
            return string.Format(
                Resources.SelectFileViewModel_UploadFiles_RestoreIconToolTipTextIsLocked,
                backupFile);
        }

        public override IEnumerable<ConfigurationData> GetConfigurationEntries()
        {
            // Only the File1 entry of the backup/restore section is offered for configuration
            // editing.
            yield return new ConfigurationData(this.Workflow.Data.Configuration.BackupRestoreSection.GetEntry("File1"));
        }

        #endregion Properties

        #region Methods

        protected override void DoUpdateButtons()
        {
            // Next is offered only when nothing is busy, selection is allowed, a path and an item
            // are selected, and ZipFile.IsZipFile accepts the path as a zip archive.
            if (IsNothingBusy && CanSelect && !string.IsNullOrEmpty(Model.SelectedPath) && HasSelectedItem && ZipFile.IsZipFile(Model.SelectedPath))
            {
                AddButton(PageButtons.Next);
            }
            else
            {
                RemoveButton(PageButtons.Next);
            }
        }

        public override bool IsFileListVisible
        {
            // The file list appears online only on a locked page whose configuration names at
            // least one backup file.
            get { return !IsUnlocked && !SydaRioPageViewModel.IsOffline && Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().Any(); }
        }

        protected override void DoInit()
        {
            // Settings may not hold a collection yet; creating one lets the loop below and
            // SaveRestoreHistoryItems work on it.
            if (Settings.Default.SelectedRestoreFilesHistory == null)
            {
                Settings.Default.SelectedRestoreFilesHistory = new StringCollection();
            }

            foreach (string item in Settings.Default.SelectedRestoreFilesHistory.OfType<string>())
            {
                // A failure adding one history item is swallowed so the remaining items still
                // load.
                try
                {
                    HistoryItems.Add(item);
                }
                catch (Exception)
                {
                }
            }

            // Offline, the configured backup file is reselected in the tree. Online, the first
            // non-empty configured name is made absolute against the package and preselected.
            if (SydaRioPageViewModel.IsOffline)
                ReloadBackupFileFromConfiguration();
            else
            {
                string file = Workflow.Data.Package.MakeAbsolute(Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().FirstOrDefault(x => !string.IsNullOrEmpty(x)));
                if (file != null)
                {
                    Model.SelectedPath = file;
                    AddFile(file);
                    ApplyCombobox();
                }
            }


            // A configured backup file fixes the choice, so selection is disabled whenever any
            // backup entry exists.
            CanSelect = !Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileEntries().Any();
        }

        /// <summary>
        /// Finds the first non-empty configured backup file name, marks its tree item selected in
        /// every root that contains it, and reapplies the list selection.
        /// </summary>
        public void ReloadBackupFileFromConfiguration()
        {
            string file = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().FirstOrDefault(x => !string.IsNullOrEmpty(x));
            if (file != null)
            {
                foreach (FileSystemTreeViewItem item in RootItems)
                {
                    FileSystemTreeViewItem fileSystemItem = item.FindItemForPath(file);
                    if (fileSystemItem != null)
                    {
                        fileSystemItem.IsSelected = true;
                    }

                    // This runs for each root item, including roots in which the path was not
                    // found.
                    Model.SelectedPath = file;
                    ApplyCombobox();
                }
            }
        }

        public override void CommitSelections()
        {
            // Only offline does leaving the page write the choice to the configuration; online,
            // Accept stores it in Workflow.Data.SelectedRestoreFile instead.
            if (SydaRioPageViewModel.IsOffline)
            {
                AddSelectedBackupFile(Model.SelectedPath);
            }
        }

        public void AddSelectedBackupFile(string selectedFile)
        {
            // Empty paths leave the configuration untouched; otherwise existing backup entries are
            // removed first so the new file replaces them.
            if (!string.IsNullOrEmpty(selectedFile))
            {
                Workflow.Data.Configuration.BackupRestoreSection.RemoveBackupFiles();
                Workflow.Data.Configuration.BackupRestoreSection.AddBackupFile(selectedFile);
            }
        }

        public override bool Accept()
        {
            var selectedFile = Model.SelectedPath;

            // History is updated and saved before verification, so the choice is remembered even
            // if verification sends the wizard back.
            MoveToHistory(selectedFile);

            SaveRestoreHistoryItems();

            if (SydaRioPageViewModel.IsOffline)
                AddSelectedBackupFile(selectedFile);
            else
            {
                // An empty selection skips verification but still advances to the
                // command-selection step.
                if (!string.IsNullOrEmpty(selectedFile))
                {
                    _selectedPath = selectedFile;
                    // IsActive marks the page busy, which also hides the skip option, until the
                    // completion handler clears it.
                    IsActive = true;
                    SetStatusText(Resources.SelectRestoreFile_VerifyBackupFile_StatusText, false);
                    _verifyBackupFileForRestoreBackgroundWorker.RunWorkerAsync();
                    // BackgroundWorker clears IsBusy in the same dispatcher callback that raises
                    // RunWorkerCompleted. This loop therefore ends only after the completion
                    // handler, with its message boxes and any GoBack, has run, while the UI keeps
                    // rendering meanwhile.
                    while (_verifyBackupFileForRestoreBackgroundWorker.IsBusy)
                        Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));

                    // Stored after verification regardless of its outcome, including when the
                    // completion handler already went back.
                    Workflow.Data.SelectedRestoreFile = selectedFile;
                }

                // NextStep is set whatever the verification found; going back is left to the
                // completion handler.
                NextStep = SydaRioStep.SelectCommandsForRestore;
            }
            return true;
        }

        private bool IsSdCardUnavailable()
        {
            // True as soon as any controller reports its SD card unavailable; Any stops querying
            // at the first such controller.
            return Workflow.Data.Controllers.Any(x => !x.Communication.CheckSdCardAvailability());
        }

        private List<Controller> GetControllersWithMissingDiskSpace(List<Controller> controllers, List<string> filesToTransfer, string targetDirectory)
        {
            List<Controller> controllersWithMissingDiskSpace = new List<Controller>();
            List<Controller> controllersToProcess = new List<Controller>();
            // The SD target checks only controllers with drives. Any other target checks every
            // controller, with drive-less ones checked at the root /; for target A:, a controller
            // without drives is checked at /.
            if (targetDirectory == "S:")
            {
                controllersToProcess.AddRange(controllers.Where(x => x.HasDrives));
            }
            else
            {
                controllersToProcess = controllers;
            }

            string targetDir;
            foreach (var controller in controllersToProcess)
            {
                targetDir = targetDirectory == "S:" ? targetDirectory : (controller.HasDrives ? targetDirectory : "/");
                if (!HasEnoughDiskSpace(controller, targetDir, filesToTransfer))
                {
                    controllersWithMissingDiskSpace.Add(controller);
                }
            }

            return controllersWithMissingDiskSpace;
        }

        private List<string> GetTempFilePathsForFiles(Dictionary<string, string> extractedFilesDictionary, IEnumerable<string> filesToGetTempPathsFor)
        {
            List<string> tempFilePaths = new List<string>();
            // Null arguments yield an empty list instead of an exception.
            if (extractedFilesDictionary == null ||
                filesToGetTempPathsFor == null)
            {
                return tempFilePaths;
            }
            foreach (var fileToGetTmpPathFor in filesToGetTempPathsFor)
            {
                tempFilePaths.Add(extractedFilesDictionary[fileToGetTmpPathFor]);
            }

            return tempFilePaths;
        }

        private bool HasEnoughDiskSpace(Controller controller, string directory, List<string> selectedFiles)
        {
            // Compares the controller's total disk space at that directory with the combined size
            // the package reports for the given files.
            return DiskSpace.GetDiskSpace(controller, directory, DiskSpace.DiskSpaceOptions.TotalDiskSpace).HasEnoughDiskSpace(DiskSpace.DiskSpaceOptions.TotalDiskSpace, Workflow.Data.Package.GetFileSize(selectedFiles));
        }

        protected override void SaveHistoryItems()
        {
            // Routes history saving to the restore-specific settings collection.
            SaveRestoreHistoryItems();
        }

        /// <summary>
        /// Prüft das Restore File: passt es zu den selektierten Geräten, ist bei SD-Inhalten eine SD-Karte vorhanden
        /// und ist auf den Geräten genügend Speicherplatz frei.
        /// </summary>
        void _verifyBackupFileForRestoreBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The worker and these fields are shared by every Accept, so all results are reset
                // before each run.
                _hasErrorGettingDiskSpaceInformation = false;
                _hasMissingSdCard = false;
                _hasError = false;

                _controllersWithMissingDiskSpace = new List<Controller>();
                _incompatibleControllers = new List<Controller>();

                // The zip comment may carry a target system string; an empty comment skips the
                // compatibility check entirely.
                string restoreFileComment = ZipFileHelper.ExtractComment(_selectedPath);

                // überprüfung ob der Comment im Restore file zu den selektierten Geräten passt
                if (!string.IsNullOrEmpty(restoreFileComment))
                {
                    TargetSystemString restoreFileTargetSystemString = TargetSystemString.Parse(restoreFileComment);
                    // Parse returning the shared Empty instance means no target system string was
                    // found, so the check is skipped.
                    if (!ReferenceEquals(restoreFileTargetSystemString, TargetSystemString.Empty))
                    {
                        _restoreFileTargetSystemString = string.Format(Resources.IncompatibleControllersDialog_ListFormatString, restoreFileTargetSystemString.OrderNumber,
                                                                                                                restoreFileTargetSystemString.SoftwareVersion);
                        foreach (var presentController in Workflow.Data.Controllers)
                        {
                            // A controller is incompatible if its order number does not
                            // AlmostEquals the archive's, or if it matches but has a lower release
                            // index. For an archive at release index 4, a matching controller at
                            // index 3 is rejected and one at index 5 passes.
                            if (!restoreFileTargetSystemString.OrderNumber.AlmostEquals(presentController.Information.Identification.OrderNumber))
                            {
                                _incompatibleControllers.Add(presentController);
                            }
                            else
                            {
                                // Wrapping the controller's version in a TargetSystemString lets
                                // both sides be compared through the same SoftwareReleaseIndex.
                                var presentControllerSoftware = new TargetSystemString
                                {
                                    SoftwareVersion =
                                        presentController.Information.Identification
                                            .SoftwareVersion
                                };

                                if (presentControllerSoftware.SoftwareReleaseIndex <
                                    restoreFileTargetSystemString.SoftwareReleaseIndex)
                                {
                                    _incompatibleControllers.Add(presentController);
                                }
                            }
                        }

                        // Any incompatible controller ends the run here, skipping extraction and
                        // all disk-space checks.
                        if (_incompatibleControllers.Count > 0)
                        {
                            return;
                        }
                    }
                }

                // The whole archive is extracted to temporary files so their sizes can be summed
                // per target.
                _extractedRestoreFile = ZipFileHelper.ExtractZipFile(_selectedPath, null);

                if (_extractedRestoreFile != null)
                {
                    // Entry names starting with S: or /S: count as SD-card content; all other
                    // entries count as flash content.
                    List<string> extractedSdFiles = _extractedRestoreFile.Keys.Where(x => x.StartsWith("S:") || x.StartsWith("/S:")).ToList();

                    if (extractedSdFiles.Any())
                    {
                        // Assumed missing until cards are confirmed; with no drive-equipped
                        // controller, an archive with SD content stays flagged.
                        _hasMissingSdCard = true;
                        if (Workflow.Data.Controllers.Any(x => x.HasDrives))
                        {
                            // Every controller is queried, not only those with drives, and all
                            // must report a card before the SD space check runs.
                            _isSdCardAvailable = !IsSdCardUnavailable();
                            if (_isSdCardAvailable)
                            {
                                _hasMissingSdCard = false;
                                List<string> sdTmpFilePaths = GetTempFilePathsForFiles(_extractedRestoreFile, extractedSdFiles);

                                try
                                {
                                    _controllersWithMissingDiskSpace = GetControllersWithMissingDiskSpace(Workflow.Data.Controllers, sdTmpFilePaths, "S:");
                                }
                                catch (DiskSpaceRequestException)
                                {
                                    // A failed space query is recorded and processing continues
                                    // with the flash files rather than aborting.
                                    _hasErrorGettingDiskSpaceInformation = true;
                                }
                            }
                        }
                    }

                    List<string> flashFiles = _extractedRestoreFile.Keys.Where(x => !x.StartsWith("S:") && !x.StartsWith("/S:")).ToList();

                    if (flashFiles.Any())
                    {
                        List<string> flashTmpFilePaths = GetTempFilePathsForFiles(_extractedRestoreFile, flashFiles);
                        try
                        {
                            // Flash files go to A: on controllers with drives and to / on others.
                            // Results merge into the SD list without duplicates, so a controller
                            // short on both appears once.
                            List<Controller> controllersWithMissingDiskSpaceOnFlash = GetControllersWithMissingDiskSpace(Workflow.Data.Controllers, flashTmpFilePaths, "A:");
                            if (controllersWithMissingDiskSpaceOnFlash.Count > 0)
                            {
                                foreach (var controllerWithMissingDiskSpaceOnFlash in controllersWithMissingDiskSpaceOnFlash)
                                {
                                    if (!_controllersWithMissingDiskSpace.Contains(controllerWithMissingDiskSpaceOnFlash))
                                    {
                                        _controllersWithMissingDiskSpace.Add(controllerWithMissingDiskSpaceOnFlash);
                                    }
                                }
                            }
                        }
                        catch (DiskSpaceRequestException)
                        {
                            _hasErrorGettingDiskSpaceInformation = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including a missing key in GetTempFilePathsForFiles, ends up
                // here. The completion handler then shows its message and the wizard goes back.
                _hasError = true;
                e.Result = ex.Message;
            }
            finally
            {
                if (_extractedRestoreFile != null)
                {
                    // Temporary files are deleted whether verification passed, threw or returned
                    // early.
                    Workflow.Data.Package.DeleteFiles(_extractedRestoreFile.Values.ToList());
                }
            }
        }

        /// <summary>
        /// Verify Restorefile Complete, wenn Fehler aufgetreten sind beim Geräte prüfen, diese in einer Meldung anzeigen
        /// </summary>
        void _verifyBackupFileForRestoreBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The busy state is cleared first so the page is usable whatever the outcome.
            IsActive = false;
            SetStatusText(string.Empty, false);

            // Outcomes are handled in priority order: a caught exception, then incompatible
            // controllers, then disk-space and SD warnings; the first two always go back and stop.
            if (_hasError)
            {
                MessageBox.Show((string)e.Result, Resources.MessageBox_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                Workflow.GoBack();
                return;
            }


            if (_incompatibleControllers.Count > 0)
            {
                // Each incompatible controller is listed by its string form and software version,
                // beside the archive's order number and version.
                var incompatibleControllersViewModel = new IncompatibleControllersViewModel(IncompatibleControllersViewModel.Mode.DisplayIncompatibleControllers,
                                                                                       (_incompatibleControllers.Select(x => string.Format(Resources.IncompatibleControllersDialog_ListFormatString, x, x.Information.Identification.SoftwareVersion)).ToList())
                                                                                       , _restoreFileTargetSystemString);

                var dialog = new IncompatibleControllersDialog{DataContext = incompatibleControllersViewModel };

                DoDispatched(() =>
                {
                    dialog.ShowDialog();
                    
                });

                // Incompatibility always sends the wizard back; there is no option to continue.
                Workflow.GoBack();
                return;
            }

            string displayControllersForNoDiskSpace = "";
            var hasErrorWithNotEnoughDiskSpace = _controllersWithMissingDiskSpace.Count > 0;
            var hasMultipleControllers = Workflow.Data.Controllers.Count > 1;


            // All warnings go into one OK/Cancel box: OK continues the restore despite them,
            // Cancel goes back.
            if (hasErrorWithNotEnoughDiskSpace || _hasMissingSdCard || _hasErrorGettingDiskSpaceInformation)
            {
                string noSd = "";
                if (_hasMissingSdCard)
                {
                    // Single- and multi-controller systems get different texts; only the
                    // multi-controller disk-space text lists the affected controllers.
                    noSd = hasMultipleControllers ? Resources.SelectRestoreFileViewModel_StatusText_Warning_NoSdCard : Resources.SelectRestoreFileViewModel_StatusText_Warning_NoSdCardSingleController;
                }

                string controllerList = string.Empty;
                if (_controllersWithMissingDiskSpace != null)
                {
                    foreach (var controllerWithMissingDiskSpace in _controllersWithMissingDiskSpace)
                    {
                        // Each controller appears on its own line as address (type).
                        controllerList += String.Format("{0} ({1})", controllerWithMissingDiskSpace.DisplayAddress,
                                                      controllerWithMissingDiskSpace.Type) + "\n";
                    }
                }
                string notEnoughDiskSpace = "";
                if (hasErrorWithNotEnoughDiskSpace)
                {
                    notEnoughDiskSpace = hasMultipleControllers ? string.Format(Resources.SelectRestoreFileViewModel_StatusText_Warning_NotEnoughDiskSpace, controllerList) : Resources.SelectRestoreFileViewModel_StatusText_Warning_NotEnoughDiskSpaceSingleController;
                }

                string errorGettingDiskSpace = "";
                if (_hasErrorGettingDiskSpaceInformation)
                {
                    errorGettingDiskSpace = hasMultipleControllers ? Resources.SelectRestoreFileViewModel_StatusText_Warning_ErrorGettingDiskSpace : Resources.SelectRestoreFileViewModel_StatusText_Warning_ErrorGettingDiskSpaceSingleController;
                }


                // The space-query error text takes precedence over the not-enough-space text. Two
                // newlines separate it from the SD text only when both appear, and two more come
                // before the continue question. A missing SD card alone yields the SD text, two
                // newlines, then the question.
                var msgBoxResult = MessageBox.Show(string.Format("{0}{1}{2}{3}{4}{5}{6}",
                    _hasErrorGettingDiskSpaceInformation ? errorGettingDiskSpace : notEnoughDiskSpace,
                                                                 _hasMissingSdCard && (hasErrorWithNotEnoughDiskSpace || _hasErrorGettingDiskSpaceInformation) ? Environment.NewLine : "",
                                                                 _hasMissingSdCard && (hasErrorWithNotEnoughDiskSpace || _hasErrorGettingDiskSpaceInformation) ? Environment.NewLine : "",
                                                                 noSd,
                                                                 Environment.NewLine, Environment.NewLine,
                                                                 Resources.SelectRestoreFileViewModel_WarningDialog_ContinueRequest), "Warning", MessageBoxButton.OKCancel,
                                                                 MessageBoxImage.Warning);

                if (msgBoxResult == MessageBoxResult.Cancel)
                {
                    Workflow.GoBack();
                }
            }
        }

        private void SaveRestoreHistoryItems()
        {
            // The history list passes through CorrectNumberOfHistoryEntries, then replaces the
            // stored collection with its non-empty entries, which SaveUnlessLogTemp persists.
            CorrectNumberOfHistoryEntries(HistoryItems);

            Settings.Default.SelectedRestoreFilesHistory.Clear();
            Settings.Default.SelectedRestoreFilesHistory.AddRange(RemoveEmptyEntries(HistoryItems).ToArray());
            Settings.Default.SaveUnlessLogTemp();
        }

        protected override void ReloadSelections()
        {
            // Online, history drives reselection only while the lock icon is hidden; offline, the
            // configured backup file is reselected. Online with the icon shown, nothing is
            // reloaded.
            if (!IsLockIconVisible && IsOnline)
                ReloadSelectionsFromHistory();
            else if (SydaRioPageViewModel.IsOffline)
                ReloadBackupFileFromConfiguration();
        }

        public override void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.item_PropertyChanged(sender, e);
            // Keeps a single selection: when an item becomes selected in the list, every other
            // selected item is cleared and a selected file becomes the current path.
            if (e.PropertyName == "IsSelectedInList")
            {
                FileSystemTreeViewItem fileSystemTreeViewItem = sender as FileSystemTreeViewItem;
                if (fileSystemTreeViewItem == null || !fileSystemTreeViewItem.IsSelectedInList)
                {
                    return;
                }

                // alle andere deselektieren
                foreach (var ftvi in FindSelectedItems(RootItems, true).Where(x => x != fileSystemTreeViewItem))
                {
                    ftvi.IsSelectedInList = false;
                }

                // Anything not known to be a directory is treated as a file.
                if (fileSystemTreeViewItem.File.IsDirectory != true)
                {
                    MoveToHistory(fileSystemTreeViewItem.File.Path.Path);
                    SaveHistoryItems();
                    Model.SelectedPath = fileSystemTreeViewItem.File.Path.Path;
                }
            }
            // Buttons refresh on every property change, not only on selection changes.
            UpdateButtons();
        }

        public override void ApplyCombobox()
        {
            // Moves the list selection to Model.SelectedPath: clears the previously selected item,
            // selects the file's parent directory in the tree and marks the file selected in the
            // list.
            FileSystemTreeViewItem fileSystemTreeViewItem = FindSelectedItem(RootItems, true);

            // Captured first because the selection changes below raise change handlers, such as
            // item_PropertyChanged, that may reassign Model.SelectedPath; it is restored at the
            // end.
            string selectedPath = Model.SelectedPath;

            foreach (FileSystemTreeViewItem item in RootItems)
            {
                if (fileSystemTreeViewItem != null)
                {
                    FileSystemTreeViewItem deselectedFileSystemItem = item.FindItemForPath(fileSystemTreeViewItem.File.Path.Path);
                    if (deselectedFileSystemItem != null)
                    {
                        // MoveToHistory receives the current Model.SelectedPath, not the path of
                        // the item being deselected.
                        MoveToHistory(Model.SelectedPath);
                        deselectedFileSystemItem.IsSelectedInList = false;
                    }
                }

                FileSystemTreeViewItem fileSystemItem = item.FindItemForPath(selectedPath);
                if (fileSystemItem != null)
                {
                    // The parent is looked up in the same root; if that root lacks it,
                    // SelectedDirectory stays unchanged.
                    FileSystemTreeViewItem parentFileSystemItem = fileSystemItem.File.Parent != null ? item.FindItemForPath(fileSystemItem.File.Parent.Path.Path) : null;
                    if (parentFileSystemItem != null)
                    {
                        parentFileSystemItem.IsSelected = true;
                        SelectedDirectory = parentFileSystemItem;
                    }

                    fileSystemItem.IsSelectedInList = true;
                    SelectedContentItem = fileSystemItem;
                }
            }

            SaveHistoryItems();

            // Restoring the captured path undoes any change made by the handlers fired above,
            // before the buttons are re-evaluated.
            Model.SelectedPath = selectedPath;
            UpdateButtons();
        }

        #endregion Methods
    }
}
