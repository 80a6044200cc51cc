/*
 * Drives the wizard page where the user picks the upload target directory: a directory on the
 * selected controller when online, or a local path when offline. Init loads the controllers and
 * the configured lock state. It then builds either a controller file system model, whose roots
 * load on a thread pool thread, or a local FileSystemModel. Selecting a controller directory
 * expands it, queries free disk space in the background and checks for name clashes with the files
 * chosen for upload; UpdateButtons then decides whether Next is offered. Accept and
 * CommitSelections write Workflow.Data.SelectedTargetDirectory and dispose the model.
 * _hasEnoughFreeDiskSpace carries the disk-space result over to the overwrite check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;
using SydaRio.Communication;
using SydaRio.Properties;

namespace SydaRio.ViewModels
{
    public class SelectTargetDirectoryViewModel : SelectFileViewModel
    {
        /// <summary>
        /// Configured target directory, captured by Init only on the online path; read by
        /// IsSelectionRequiredAndCorrect and passed to AddFile.
        /// </summary>
        private String _directoryToSelect = null;

        /// <summary>
        /// The controller combobox is shown online and the file combobox offline, so only one
        /// selection source is offered at a time.
        /// </summary>
        public override Boolean IsControllerComboboxVisible
        {
            get
            {
                return IsOnline;
            }
        }


        public override Boolean IsFileComboboxVisible
        {
            get
            {
                return IsOffline;
            }
        }

        public override Boolean IsFileListVisible
        {
            get
            {
                // Same condition as IsLockIconVisible: online, not unlocked, the selected
                // controller is not simple serial, and the configuration locks the target
                // directory. It indexes Controllers with SelectedControllerIndex, which Init moves
                // from a negative value to 0.
                return !IsOffline && !IsUnlocked && !Controllers[SelectedControllerIndex].IsSimpleSerial &&
                    Workflow.Data.Configuration.UploadSection.IsTargetDirectoryLocked;
            }
        }

        public override Boolean IsLockIconVisible
        {
            get
            {
                return !IsOffline && !IsUnlocked && !Controllers[SelectedControllerIndex].IsSimpleSerial &&
                    Workflow.Data.Configuration.UploadSection.IsTargetDirectoryLocked;
            }
        }

        public override String LockIconToolTipText
        {
            get
            {
                return GetToolTipTextForLockIcon();
            }
        }

        public override Boolean IsLabelVisible
        {
            get
            {
                // Online simple serial controllers have no directory tree, so a label is shown
                // instead.
                return !IsOffline && Controllers[SelectedControllerIndex].IsSimpleSerial;
            }
        }

        public override String GetToolTipTextForLockIcon()
        {
            // Yields the resource text followed by the configured directory in quotes, e.g. a
            // directory of /data gives "<text> '/data'.".
            return Resources.SelectFileViewModel_TargetDir_IconToolTipTextIsLocked +
                                " '" + Workflow.Data.Configuration.UploadSection.TargetDirectory + "'.";
        }

        public override IEnumerable<ConfigurationData> GetConfigurationEntries()
        {
            // Only the TargetDirectory entry of the upload section is exposed for this page.
            yield return new ConfigurationData(Workflow.Data.Configuration.UploadSection.GetEntry("TargetDirectory"));
        }

     
        public override String HeaderText
        {
            get
            {
                return Title;
            }
        }

        public override Boolean IsLabelInfoTextVisible
        {
            get
            {
                return true;
            }
        }

        public override String MainTitle
        {
            get
            {
                return  Resources.Wizard_MainTitle_SelectTargetDirectory;
            }
        }

        public Boolean IsSelectionRequiredAndCorrect
        {
            get
            {
                // True only when the directory is locked and the model's selected path equals
                // _directoryToSelect, ignoring case and leading or trailing slashes. For example,
                // "/Data/" and "data\" both trim to a case-insensitive match.
                return Workflow.Data.Configuration.UploadSection.IsTargetDirectoryLocked &&
                    !String.IsNullOrEmpty(Model.SelectedPath) &&
                    String.Compare(Model.SelectedPath.Trim(new Char[] { '/', '\\' }),
                                   _directoryToSelect.Trim(new Char[] { '/', '\\' }), true) == 0;
            }
        }

        /// <summary>
        /// Starts true and is rewritten by the disk-space callback on the dispatcher.
        /// CheckForOverwritingFiles clears the status only while it is true, so a low-space warning
        /// is not wiped by a clean overwrite check.
        /// </summary>
        private Boolean _hasEnoughFreeDiskSpace = true;

        public SelectTargetDirectoryViewModel()
        {
            this.Controllers = new ObservableCollection<Controller>();
            this.DisplayDirectories = true;

            // Offline the local model exists from construction; online, Init creates the model
            // once the controller list is known.
            if (IsOffline)
            {
                this.Model = new FileSystem.FileSystemModel();
            }
        }

        public override void Init(Step<SydaRioStep> step)
        {
            base.Init(step);

            // Clears any status text left from an earlier visit to the page.
            StatusText = "";

            if (IsOnline)
            {
                // When the configuration locks the directory, the user cannot change the
                // selection.
                CanSelect = !Workflow.Data.Configuration.UploadSection.IsTargetDirectoryLocked;

                _directoryToSelect = Workflow.Data.Configuration.UploadSection.TargetDirectory;

                UpdateSizeOfSelectedFiles();

                // The controller list is rebuilt from the workflow data on every Init, so it
                // reflects the current set.
                Controllers.Clear();
                Controllers.AddRange(Workflow.Data.Controllers);

                Boolean wasInvalid = false;

                // A negative index means no controller was chosen yet. It is forced to 0, and the
                // flag stops the controller model from being created on this pass.
                if (SelectedControllerIndex < 0)
                {
                    SelectedControllerIndex = 0;

                    wasInvalid = true;
                }

                // Serial controllers have no file system; SetDialogForSerialController fixes the
                // target to "PLC" and disables selection.
                if (Controllers[SelectedControllerIndex].IsSimpleSerial)
                {
                    SetDialogForSerialController();
                }

                // With no lock icon, the controller is browsed. When locked, a local
                // FileSystemModel is assigned instead of querying the controller, and the buttons
                // are recomputed at once.
                if (!IsLockIconVisible)
                {
                    if (!wasInvalid)
                    {
                        CreateControllerFileSystemModel();
                    }
                }
                else
                {
                    this.Model = new FileSystem.FileSystemModel();

                    UpdateButtons();
                }

                // The configured directory is added as a file entry whenever one is set, whether
                // locked or not.
                if (!String.IsNullOrEmpty(_directoryToSelect))
                {
                    AddFile(_directoryToSelect);
                }
            }
            else
            {
                // Offline, an existing model is kept and only its selected path is reset to the
                // configured target directory.
                if (this.Model == null)
                {
                    this.Model = new FileSystem.FileSystemModel();
                }

                this.Model.SelectedPath = Workflow.Data.Configuration.UploadSection.TargetDirectory;
            }
        }

        public override void Unlock()
        {
            // After the base unlock, every property that depends on the unlocked state is
            // re-announced so bindings re-evaluate the lock icon, list and selectability.
            base.Unlock();

            OnPropertyChanged("IsSkipAllowed");
            OnPropertyChanged("IsLockIconVisible");
            OnPropertyChanged("IsFileListVisible");
            OnPropertyChanged("CanSelect");
        }

        protected override void OnRootItemAdded(FileSystemTreeViewItem tvi)
        {
            // When a root is added, the previously committed target directory is searched under
            // it. If found, both the file object and the tree item are marked selected, which
            // restores the selection after RefreshFileView or a return to the page.
            String selectedDirectory = Workflow.Data.SelectedTargetDirectory;

            if (!String.IsNullOrEmpty(selectedDirectory))
            {
                FileSystemTreeViewItem item = tvi.FindItemForPath(selectedDirectory);

                if (item != null)
                {
                    item.File.IsSelected = true;
                    item.IsSelected = true;
                }
            }
        }

        public override void CommitSelections()
        {
            if (!Controllers[SelectedControllerIndex].IsSimpleSerial)
            {
                // Precedence: in the controller directory step with a locked configuration, the
                // configured directory wins; otherwise the selected tree item's path is used, and
                // failing that, Model.SelectedPath.
                Workflow.Data.SelectedTargetDirectory =
                    Step.Type == SydaRioStep.SelectTargetControllerDirectory && Workflow.Data.Configuration.UploadSection.IsTargetDirectoryLocked ?
                    Workflow.Data.Configuration.UploadSection.TargetDirectory :
                    FindSelectedItem(RootItems, false) != null ? FindSelectedItem(RootItems, false).File.Path.Path : Model.SelectedPath;

                // The model is disposed after committing, so callers such as RefreshFileView must
                // create a new one before it is used again.
                Model.Dispose();
            }
            else
            {
                Workflow.Data.SelectedTargetDirectory = "PLC";
            }
        }

        public override Boolean Cancel(Boolean withoutAskingUser)
        {
            // Commits before cancelling so the current choice is kept in the workflow data.
            CommitSelections();

            return base.Cancel(withoutAskingUser);
        }

        public void CreateControllerFileSystemModel()
        {
            this.Model = new FileSystem.ControllerFileSystemModel(Controllers[SelectedControllerIndex]);

            // Loading the roots can be slow, so it runs off the UI thread. The buttons are
            // refreshed on the dispatcher once the roots are in. The new model is taken before
            // the work is queued, so a later replacement is not filled instead.
            var model = Model;
            // The queued work reaches UpdateButtons through DoDispatched, so the button state is
            // computed after the roots have been added.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                model.AddRoots();

                DoDispatched(() =>
                {
                    UpdateButtons();
                });
            });
        }

        public Boolean HasSelectedItem
        {
            get
            {
                return FindSelectedItem(RootItems, false) != null;
            }
        }

        /// <summary>
        /// Reacts to tree item changes. Selecting a controller directory starts a background
        /// free-space query, then expands the item and checks for overwrites; deselecting clears
        /// the status. A DiskSpaceRequestException is swallowed, and UpdateButtons runs in every
        /// case that does not throw otherwise.
        /// </summary>
        public override void item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                base.item_PropertyChanged(sender, e);

                FileSystemTreeViewItem item = sender as FileSystemTreeViewItem;
                if (item != null)
                {
                    ControllerFileObject dir = item.File as ControllerFileObject;
                    if (e.PropertyName == "IsSelected")
                    {
                        if (item.IsSelected)
                        {
                            if (dir != null)
                            {
                                ThreadPool.QueueUserWorkItem((state) =>
                                {
                                    GetFreeDiskSpaceForSelectedTreeViewItem(item);
                                });

                                // Expansion fills the item's children; the overwrite check needs
                                // them, so the loop below waits for the expansion to finish.
                                item.DoExpansion();

                                while (!item.IsFinished)
                                {
                                    Thread.Sleep(10);
                                    // Sleeps 10 ms per round and pumps the dispatcher at
                                    // Background priority, so pending UI work can run on this
                                    // thread while the wait is blocking it.
                                    FileSystemModel.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                                }

                                CheckForOverwritingFiles(dir);
                            }
                        }
                        else
                        {
                            if (!item.IsSelected)
                            {
                                StatusText = "";
                            }
                        }
                    }
                }
            }
            catch (DiskSpaceRequestException)
            {
                // do nothing
            }

            UpdateButtons();
        }

        public void CheckForOverwritingFiles(ControllerFileObject dir)
        {
            List<FileObject> selectedUploadFiles;

            // Zip entries take priority over the individually selected upload files when any
            // exist.
            if (Workflow.Data.ZipEntries.Count > 0)
            {
                selectedUploadFiles = Workflow.Data.ZipEntries;
            }
            else
            {
                selectedUploadFiles = Workflow.Data.SelectedUploadFiles;
            }

            // Compares the directory's child names with each upload file's relative path, or its
            // full path when none is set, ignoring case. For example, a child "Config.xml" and an
            // upload file "CONFIG.XML" produce the overwrite warning.
            if (dir.Children.Select(x => x.Name).Intersect(selectedUploadFiles.Select(x => x.RelativePath != null ? x.RelativePath.Path : x.Path.Path), StringComparer.InvariantCultureIgnoreCase).ToList().Count != 0)
            {
                SetStatusText(Resources.SelectFileViewModel_StatusText_Warning_OverwriteFile, true);
            }
            else if (_hasEnoughFreeDiskSpace)
            {
                SetStatusText("", false);
            }
        }

        /// <summary>
        /// Only the online state changes Next. Serial controllers always get Next; otherwise Next
        /// needs the lock icon, or nothing busy plus either a selected item or a matching locked
        /// directory.
        /// </summary>
        public override void UpdateButtons()
        {
            base.UpdateButtons();

            if (IsOnline)
            {
                if (Controllers[SelectedControllerIndex].IsSimpleSerial)
                {
                    AddButton(PageButtons.Next);
                    return;
                }

                if (IsLockIconVisible || (IsNothingBusy && (HasSelectedItem || IsSelectionRequiredAndCorrect)))
                {
                    AddButton(PageButtons.Next);
                    return;
                }

                RemoveButton(PageButtons.Next);
            }
        }

        public override void RefreshFileView()
        {
            // Refreshes only online, with a valid controller index and an unlocked selection.
            if (IsOnline && SelectedControllerIndex >= 0 && CanSelect)
            {
                DiskSpaceInfoText = "";
                StatusText = "";

                OnPropertyChanged("DiskSpaceInfoText");

                // Committing stores the current selection so OnRootItemAdded can reselect it in
                // the rebuilt tree; it also disposes the old model before the new one is created.
                CommitSelections();
                CreateControllerFileSystemModel();
            }
        }

        public override Boolean Accept()
        {
            StatusText = "";

            // Stores the target the same way as CommitSelections online; offline it takes the
            // local model's selected path.
            if (IsOnline)
            {
                if (!Controllers[SelectedControllerIndex].IsSimpleSerial)
                {
                    Workflow.Data.SelectedTargetDirectory =
                        Step.Type == SydaRioStep.SelectTargetControllerDirectory && Workflow.Data.Configuration.UploadSection.IsTargetDirectoryLocked ?
                        Workflow.Data.Configuration.UploadSection.TargetDirectory :
                        FindSelectedItem(RootItems, false) != null ? FindSelectedItem(RootItems, false).File.Path.Path : Model.SelectedPath;
                }
                else
                {
                    Workflow.Data.SelectedTargetDirectory = "PLC";
                }
            }
            else
            {
                Workflow.Data.SelectedTargetDirectory = Model.SelectedPath;
            }

            // When BackupRestore is set to "0" and locked, the user cannot change it, so the
            // backup step is skipped.
            if (Workflow.Data.Configuration.CommonSection.GetEntry("BackupRestore").Value == "0" &&
                Workflow.Data.Configuration.CommonSection.IsEntryLocked("BackupRestore"))
            {
                NextStep = SydaRioStep.SelectCommandsForUpload;
            }
            else
            {
                NextStep = SydaRioStep.BackupRestore;
            }

            Model.Dispose();

            return true;
        }


        /// <summary>
        /// Fixes the target to "PLC", disables selection and applies the serial title, then
        /// recomputes the buttons.
        /// </summary>
        private void SetDialogForSerialController()
        {
            CanSelect = false;
            DiskSpaceInfoText = "";
            Workflow.Data.SelectedTargetDirectory = "PLC";
            Title = Resources.SelectFileViewModel_TargetDir_TitleSerial;

            UpdateButtons();
        }

        private void SetItemDiskInfoText(FileSystemTreeViewItem item, DiskSpace diskspace)
        {
            // When no disk space figure was obtained, the item's existing text is left unchanged.
            if (diskspace != null)
            {
                item.DiskInfoText = String.Format("{0} {1}",
                        Resources.SelectFileViewModel_DiskSpaceInfoText, diskspace.FreeDiskSpaceString);
            }
        }

        /// <summary>
        /// Runs on a thread pool thread and queries only root items. A failed request leaves
        /// diskspace null, and null is treated as not enough space. The results are applied through
        /// DoDispatched, and any other exception sets an error text on the item.
        /// </summary>
        private void GetFreeDiskSpaceForSelectedTreeViewItem(FileSystemTreeViewItem treeViewItem)
        {
            try
            {
                if (!treeViewItem.File.IsRoot)
                    return;

                DiskSpace diskspace = null;

                try
                {
                    diskspace = DiskSpace.GetDiskSpace(Controllers[SelectedControllerIndex], treeViewItem.File.Name, DiskSpace.DiskSpaceOptions.FreeDiskSpace);
                }
                catch (DiskSpaceRequestException)
                {
                }

                DoDispatched(
                    delegate
                    {
                        SetItemDiskInfoText(treeViewItem, diskspace);

                        if (diskspace == null ||
                            !diskspace.HasEnoughDiskSpace(DiskSpace.DiskSpaceOptions.FreeDiskSpace, Workflow.Data.SizeOfSelectedUploadFiles))
                        {
                            SetStatusText(Resources.SelectFileViewModel_StatusText_Warning_NotEnoughDiskSpace, true);

                            _hasEnoughFreeDiskSpace = false;
                        }
                        else
                        {
                            _hasEnoughFreeDiskSpace = true;

                            // Only a low-space warning is cleared; an overwrite warning stays.
                            if (StatusLines.Any(l => l.Text == Resources.SelectFileViewModel_StatusText_Warning_NotEnoughDiskSpace))
                                SetStatusText("", false);
                        }
                    });
            }
            catch (Exception)
            {
                treeViewItem.DiskInfoText = "Error getting free disk space.";
            }

            // Announced after the query completes or fails; the dispatched update may still be
            // pending at this point.
            OnPropertyChanged("SdCardInfoText");
        }

        private void UpdateSizeOfSelectedFiles()
        {
            // A negative size is shown as the unknown value; otherwise e.g. 2048 becomes "<text>
            // 2048 Bytes".
            SizeOfSelectedFiles = String.Format("{0} {1}",
                Resources.SelectFileViewModel_SizeOfSelectedFiles,
                Workflow.Data.SizeOfSelectedUploadFiles < 0 ? Resources.UnknownValue : String.Format("{0} Bytes", Workflow.Data.SizeOfSelectedUploadFiles));
        }
    }
}
