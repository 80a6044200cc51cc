/*
 * A wizard page for choosing the local folder that receives backups, and whether backups include
 * SD card content. Online, a BackgroundWorker asks each controller whether an SD card is
 * available, and the answer decides whether the SD card option is shown. Unless the configuration
 * locks that option, the option stays hidden until the check ends. Offline, the page edits the
 * configuration instead: the chosen path becomes the configured backup file, and the tree
 * selection is restored from it. Online, Accept checks for existing per-controller zip files
 * before storing the folder in Workflow.Data. History is shared with the
 * SelectedBackupFilesHistory setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

using System.Windows;

using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;

using SydaRio.ConfigurationFile;

namespace SydaRio.ViewModels
{
    public class SelectBackupLocalTargetDirectoryViewModel : SelectLocalTargetDirectoryViewModel
    {
        /// <summary>
        /// Runs the SD card check off the UI thread. Handlers are attached once in the constructor,
        /// and DoInit starts the worker.
        /// </summary>
        BackgroundWorker _verifySdCardsOfControllersBackgroundWorker = new BackgroundWorker();

        public SelectBackupLocalTargetDirectoryViewModel()
        {
            _verifySdCardsOfControllersBackgroundWorker.RunWorkerCompleted += _verifySdCardsOfControllersBackgroundWorker_RunWorkerCompleted;
            _verifySdCardsOfControllersBackgroundWorker.DoWork += _verifySdCardsOfControllersBackgroundWorker_DoWork;
        }

        public override bool IsDownloadOptionsComboBoxVisible
        {
            get { return false; }
        }

        protected override void DoInit()
        {
            DisplayDirectories = true;
            ShowSeparateTrees = true;
            Model = new LocalFileSystemModel();

            // For a simple serial controller only the title changes; for any other controller a
            // leftover model error is cleared.
            if (IsOnline)
            {
                if (Workflow.Data.Controllers[SelectedControllerIndex].IsSimpleSerial)
                {
                    Title = Properties.Resources.SelectFileViewModel_UploadFiles_TitleSerial;
                }
                else
                {
                    Model.HasError = false;
                }
            }

            // History is rebuilt from settings on every init, so earlier entries are removed first
            // to avoid duplicates.
            if (HistoryItems != null && HistoryItems.Count > 0)
            {
                HistoryItems.Clear();
            }

            // When internal data is part of the backup, the SD card option is forced on.
            // IsBackupIncludesSdCardEnabled then greys it out. The property only forwards to the
            // configuration, so the change is announced by hand.
            if (Workflow.Data.BackupIncludesInternalData)
            {
                BackupIncludesSdCard = true;
                OnPropertyChanged(nameof(BackupIncludesSdCard));
            }

            // The SD card option is hidden while the asynchronous check runs. IsActive marks the
            // page busy, and the completion handler clears it again.
            if (IsOnline && !Workflow.Data.Configuration.BackupRestoreSection.IsEntryLocked("CopySdCardContent"))
            {
                IsBackupIncludesSdCardVisible = false;
                OnPropertyChanged(nameof(IsBackupIncludesSdCardVisible));
                
                IsActive = true;
                SetStatusText(Properties.Resources.SelectBackupFile_VerifySdCards_StatusText, false);
                _verifySdCardsOfControllersBackgroundWorker.RunWorkerAsync();
            }

            // A locked SD card entry keeps the option visible, so the user can see the fixed
            // value.
            if (Workflow.Data.Configuration.BackupRestoreSection.IsEntryLocked("CopySdCardContent"))
            {
                IsBackupIncludesSdCardVisible = true;
                OnPropertyChanged(nameof(IsBackupIncludesSdCardVisible));
            }
            
            if (Properties.Settings.Default.SelectedBackupFilesHistory == null)
            {
                Properties.Settings.Default.SelectedBackupFilesHistory = new System.Collections.Specialized.StringCollection();
            }

            
            
            // A history entry that fails to be added is skipped, so one bad entry does not stop
            // the rest from loading.
            foreach (string item in Properties.Settings.Default.SelectedBackupFilesHistory.OfType<string>())
            {
                try
                {
                    HistoryItems.Add(item);
                }
                catch (Exception)
                { }
            }

            // Offline the page edits the configuration, so the option is always shown and the tree
            // selection is taken from the configured file.
            if(SydaRioPageViewModel.IsOffline)
            {
                IsBackupIncludesSdCardVisible = true;
                OnPropertyChanged(nameof(IsBackupIncludesSdCardVisible));

                ReloadBackupFileFromConfiguration();
            }
            else 
            {
                // Online, the first non-empty configured backup file name becomes the preselected
                // path; if there is none, null is passed on.
                var selectedBackupFile = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().FirstOrDefault<string>(x => !string.IsNullOrEmpty(x));
                Model.SelectedPath = selectedBackupFile;
                AddFile(selectedBackupFile);
            }
            OnPropertyChanged("IsBackupIncludesSdCardEnabled");
            // A backup file fixed in the configuration disables free selection of a target.
            CanSelect = !Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileEntries().Any();
            ReloadSelections();
        }

        protected override void SaveHistoryItems()
        {
            SaveBackupHistoryItems();
        }

        /// <summary>
        /// Always returns true. History is saved before branching. In both modes the SD card choice
        /// is copied into Workflow.Data at the end.
        /// </summary>
        public override bool Accept()
        {
            string selectedPath = Model.SelectedPath;
            MoveToHistory(selectedPath);
            SaveBackupHistoryItems();

            // Offline, the path replaces the configured backup files and
            // Workflow.Data.SelectedBackupFile is left unchanged.
            if (SydaRioPageViewModel.IsOffline)
            {
               AddSelectedBackupFile(selectedPath);
               
            }
            else if(!string.IsNullOrEmpty(selectedPath))
            {
                // A locked OverwriteFile entry keeps the configured value, so no prompt appears
                // and nothing on disk is checked.
                if (!Workflow.Data.Configuration.CommonSection.IsEntryLocked("OverwriteFile"))
                {
                    var existingFiles = new List<string>();
                    var newFiles = new List<string>();

                    foreach (var controller in Workflow.Data.Controllers)
                    {
                        // Each controller's backup is expected as DisplayAddress.zip directly
                        // inside the chosen folder.
                        string fileName = $"{controller.DisplayAddress}.zip";

                        if (System.IO.File.Exists(Path.Combine(selectedPath, fileName)))
                        {
                            existingFiles.Add(fileName);
                        }
                    }

                    if (existingFiles.Count > 0)
                    {
                        // For every controller, a numbered name is proposed by counting upward
                        // until no such file exists. Example: if X.zip and X(1).zip exist, the
                        // probes go X(1) (exists), X(1) again with i now 2, then X(2), so X(2).zip
                        // is listed.
                        foreach (var controller in Workflow.Data.Controllers)
                        {
                            int i = 1;
                            string fileName = $"{controller.DisplayAddress}({i}).zip";

                            while (System.IO.File.Exists(Path.Combine(selectedPath, fileName)))
                            {
                                fileName = $"{controller.DisplayAddress}({i++}).zip";
                            }
                            newFiles.Add(fileName);
                        }

                        string existingFilesString = string.Join("\n", existingFiles);
                        string newFilesString = string.Join("\n", newFiles);
                        // Both lists are shown one name per line. The answer only sets
                        // OverwriteFile to true or false, and Accept still succeeds either way.
                        if (MessageBoxResult.Yes == MessageBox.Show(string.Format(Properties.Resources.SelectFileViewModel_Backup_MessageBoxText_OverwriteBackupFile, selectedPath, existingFilesString, newFilesString), Properties.Resources.SelectFileViewModel_MessageBoxCaption_Overwrite, MessageBoxButton.YesNo, MessageBoxImage.Warning))
                        {
                            Workflow.Data.Configuration.CommonSection.OverwriteFile = true;
                        }
                        else
                        {
                            Workflow.Data.Configuration.CommonSection.OverwriteFile = false;
                        }
                    }
                }
                Workflow.Data.SelectedBackupFile = selectedPath;

            }
            
            Workflow.Data.BackupIncludesSdCard = BackupIncludesSdCard;
            
            return true;
        }

        /// <summary>
        /// An empty path leaves the configuration untouched. Otherwise every configured backup file
        /// is replaced by this single one.
        /// </summary>
        public void AddSelectedBackupFile(string selectedFile)
        {
            if (!string.IsNullOrEmpty(selectedFile))
            {
                Workflow.Data.Configuration.BackupRestoreSection.RemoveBackupFiles();
                Workflow.Data.Configuration.BackupRestoreSection.AddBackupFile(selectedFile);
            }
        }

        public override string MainTitle
        {

            get { return Properties.Resources.Wizard_MainTitle_SelectBackupFile; }
        }

        /// <summary>
        /// Runs on the worker thread. Any exception thrown here reaches the completion handler
        /// through e.Error.
        /// </summary>
        private void _verifySdCardsOfControllersBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            UpdateBackupOption();
        }

        /// <summary>
        /// Raised when the worker ends, whether it succeeded or failed: the busy state is cleared,
        /// a failure is shown in a message box, and bindings and buttons are refreshed for the
        /// visibility set in the background.
        /// </summary>
        void _verifySdCardsOfControllersBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsActive = false;
            SetStatusText("", false);
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, Properties.Resources.MessageBox_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            OnPropertyChanged(nameof(IsBackupIncludesSdCardVisible));
            OnPropertyChanged(nameof(IsNothingBusy));
            UpdateButtons();
    
        }

        private void UpdateBackupOption()
        {
            // Backup SD card option should only be visible if one of the controllers contains a valid SD card
            IsBackupIncludesSdCardVisible = HasControllerWithSdCard();
        }

        /// <summary>
        /// True as soon as one controller reports an available SD card. The search stops at the
        /// first such controller, so later controllers are not queried.
        /// </summary>
        private bool HasControllerWithSdCard()
        {
            
            return Workflow.Data.Controllers.FirstOrDefault(x => x.Communication.CheckSdCardAvailability()) != null;
        }

        /// <summary>
        /// Uses the first non-empty configured backup file name and selects its matching node in
        /// each root tree. Model.SelectedPath is set inside the loop, so it changes only when
        /// RootItems has at least one entry.
        /// </summary>
        public void ReloadBackupFileFromConfiguration()
        {
            var selectedBackupFile = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().FirstOrDefault<string>(x => !string.IsNullOrEmpty(x));
        
            if(selectedBackupFile != null)
            {
                foreach (var item in RootItems)
                {
                    var fileSystemTreeViewItem = item.FindItemForPath(selectedBackupFile);
                    if (fileSystemTreeViewItem != null)
                    {
                      
                        fileSystemTreeViewItem.IsSelected = true;
                    }
                    Model.SelectedPath = selectedBackupFile;
                } 
            }
        }

        /// <summary>
        /// Same scheme as the application history: trim, replace the stored collection, drop blank
        /// entries, then persist through SaveUnlessLogTemp.
        /// </summary>
        private void SaveBackupHistoryItems()
        {
            CorrectNumberOfHistoryEntries(HistoryItems);
            Properties.Settings.Default.SelectedBackupFilesHistory.Clear();
            Properties.Settings.Default.SelectedBackupFilesHistory.AddRange(RemoveEmptyEntries(HistoryItems).ToArray());
            Properties.Settings.Default.SaveUnlessLogTemp();
        }

       

        public override bool CanSkip
        {
            get { return true; }
        }

        /// <summary>
        /// Skipping is offered only online, when the page is unlocked and no SD card check is
        /// running.
        /// </summary>
        public override bool IsSkipAllowed
        {
            get { return !SydaRioPageViewModel.IsOffline && IsUnlocked && !IsActive; }
        }

        /// <summary>
        /// Online and locked, the icon appears when the configuration fixes a backup file or the SD
        /// card option.
        /// </summary>
        public override bool IsLockIconVisible
        {
            get
            {
                return !SydaRioPageViewModel.IsOffline && !IsUnlocked && (Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileEntries().Any() || Workflow.Data.Configuration.BackupRestoreSection.IsEntryLocked("CopySdCardContent"));
            }
        }

        /// <summary>
        /// Builds the tooltip from whichever parts are locked. Both parts are joined by a newline,
        /// one part stands alone, and with neither the result is an empty string.
        /// </summary>
        public override string GetToolTipTextForLockIcon()
        {
            string backupName = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileEntries().FirstOrDefault() != null ? Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileEntries().FirstOrDefault().Value : "";
            string backupNameToolTipText = string.Format(Properties.Resources.SelectFileViewModel_UploadFiles_BackupIconToolTipTextIsLocked, backupName);
            string toolTipTextBackupOption = Properties.Resources.SelectFileViewModel_UploadFiles_BackupOptionIconToolTipTextIsLocked;
            bool backupFileIsLocked = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileEntries().Any();
            bool copySdCardContentIsLocked = Workflow.Data.Configuration.BackupRestoreSection.IsEntryLocked("CopySdCardContent");
            string retVal = string.Empty;

            if (backupFileIsLocked && copySdCardContentIsLocked)
            {
                retVal = $"{backupNameToolTipText}\n{toolTipTextBackupOption}";
            }
            else if (backupFileIsLocked)
            {
                retVal = backupNameToolTipText;
            }
            else if (copySdCardContentIsLocked)
            {
                retVal = toolTipTextBackupOption;
            }
            return retVal;
        }
        /// <summary>
        /// Exposes exactly two entries for display: the first backup file slot and the SD card
        /// option.
        /// </summary>
        public override IEnumerable<ConfigurationData> GetConfigurationEntries()
        {
            yield return new ConfigurationData(Workflow.Data.Configuration.BackupRestoreSection.GetEntry("File1"));
            yield return new ConfigurationData(Workflow.Data.Configuration.BackupRestoreSection.GetEntry("CopySdCardContent"));
        }

        public override bool IsFileListVisible
        {
            get
            {
                return !IsUnlocked && !SydaRioPageViewModel.IsOffline && Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().Any();
            }
        }


        /// <summary>
        /// Offline it is always enabled. Online it needs the page unlocked or the entry unlocked,
        /// and internal data must not already force SD card content on.
        /// </summary>
        public bool IsBackupIncludesSdCardEnabled
        {
            get { return SydaRioPageViewModel.IsOffline || ((IsUnlocked || !Workflow.Data.Configuration.BackupRestoreSection.IsEntryLocked("CopySdCardContent")) && Workflow.Data.BackupIncludesInternalData != true) ; }
            
        }

        /// <summary>
        /// Reads and writes the configuration directly, with no change notification of its own.
        /// </summary>
        public bool BackupIncludesSdCard
        {
            get { return Workflow.Data.Configuration.BackupRestoreSection.CopySdCardContent; }
            set { Workflow.Data.Configuration.BackupRestoreSection.CopySdCardContent = value; }
        }

        /// <summary>
        /// Only offline does committing write anything; online the selection is taken over in
        /// Accept.
        /// </summary>
        public override void CommitSelections()
        {
            if (SydaRioPageViewModel.IsOffline)
                {        
                    AddSelectedBackupFile(Model.SelectedPath);

                }
            
        }

        /// <summary>
        /// Offline, selection comes from the configured backup file rather than from the base
        /// history logic.
        /// </summary>
        protected override void ReloadSelections()
        {
            if (SydaRioPageViewModel.IsOffline)
            {
                ReloadBackupFileFromConfiguration();
            }
            else
            {
                base.ReloadSelections();
            }
        }




    }

}
