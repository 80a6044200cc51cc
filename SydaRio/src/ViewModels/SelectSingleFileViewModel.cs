/*
 * A wizard page model for choosing exactly one file, built on the upload file selection with
 * multiselect turned off. Next is offered only after a file has been picked and has passed
 * OnCheckSelectedFile, whose result is stored in _checkedFileOk. Offline, the choice is read from
 * and written back to ConfiguredFilePath. Online, the configured path is preselected, or failing
 * that the first history entry. Subclasses adapt it through LoadHistoryItems, OnCheckSelectedFile,
 * UpdateWorkflow and ConfiguredFilePath.
 */
using System;
using System.Linq;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;
using System.ComponentModel;

namespace SydaRio.ViewModels {
    public class SelectSingleFileViewModel : SelectUploadFilesViewModel {
        /// <summary>
        /// Result of the last OnCheckSelectedFile call. DoInit resets it, it gates the Next button,
        /// and it decides whether ReloadSelections falls back to history.
        /// </summary>
        private bool _checkedFileOk;

        public override bool CanSkip {
            get {
                return false;
            }
        }

        public override bool IsSkipAllowed {
            get {
                // Skipping is allowed only online.
                return !SydaRioPageViewModel.IsOffline;
            }
        }

        public override bool IsMultiselect {
            get {
                return false;
            }
        }

        public override bool IsFilesSelectedLabelVisible {
            get {
                return false;
            }
        }

        protected override void DoUpdateButtons() {
            // All four conditions must hold; with no path, or a path that failed the check, Next
            // is removed.
            if(IsNothingBusy && CanSelect && !string.IsNullOrEmpty(Model.SelectedPath) && _checkedFileOk) {
                AddButton(PageButtons.Next);
            }
            else {
                RemoveButton(PageButtons.Next);
            }
        }

        protected override void DoInit() {
            _checkedFileOk = false;
            LoadHistoryItems();
            if(SydaRioPageViewModel.IsOffline) {
                ReloadSelectedFileFromConfiguration();
            }
            else {
                // Online, the configured path is made absolute and, when it is not null, selected,
                // added to the tree and checked.
                string configuredFilePath = Workflow.Data.Package.MakeAbsolute(ConfiguredFilePath);
                if(configuredFilePath != null) {
                    Model.SelectedPath = configuredFilePath;
                    AddFile(configuredFilePath);
                    CheckSelectedFile();
                }
            }
            // A configured path turns CanSelect off, and DoUpdateButtons also requires CanSelect
            // before it adds Next.
            CanSelect = String.IsNullOrEmpty(ConfiguredFilePath);
        }

        public override void CommitSelections() {
            // Only offline writes back, and only a non-empty path replaces ConfiguredFilePath.
            if(SydaRioPageViewModel.IsOffline) {
                AddSelectedFile(Model.SelectedPath);
            }
        }

        public override void FinishInit() {
            // The tree is synchronised only when a path is already set.
            if(!string.IsNullOrEmpty(Model.SelectedPath)) {
                ApplyCombobox();
            }
        }

        
        protected virtual void LoadHistoryItems() {
            // Don't load any history entries (simply do nothing, the inheriting class has to implement this for itself.)
        }

        public void AddSelectedFile(string selectedFile) {
            if(!string.IsNullOrEmpty(selectedFile)) {
                ConfiguredFilePath = selectedFile;
            }
        }

        public override void item_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if(sender == Model) {
                if(e.PropertyName == "SelectedPath") {
                    // Model's path is mirrored into SelectedFilePath before the base handler runs.
                    SelectedFilePath = Model.SelectedPath;
                }
            }
            base.item_PropertyChanged(sender, e);

            if(e.PropertyName == "IsSelectedInList") {
                var item = sender as FileSystemTreeViewItem;

                if(item == null || !item.IsSelectedInList) {
                    return;
                }

                //Deselect all other selected items, but this one
                foreach(FileSystemTreeViewItem itemToDeselect in FindSelectedItems(RootItems, true).Where(x => x != item)) {
                    itemToDeselect.IsSelectedInList = false;
                }
                // A directory clears the other selections but does not become the selected path
                // and is not checked.
                if(item.File.IsDirectory != true) {
                    MoveToHistory(item.File.Path.Path);
                    SaveHistoryItems();
                    Model.SelectedPath = item.File.Path.Path;
                    CheckSelectedFile();
                }
            }
            UpdateButtons();
        }

