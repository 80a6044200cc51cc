/*
 * Drives a wizard page for choosing backup and restore files: online it shows a controller's file
 * tree, offline it writes chosen paths into the backup section of the configuration. Init sets the
 * next step and decides whether the user may select at all, from the unlock state and the
 * configured backup names. It then reloads the controller list and builds the model whose roots
 * load on a thread-pool thread. Accept turns either the configured entries or the tree selection
 * into Workflow.Data.BackupAndRestoreFiles and then disposes the model in the background.
 * CommitSelections saves the current tree selection and disposes the model; Cancel and
 * RefreshFileView both call it, and OnRootItemAdded reselects the saved files when a new tree
 * fills in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using SydaRio.ConfigurationFile;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;
using SydaRio.Properties;

namespace SydaRio.ViewModels
{
    public class BackupAndRestoreViewModel : SelectFileViewModel
    {
        private bool _hasSelectedItem;

        public BackupAndRestoreViewModel()
        {
            Controllers = new ObservableCollection<Controller>();
            DisplayDirectories = false;
            // Offline mode starts with a local FileSystemModel; online, Init and
            // CreateControllerFileSystemModel supply the model.
            if (SydaRioPageViewModel.IsOffline)
            {
                Model = new FileSystemModel();
            }
        }

        public override bool IsMultiselect
        {
            get { return true; }
        }

        /// <summary>
        /// The page becomes an information screen: selection is disabled, the title shows the
        /// cannot-do message and only Next is offered.
        /// </summary>
        private void SetDialogForSerialController()
        {
            CanSelect = false;
            Title = Resources.BackupAndRestoreViewModel_CannotDo;
            AddButton(PageButtons.Next);
        }

        public override void Init(Step<SydaRioStep> step)
        {
            base.Init(step);
            if (IsOnline)
            {
                // A null or empty upload list leads to the plain command page; Accept may still
                // replace this choice.
                if (Workflow.Data.SelectedUploadFiles == null ||
                    Workflow.Data.SelectedUploadFiles.Count == 0)
                {
                    NextStep = SydaRioStep.SelectCommands;
                }
                else
                {
                    NextStep = SydaRioStep.SelectCommandsForUpload;
                }
                OnPropertyChanged("IsFileListVisible");
                // All() is true for an empty sequence, so having no backup names counts as all
                // empty and allows selection.
                bool allEmpty = Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().All(x => string.IsNullOrEmpty(x));
                CanSelect = IsUnlocked || allEmpty || GetConfigurationEntries().Count() == 0;

                Controllers.Clear();
                Controllers.AddRange(Workflow.Data.Controllers);

                // Only index 0 is checked here; when that controller is simple serial, Init
                // returns early and the configured backup names are never added to the list.
                if (SelectedControllerIndex == 0 && Controllers[SelectedControllerIndex].IsSimpleSerial)
                {
                    SetDialogForSerialController();
                    return;
                }

                var selectionChanged = false;

                // A negative index means nothing is selected yet; it is set to 0 and, in that
                // case, the tree model is not created below.
                if (SelectedControllerIndex < 0)
                {
                    SelectedControllerIndex = 0;
                    selectionChanged = true;
                }

                // With the lock icon hidden the controller tree is loaded; with it shown, the
                // configured files are fixed, so an empty FileSystemModel stands in and the
                // buttons are refreshed.
                if (IsLockIconVisible == false)
                {
                    if (!selectionChanged)
                    {
                        CreateControllerFileSystemModel();
                    }
                }
                else
                {
                    Model = new FileSystemModel();
                    UpdateButtons();
                }
                StatusText = String.Empty;
            }
            else
            {
                if (Model == null)
                {
                    Model = new FileSystemModel();
                }

                CanSelect = false;
                Model.SelectedItems.Clear();
            }

            // In both modes each non-empty configured backup name is added to the file list; empty
            // slots are skipped.
            if (Model != null)
            {
                foreach (var entry in Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames())
                {
                    if (!string.IsNullOrEmpty(entry))
                    {
                        AddFile(entry);
                    }
                }
            }
        }

        public override void Unlock()
        {
            base.Unlock();
            // The selection is cleared, and the three properties that depend on IsUnlocked are
            // re-raised so the view re-reads them.
            Model.SelectedItems.Clear();
            OnPropertyChanged("IsSkipAllowed");
            OnPropertyChanged("IsLockIconVisible");
            OnPropertyChanged("IsFileListVisible");
        }

        public void CreateControllerFileSystemModel()
        {
            Model = new ControllerFileSystemModel(Controllers[SelectedControllerIndex]);
            // AddRoots runs on a thread-pool thread, so this method returns before the tree is
            // filled.
            ThreadPool.QueueUserWorkItem(state => Model.AddRoots());
        }

        #region Overridden Properties and Methods

        public override bool CanSkip
        {
            get { return true; }
        }

        public override bool IsControllerComboboxVisible
        {
            get { return SydaRioPageViewModel.IsOffline == false; }
        }

        public override bool IsFileComboboxVisible
        {
            get { return SydaRioPageViewModel.IsOffline; }
        }

        public override bool IsLabelVisible
        {
            // Reads Controllers at SelectedControllerIndex, so it relies on the index pointing
            // into the list.
            get { return SydaRioPageViewModel.IsOffline == false && Controllers[SelectedControllerIndex].IsSimpleSerial; }
        }

        public override string HeaderText
        {
            get { return Title; }
        }

        public override string MainTitle
        {
            get { return Resources.Wizard_MainTitle_BackupRestore; }
        }

        public override bool IsFileListVisible
        {
            // IsLockIconVisible already requires the page to be locked, so online the list is
            // shown exactly when the lock icon is.
            get { return SydaRioPageViewModel.IsOffline || (!IsUnlocked && IsLockIconVisible); }
        }

        public override bool IsSkipAllowed
        {
            get
            {
                // skipping is allowed if SydaRio is NOT offline and
                // - the controller is unlocked, or
                // - not a single serial controller only, the "BackupRestore" setting is NOT locked
                //   and, if backup files are configured, none of them has a file name
                return SydaRioPageViewModel.IsOffline == false &&
                    (IsUnlocked ||
                    ((Workflow.Data.Controllers == null || Workflow.Data.Controllers.Count != 1 ||
                    Workflow.Data.Controllers.All(x => x.IsSimpleSerial) == false) &&
                    Workflow.Data.Configuration.CommonSection.IsEntryLocked("BackupRestore") == false &&
                    (Workflow.Data.Configuration.BackupRestoreSection.GetBackupFiles().Count() <= 0 ||
                    Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().Any(x => !string.IsNullOrEmpty(x)) == false)));
            }
        }

        public override bool IsLockIconVisible
        {
            get
            {
                // Example: online, locked, a non-serial controller and backup names "" and "a.bak"
                // show the icon; if every name is empty the icon stays hidden.
                return SydaRioPageViewModel.IsOffline == false && IsUnlocked == false && Controllers[SelectedControllerIndex].IsSimpleSerial == false &&
                       (GetConfigurationEntries().Count() > 0 && Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().Any(x => !string.IsNullOrEmpty(x)));
            }
        }

        public override string LockIconToolTipText
        {
            get { return GetToolTipTextForLockIcon(); }
        }

        public override string GetToolTipTextForLockIcon()
        {
            // Each reason that applies adds one line; when neither applies, the result is an empty
            // string.
            List<string> tooltipTxtParts = new List<string>();

            if (this.Workflow.Data.Configuration.CommonSection.IsEntryLocked("BackupRestore"))
            {
                tooltipTxtParts.Add($"{Resources.BackupAndRestoreViewModel_IconToolTip_IsLocked}");
            }
            if (GetConfigurationEntries().Count() > 0)
            {
                tooltipTxtParts.Add($"{Resources.SelectFileViewModel_IconToolTipTextIsLockedFiles}");
            }

            return string.Join("\n", tooltipTxtParts);
        }

        public override void ApplyCombobox()
        {
            // The path picked in the combobox is appended to the file list.
            AddFile(Model.SelectedPath);
        }

        protected override void OnRootItemAdded(FileSystemTreeViewItem tvi)
        {
            // For each saved file whose path is found under the new root, both the file object and
            // its tree item are marked selected, so earlier picks reappear after the tree is
            // rebuilt.
            if (Workflow.Data.BackupAndRestoreFiles != null &&
                Workflow.Data.BackupAndRestoreFiles.Count > 0)
            {
                foreach (var file in Workflow.Data.BackupAndRestoreFiles)
                {
                    var path = file.Path.Path;
                    if (!string.IsNullOrEmpty(path))
                    {
                        var item = tvi.FindItemForPath(path);
                        if (item != null)
                        {
                            item.File.IsSelected = true;
                            item.IsSelected = true;
                        }
                    }
                }
            }
        }

        public override void CommitSelections()
        {
            // An empty selection leaves the saved list as it was; only a non-empty selection
            // replaces it.
            if (Model.SelectedItems != null &&
                Model.SelectedItems.Count > 0)
            {
                if (Workflow.Data.BackupAndRestoreFiles != null)
                {
                    Workflow.Data.BackupAndRestoreFiles.Clear();
                }
                else
                {
                    Workflow.Data.BackupAndRestoreFiles = new List<FileObject>();
                }
                foreach (var file in Model.SelectedItems)
                {
                    Workflow.Data.BackupAndRestoreFiles.Add(file);
                }
            }
            // The model is disposed even when nothing was saved, so callers must create a new
            // model before using the tree again.
            Model.Dispose();
        }

        public override bool Cancel(bool withoutAskingUser)
        {
            // Saving first keeps the user's picks when the wizard is cancelled.
            this.CommitSelections();
            return base.Cancel(withoutAskingUser);
        }

        public override bool Accept()
        {
            if (IsOnline)
            {
                // The list is reset on every online Accept; for a simple serial controller the
                // method returns here with the list empty and the model not disposed.
                Workflow.Data.BackupAndRestoreFiles = new List<FileObject>();

                if (Controllers[SelectedControllerIndex].IsSimpleSerial)
                {
                    return true;
                }

                SelectedFiles.Clear();

                // While locked with configured names, the configured entry values become root
                // paths and the tree selection is ignored; if every name is empty, the tree
                // selection is used instead.
                if (GetConfigurationEntries().Count() > 0 && Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileNames().Any(x => !string.IsNullOrEmpty(x)) && IsUnlocked == false)
                {
                    foreach (var entry in GetConfigurationEntries())
                    {
                        if (!string.IsNullOrEmpty(entry.Entry.Value))
                            SelectedFiles.Add(ControllerFileSystemModel.CreateRoot(entry.Entry.Value));
                    }
                }

                else if (Model.SelectedItems != null && Model.SelectedItems.Count > 0)
                {
                    SelectedFiles.AddRange(Model.SelectedItems);
                }

                // Files are stored only when this step is selected; otherwise the list stays empty
                // and the next step depends on whether upload files exist.
                if (IsStepSelected)
                {
                    foreach (var file in SelectedFiles)
                    {
                        Workflow.Data.BackupAndRestoreFiles.Add(file);
                    }

                    NextStep = SydaRioStep.SelectCommandsForUpload;
                }
                else if (Workflow.Data.HasFilesForUpload(MainWorkflow.UploadFiles))
                {
                    //If upload files are defined, always skip to the SelectCommand for upload page, because
                    //they are the main goal of the Software.
                    NextStep = SydaRioStep.SelectCommandsForUpload;
                }
                else
                {
                    NextStep = SydaRioStep.SelectCommands;
                }
            }
            else
            {
                // Offline, with no multi-selection the single selected path is stored if set;
                // otherwise each selected item's Name is added.
                if (Model.SelectedItems == null || Model.SelectedItems.Count == 0)
                {
                    if (!string.IsNullOrEmpty(Model.SelectedPath))
                    {
                        Workflow.Data.Configuration.BackupRestoreSection.AddBackupFile(Model.SelectedPath);
                    }
                }
                else
                {
                    foreach(var file in Model.SelectedItems)
                    {
                        Workflow.Data.Configuration.BackupRestoreSection.AddBackupFile(file.Name);
                    }
                }
            }
            // Disposal runs on a thread-pool thread, so it may finish after Accept has returned
            // true. The model is taken now, so a newer one is not the one disposed.
            var model = Model;
            ThreadPool.QueueUserWorkItem(state => model.Dispose());
            return true;
        }

        public override IEnumerable<ConfigurationData> GetConfigurationEntries()
        {
            // Entries are wrapped lazily, so every Count() call on the result walks the backup
            // section again.
            foreach (NumberedEntry entry in Workflow.Data.Configuration.BackupRestoreSection.GetBackupFileEntries())
            {
                yield return new ConfigurationData(entry);
            }
        }
        #endregion

        public override void UpdateButtons()
        {
            // Offline pages keep their buttons unchanged.
            if (SydaRioPageViewModel.IsOffline)
                return;

            base.UpdateButtons();
            // Next is always offered when selection is disabled or the configured files are fixed;
            // otherwise it needs a non-empty selection, selection allowed and nothing busy.
            if (this.CanSelect == false || this.IsLockIconVisible)
            {
                this.AddButton(PageButtons.Next);
            }
            else
            {
                this.RemoveButton(PageButtons.Next);

                if (Model != null)
                {
                    if (Model.SelectedItems != null && Model.SelectedItems.Count > 0 && IsNothingBusy && CanSelect)
                    {
                        this.AddButton(PageButtons.Next);
                    }
                    else if (CanSelect && Model.SelectedItems.Count == 0)
                    {
                        this.RemoveButton(PageButtons.Next);
                    }
                }
            }
        }

        public bool HasSelectedItem
        {
            get { return _hasSelectedItem; }
            set
            {
                // The event is raised only when the value actually changes.
                if (_hasSelectedItem != value)
                {
                    _hasSelectedItem = value;
                    OnPropertyChanged("HasSelectedItem");
                }
            }
        }

        public override void RefreshFileView()
        {
            // Rebuilding happens only online, with a controller chosen and selection allowed;
            // CommitSelections saves the picks and disposes the old model, and OnRootItemAdded
            // restores them in the new tree.
            if (IsOnline && SelectedControllerIndex >= 0 && this.CanSelect == true)
            {
                CommitSelections();
                this.CreateControllerFileSystemModel();
            }
        }

        public override void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.item_PropertyChanged(sender, e);
            // Any change on a file item re-evaluates whether Next is offered.
            UpdateButtons();
        }
    }
}
