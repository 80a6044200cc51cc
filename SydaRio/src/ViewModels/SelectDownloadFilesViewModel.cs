/*
 * Download-file page. Online, the user picks a controller and either browses its file system,
 * which loads on a pool thread, or, for a simple-serial controller, types a path into a combobox.
 * Offline, a plain file-system model is used and the chosen names are written into the
 * configuration's download section on Accept. The chosen files travel between visits in
 * Workflow.Data.SelectedDownloadFiles. CommitSelections fills that list, and OnRootItemAdded and
 * SetDialogForSerialController restore it into a new model. Configured "File" entries lock the
 * page so that Accept takes them instead of the UI selection, and typed paths are kept as history
 * in the application settings.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using SydaRio.ConfigurationFile;
using SydaRio.Properties;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;
using System.Collections.Generic;
using System.Linq;
using Settings = SydaRio.Properties.Settings;

namespace SydaRio.ViewModels
{
    // ReSharper disable once InconsistentNaming
    public class SelectDownloadFilesViewModel : SelectFileViewModel
    {

        public SelectDownloadFilesViewModel()
        {
            // Created here because the visibility properties index
            // Controllers[SelectedControllerIndex] before Init may have run.
            Controllers = new System.Collections.ObjectModel.ObservableCollection<Controller>();
            if (IsOnline)
            {
                // Offline, a model exists from the start; online, the controller-backed model is
                // created later.
                DisplayDirectories = false;
            }
            else
            {
                Model = new SydaRio.ViewModels.FileSystem.FileSystemModel();
            }
            // History is cleared before it is reloaded from settings so that entries are not added
            // twice.
            if (HistoryItems != null && HistoryItems.Count > 0)
            {
                HistoryItems.Clear();
            }
            // The settings collection is created if it is missing, so both this loop and
            // SaveDownloadHistoryItems can rely on it.
            if (Settings.Default.SelectedDownloadFiles == null)
            {
                Settings.Default.SelectedDownloadFiles = new System.Collections.Specialized.StringCollection();
            }
            foreach (var item in Settings.Default.SelectedDownloadFiles.OfType<string>())
            {
                HistoryItems.Add(item);
            }
        }

        public override bool IsMultiselect { get { return true; } }

        public override void RefreshFileView()
        {
            if (IsOnline && SelectedControllerIndex >= 0 && CanSelect)
            {
                // The commit comes first because CommitSelections disposes the current model and
                // CreateControllerFileSystemModel replaces it.
                CommitSelections();
                CreateControllerFileSystemModel();
            }
        }

        public override void UpdateButtons()
        {
            base.UpdateButtons();
            // Online, Next is added in this order: files fixed by configuration, then a locked
            // page, then at least one selected item, then a typed path in the file combobox.
            // Otherwise Next is removed. Offline, all buttons are removed.
            if (IsOnline)
            {
                if (!CanSelect) //not if file was fixed via configuration or command line argument
                {
                    AddButton(PageButtons.Next);
                    return;
                }
                if (IsLockIconVisible)
                {
                    AddButton(PageButtons.Next);
                    return;
                }
                if (Model != null)
                {
                    if (Model.SelectedItems != null && Model.SelectedItems.Count != 0 && IsNothingBusy && CanSelect)
                        //at least one file selected
                    {
                        AddButton(PageButtons.Next);
                        return;
                    }
                    if (IsFileComboboxVisible && !string.IsNullOrEmpty(Model.SelectedPath) && IsNothingBusy && CanSelect)
                        //path inserted in combobox control
                    {
                        AddButton(PageButtons.Next);
                        return;
                    }
                    RemoveButton(PageButtons.Next);
                    return;
                }
            }
            else //offline
            {
                RemoveButton(PageButtons.All);
            }
        }

        public override void Init(Step<SydaRioStep> step)
        {
            base.Init(step);
            if (IsOnline)
            {
                Controllers.Clear();
                Controllers.AddRange(Workflow.Data.Controllers);
                // On the first load the index is set to 0 and no controller model is created here.
                bool loadedForTheFirstTime = false;
                if (SelectedControllerIndex < 0)
                {
                    SelectedControllerIndex = 0;
                    loadedForTheFirstTime = true;
                }
                // This requires at least one controller in the workflow data, because index 0 is
                // read directly.
                if (Controllers[SelectedControllerIndex].IsSimpleSerial)
                {
                    SetDialogForSerialController();
                }
                else
                {
                    OnPropertyChanged("IsFileComboboxVisible");
                    Title = "";
                }
                if (!IsLockIconVisible)
                {
                    if (!loadedForTheFirstTime)
                    {
                        CreateControllerFileSystemModel();
                    }
                }
                else
                {
                    // A locked page gets an empty local model, so the controller is not queried
                    // and the configured files are shown instead.
                    Model = new FileSystem.FileSystemModel();
                    UpdateButtons();
                }
                // Selection is allowed only if the configuration names no download files.
                CanSelect = Workflow.Data.Configuration.DownloadSection.GetDownloadFileNames().Count() == 0;
                UpdateButtons();
            }
            if (IsOffline && Model == null)
            {
                Model = new FileSystem.FileSystemModel();
            }

            if (Model != null)
            {
                // The typed path is cleared, and then configured files are added unless a selected
                // item already has that path, so repeated Init calls do not duplicate them.
                Model.SelectedPath = "";
                if (Workflow.Data.Configuration.DownloadSection.GetDownloadFiles() != null && Workflow.Data.Configuration.DownloadSection.GetDownloadFiles().Count() > 0)
                {
                    foreach (var file in Workflow.Data.Configuration.DownloadSection.GetDownloadFileNames())
                    {
                        if (!Model.SelectedItems.Any(x => x.Path.Path == file))
                            AddFile(file);
                    }
                }
            }
        }

        public override void Unlock()
        {
            base.Unlock();
            // Unlocking drops every selection, including the configured files added by Init, so
            // the user starts from an empty choice.
            Model.SelectedItems.Clear();
            OnPropertyChanged("CanSelect");
            OnPropertyChanged("IsLockIconVisible");
            OnPropertyChanged("IsFileListVisible");
            if (Controllers[SelectedControllerIndex].IsSimpleSerial)
            {
                SetDialogForSerialController();
            }
        }

        public override IEnumerable<ConfigurationData> GetConfigurationEntries()
        {
            // The numbered "File" entries of the download section are the fixed download files;
            // they drive the lock icon and the locked branch of Accept.
            foreach (var numberedEntry in Workflow.Data.Configuration.DownloadSection.Entries.OfType<NumberedEntry>().Where(x => x.BaseName == "File"))
            {
                yield return new ConfigurationData(numberedEntry);
            }
        }

        public void CreateControllerFileSystemModel()
        {
            Model = new FileSystem.ControllerFileSystemModel(Controllers[SelectedControllerIndex]);
            // Root loading runs on a pool thread so the controller query does not block the UI;
            // the new model is taken before the work is queued, so a later replacement is not
            // filled instead.
            var model = Model;
            ThreadPool.QueueUserWorkItem(state =>
            {
                model.AddRoots();
            });
        }

        private void SetDialogForSerialController()
        {
            OnPropertyChanged("IsFileComboboxVisible");
            OnPropertyChanged("IsFileListVisible");
            OnPropertyChanged("HeaderText");
            // The serial title is shown only when the page is not locked.
            Title = IsLockIconVisible ? "" : Resources.SelectDownloadFilesViewModel_TitleSerial;
            // Files committed earlier are added again to the current model so they survive a
            // return to the page.
            if (Model != null && Workflow.Data.SelectedDownloadFiles != null && Workflow.Data.SelectedDownloadFiles.Count > 0)
            {
                foreach (var item in Workflow.Data.SelectedDownloadFiles)
                {
                    AddFile(item.Path.Path);
                }
            }
        }

        public override bool CanSkip
        {
            get
            {
                return false;
            }
        }

        public override bool IsControllerComboboxVisible { get { return IsOnline; } }

        /// <summary>
        /// Offline, the short-circuit returns true before Controllers is indexed.
        /// </summary>
        public override bool IsFileComboboxVisible { get { return IsOffline || Controllers[SelectedControllerIndex].IsSimpleSerial; } }

        public override string MainTitle { get { return Resources.Wizard_MainTitle_SelectDownloadFiles; } }

        public override bool IsFileListVisible
        {
            // Because && binds tighter than ||, the list shows offline, for a serial controller,
            // or when the page is not unlocked and configured file names exist.
            get { return IsOffline || Controllers[SelectedControllerIndex].IsSimpleSerial || !IsUnlocked && Workflow.Data.Configuration.DownloadSection.GetDownloadFileNames().Count() > 0; }
        }

        public override bool IsLockIconVisible
        {
            get
            {
                return !IsOffline && !IsUnlocked && Workflow.Data.Configuration.DownloadSection.Entries.OfType<NumberedEntry>().Where(x => x.BaseName == "File").Count() > 0;
            }
        }
        public override string LockIconToolTipText { get { return GetToolTipTextForLockIcon(); } }

        public override string GetToolTipTextForLockIcon()
        {
            return Resources.SelectFileViewModel_IconToolTipTextIsLockedFiles;
        }

        public override void ApplyCombobox()
        {
            var file = Model.SelectedPath;
            AddFile(file);
            // The "..." value is still added as a file, but it is never moved into the history.
            if (file!="...")
            MoveToHistory(file);
            SaveDownloadHistoryItems();
            Model.SelectedPath = file;
        }

        public override void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.item_PropertyChanged(sender, e);
            // Any property change on a file item re-evaluates whether Next is offered.
            UpdateButtons();
        }

        /// <summary>
        /// Called when a tree root has loaded. It marks the file and the tree item for each
        /// committed path, and paths not found under this root are ignored.
        /// </summary>
        protected override void OnRootItemAdded(FileSystemTreeViewItem tvi)
        {
            if (Workflow.Data.SelectedDownloadFiles != null && Workflow.Data.SelectedDownloadFiles.Count > 0)
            {
                foreach (var item in Workflow.Data.SelectedDownloadFiles)
                {
                    var path = item.Path.Path;
                    if (!string.IsNullOrEmpty(path))
                    {
                        var fitem = tvi.FindItemForPath(path);
                        if (fitem != null)
                        {
                            fitem.File.IsSelected = true;
                            fitem.IsSelected = true;
                        }
                    }
                }
            }
        }

        public override void CommitSelections()
        {
            // An empty selection leaves the earlier workflow list as it was, so leaving the page
            // with nothing selected does not erase a previous choice.
            if (Model.SelectedItems != null && Model.SelectedItems.Count > 0)
            {
                if (Workflow.Data.SelectedDownloadFiles != null)
                {
                    Workflow.Data.SelectedDownloadFiles.Clear();
                }
                else
                {
                    Workflow.Data.SelectedDownloadFiles = new List<FileObject>();
                }
                foreach (var item in Model.SelectedItems)
                {
                    Workflow.Data.SelectedDownloadFiles.Add(item);
                }
            }
            // The model is disposed in both cases, so a new model must be created before the page
            // is used again, as RefreshFileView does.
            Model.Dispose();
        }

        public override bool Cancel(bool withoutAskingUser)
        {
            // The selection is committed before cancelling so it is kept in the workflow data.
            CommitSelections();
            return base.Cancel(withoutAskingUser);
        }
        public override bool Accept()
        {
            if (Model.SelectedPath != "...")
                MoveToHistory(Model.SelectedPath);
            SaveDownloadHistoryItems();
            // Accept always starts from a new list, dropping anything committed before.
            Workflow.Data.SelectedDownloadFiles = new List<FileObject>();
            if (IsOnline)
            {
                // On a locked download step, the configured values become the selection and the UI
                // selection is ignored.
                if (Step.Type == SydaRioStep.SelectDownloadFiles && GetConfigurationEntries().Count() > 0 && !IsUnlocked)
                {
                    foreach (var item in GetConfigurationEntries())
                    {
                        Workflow.Data.SelectedDownloadFiles.Add(SydaRio.ViewModels.FileSystem.ControllerFileSystemModel.CreateRoot(item.Entry.Value));
                    }
                }
                else
                {
                    // A typed path is added only if no selected item already matches it by path or
                    // by name.
                    if (!string.IsNullOrEmpty(Model.SelectedPath) && !Model.SelectedItems.Any(x => x.Path.Path == Model.SelectedPath || x.Name == Model.SelectedPath))
                    {
                        AddFile(Model.SelectedPath);
                    }
                    if (Model.SelectedItems != null && Model.SelectedItems.Count > 0)
                    {
                        foreach (var file in Model.SelectedItems)
                        {
                            Workflow.Data.SelectedDownloadFiles.Add(file);
                        }
                    }
                }
            }
            else //offline
            {
                // Offline, the choices go into the configuration; selected items are stored by
                // Name, not by their full path.
                if (!string.IsNullOrEmpty(Model.SelectedPath))
                {
                    Workflow.Data.Configuration.DownloadSection.AddDownloadFile(SydaRio.ViewModels.FileSystem.ControllerFileSystemModel.CreateRoot(Model.SelectedPath));
                }
                if (Model.SelectedItems != null)
                {
                    foreach (FileObject file in Model.SelectedItems)
                    {
                        Workflow.Data.Configuration.DownloadSection.AddDownloadFile(SydaRio.ViewModels.FileSystem.ControllerFileSystemModel.CreateRoot(file.Name));
                    }
                }
            }
            // Accept always returns true after disposing the model.
            Model.Dispose();
            return true;
        }

        private void SaveDownloadHistoryItems()
        {
            // The settings collection is overwritten with the current history, in order, and then
            // saved through SaveUnlessLogTemp.
            Settings.Default.SelectedDownloadFiles.Clear();
            Settings.Default.SelectedDownloadFiles.AddRange(HistoryItems.ToArray());
            Settings.Default.SaveUnlessLogTemp();
        }
    }
}