        public override void ApplyCombobox() {
            FileSystemTreeViewItem itemSelected = FindSelectedItem(RootItems, true);
            string newItemSelectedPath = Model.SelectedPath;

            foreach(FileSystemTreeViewItem item in RootItems) {
                if(itemSelected != null) {
                    FileSystemTreeViewItem toUnselect = item.FindItemForPath(itemSelected.File.Path.Path);
                    if(toUnselect != null) {
                        MoveToHistory(Model.SelectedPath);
                        toUnselect.IsSelectedInList = false;
                    }
                }

                FileSystemTreeViewItem itemToSelect = item.FindItemForPath(newItemSelectedPath);
                if(itemToSelect != null) {
                    FileSystemTreeViewItem selectedItem = itemToSelect.File.Parent != null ? item.FindItemForPath(itemToSelect.File.Parent.Path.Path) : null;
                    if(selectedItem != null) {
                        selectedItem.IsSelected = true;
                        SelectedDirectory = selectedItem;
                    }
                    itemToSelect.IsSelectedInList = true;
                    SelectedContentItem = itemToSelect;
                }
            }

            SaveHistoryItems();
            Model.SelectedPath = newItemSelectedPath;
            // Unlike the directory page, the restored path is checked again so _checkedFileOk
            // matches it.
            CheckSelectedFile();
            UpdateButtons();
        }

        public override bool Accept() {
            string path = Model.SelectedPath;
            // The path goes to history and is saved in both modes. Accept always returns true.
            MoveToHistory(path);
            SaveHistoryItems();

            if(SydaRioPageViewModel.IsOffline) {
                AddSelectedFile(path);
            }
            else {
                UpdateWorkflow(path);
            }
            return true;
        }

        protected virtual void UpdateWorkflow(string path) {
            // The default only routes to Ready; overrides may also store the path.
            NextStep = SydaRioStep.Ready;
        }

        protected override void ReloadSelectionsFromHistory() {
            if(HistoryItems != null && HistoryItems.Count > 0) {
                string historyItem = HistoryItems.FirstOrDefault(x => x != "...");
                // If every entry is "..." the result is null, and the current path and check
                // result stay as they were.
                if(historyItem != null) {
                    Model.SelectedPath = historyItem;
                    CheckSelectedFile();
                }
            }
        }

        protected override void ReloadSelections() {
            if(!IsLockIconVisible && IsOnline) {
                // Online, the history is used only when the current choice has not passed the
                // check, so a valid configured file is kept.
                if(!_checkedFileOk) {
                    ReloadSelectionsFromHistory();
                }
            }
            else if(SydaRioPageViewModel.IsOffline) {
                ReloadSelectedFileFromConfiguration();
            }
        }

        private void ReloadSelectedFileFromConfiguration() {
            string reloadableFile = ConfiguredFilePath;
            if(!string.IsNullOrEmpty(reloadableFile)) {
                // Path assignment and ApplyCombobox run once per root item, whether or not that
                // root contains the file.
                foreach(FileSystemTreeViewItem item in RootItems) {
                    FileSystemTreeViewItem itemToSelect = item.FindItemForPath(reloadableFile);
                    if(itemToSelect != null) {
                        itemToSelect.IsSelected = true;
                    }
                    Model.SelectedPath = reloadableFile;
                    ApplyCombobox();
                }
            }
        }
        
        private void CheckSelectedFile() {
            _checkedFileOk = OnCheckSelectedFile();
        }

        protected virtual bool OnCheckSelectedFile() {
            // By default any selected path passes.
            return true;
        }


        protected string SelectedFilePath { get; private set; }

        /// <summary>
        /// Virtual so subclasses can supply their own storage; the base version is a plain
        /// property.
        /// </summary>
        protected virtual string ConfiguredFilePath { get; set; }

    }
}
