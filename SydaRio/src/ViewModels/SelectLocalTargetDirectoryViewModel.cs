/*
 * A wizard page model for choosing a local target directory for downloads and a download option,
 * where option index 1 means a zip file. The constructor fills the directory history from
 * application settings. Init then builds a local file system model, selects the configured target
 * directory and reloads the selection. Online, a locked target directory or zip entry shows the
 * lock icon and keeps the configured values until Unlock rebuilds the view. Accept writes the
 * choice into workflow data when online, or into the download configuration when offline, and the
 * history is saved back to settings.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using SydaRio.FirmwareUpdate;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;
using System.ComponentModel;
using SydaRio.Properties;
using System;
using System.IO;

namespace SydaRio.ViewModels {
    public class SelectLocalTargetDirectoryViewModel : SelectFileViewModel {
        /// <summary>
        /// Absolute form of the configured target directory, set in DoInit and used to add that
        /// directory to the tree and select it.
        /// </summary>
        private string directoryToSelect;
        public SelectLocalTargetDirectoryViewModel() {
            DisplayDirectories = true;
            IsUnlocked = false;

            // Cleared before refilling, so the list holds exactly the persisted entries in their
            // saved order.
            if(HistoryItems != null && HistoryItems.Count > 0) {
                HistoryItems.Clear();
            }
            // When the setting is still null, an empty collection is created so the loop below and
            // the Clear/AddRange in SaveLocalTargetDirectoryHistoryItems have something to work
            // on.
            if(Settings.Default.SelectLocalTargetDirectoryHistory == null) {
                Settings.Default.SelectLocalTargetDirectoryHistory = new StringCollection();
            }

            // OfType<string> skips null elements, so only real strings reach HistoryItems.
            foreach(string item in
                    Settings.Default.SelectLocalTargetDirectoryHistory.OfType<string>()) {
                HistoryItems.Add(item);
            }
        }



        public override bool CanSkip {
            get {
                return false;
            }
        }

        public override bool IsFileComboboxVisible {
            get {
                return true;
            }
        }

        public override bool IsLabelInfoTextVisible {
            get {
                return false;
            }
        }

        public override string MainTitle {
            get {
                return Resources.Wizard_MainTitle_SelectTargetLocalDirectory;
            }
        }

        public override bool IsLockIconVisible {
            get {
                // The icon shows only online, while not unlocked, and when at least one of the two
                // entries is locked. For example, a locked ZipFile with an unlocked
                // TargetDirectory still shows it.
                return !SydaRioPageViewModel.IsOffline && !IsUnlocked && (Workflow.Data.Configuration.DownloadSection.IsTargetDirectoryLocked || Workflow.Data.Configuration.DownloadSection.IsZipFileLocked);
            }
        }

        public override string LockIconToolTipText {
            get {
                return GetToolTipTextForLockIcon();
            }
        }

        public override bool IsDownloadOptionsComboBoxVisible {
            get {
                return true;
            }
        }

        public override bool IsControllerComboboxVisible
        {
            get
            {
                return false;
            }
        }

        public override bool IsFileListVisible {
            get {
                // The file list's visibility follows the lock icon exactly, so it changes whenever
                // the lock state changes.
                return IsLockIconVisible;
            }
        }

        public override bool ShowCreateFolder {
            get {
                return true;
            }
        }

        public override string GetToolTipTextForLockIcon() {
            // Produces the resource text followed by the configured directory in single quotes and
            // a period, for example "<text> 'D:\Out'.".
            return string.Format("{0} '{1}'.", Resources.SelectFileViewModel_TargetDir_IconToolTipTextIsLocked, Workflow.Data.Configuration.DownloadSection.TargetDirectory);
        }

        public override bool CanSelectDownloadOption {
            get {
                // The option can be changed offline, after unlocking, or whenever the ZipFile
                // entry is not locked.
                return SydaRioPageViewModel.IsOffline || IsUnlocked || !Workflow.Data.Configuration.DownloadSection.IsZipFileLocked;
            }
        }

        public override IEnumerable<ConfigurationData> GetConfigurationEntries() {
            // Yields TargetDirectory first and then ZipFile, each wrapped in a new
            // ConfigurationData.
            yield return new ConfigurationData(Workflow.Data.Configuration.DownloadSection.GetEntry("TargetDirectory"));
            yield return new ConfigurationData(Workflow.Data.Configuration.DownloadSection.GetEntry("ZipFile"));
        }

        /// <summary>
        /// Checkt ob der Eintrag des ZipFile gültig ist. Das ist der Fall wenn er auf 0 oder 1 gesetzt ist (und auch als wert zu Int geparst werden kann).
        /// </summary>
        /// <returns>true wenn der Wert valid ist, sonst false</returns>
        private bool IsIndexValid() {
            int value;
            string entry = Workflow.Data.Configuration.DownloadSection.GetEntry("ZipFile").Value;
            // The string comparison restricts the value to exactly "0" or "1", so "01", "+1", " 1"
            // and "2" all count as invalid. A null entry fails TryParse and yields false.
            return int.TryParse(entry, out value) && (entry == "0" || entry == "1");
        }

        public override void Init(Step<SydaRioStep> step) {
            base.Init(step);
            // DoInit runs only after base initialisation and can be overridden by subclasses.
            DoInit();           
        }

        protected virtual void DoInit() {
            Model = new LocalFileSystemModel();

            // ZipFile "0" gives index 0; "1", a missing value or any other text gives 1 (zip).
            SelectedDownloadOptionIndex = IsIndexValid() ? int.Parse(Workflow.Data.Configuration.DownloadSection.GetEntry("ZipFile").Value) : 1;

            // Selection is possible offline, or online when the target directory entry is not
            // locked.
            CanSelect = SydaRioPageViewModel.IsOffline || !Workflow.Data.Configuration.DownloadSection.IsTargetDirectoryLocked;

            directoryToSelect = Workflow.Data.Package.MakeAbsolute(Workflow.Data.Configuration.DownloadSection.TargetDirectory);

            AddFile(directoryToSelect);

            // Offline, every root is searched, and each matching tree item is selected. The index
            // change is raised explicitly so the bound combobox shows the value set above.
            if(SydaRioPageViewModel.IsOffline) {
                foreach(FileSystemTreeViewItem item in RootItems) {
                    FileSystemTreeViewItem itemToSelect = item.FindItemForPath(directoryToSelect);
                    if(itemToSelect != null) {
                        itemToSelect.IsSelected = true;
                    }
                }
                OnPropertyChanged("SelectedDownloadOptionIndex");
            }

            ShowSeparateTrees = true;

            // The path is set before ReloadSelections because the online branch there applies
            // Model.SelectedPath first.
            Model.SelectedPath = directoryToSelect;
            ReloadSelections();

            UpdateButtons();
        }

        public override void Unlock() {
            // The notifications cover each property that depends on IsUnlocked, so the bindings
            // re-evaluate. RefreshFileView then commits the selection and replaces the model.
            base.Unlock();
            Model.SelectedItems.Clear();
            OnPropertyChanged("IsSkipAllowed");
            OnPropertyChanged("IsLockIconVisible");
            OnPropertyChanged(nameof(IsFileListVisible));
            OnPropertyChanged(nameof(CanSelect));
            OnPropertyChanged(nameof(CanSelectDownloadOption));
            Model.SelectedPath = Workflow.Data.Package.MakeAbsolute(Workflow.Data.Configuration.DownloadSection.TargetDirectory); // Alle Directories sind eventuell unlocked, deshalb wird von root aus noch einmal neu aufgebaut
            RefreshFileView();
            UpdateButtons();
        }

        public override void RefreshFileView() {
            base.RefreshFileView();

            // The current choice goes into workflow data and history before the model is replaced,
            // so ReloadSelections can pick it up again from HistoryItems.
            CommitSelections();

            Model = new LocalFileSystemModel();

            ReloadSelections();
        }

        public override void CommitSelections() {
            // A missing selection is stored as "". Only a non-empty path is moved into history,
            // but the history is saved in both cases.
            Workflow.Data.SelectedLocalTargetDirectory = !string.IsNullOrEmpty(Model.SelectedPath) ? Model.SelectedPath : "";
            if(!string.IsNullOrEmpty(Workflow.Data.SelectedLocalTargetDirectory)) {
                MoveToHistory(Workflow.Data.SelectedLocalTargetDirectory);
            }
            SaveLocalTargetDirectoryHistoryItems();
        }

        protected override void ReloadSelections()
        {
            // With no lock icon and online, the current path is applied first. The first history
            // entry then overrides it. When the lock icon is visible, IsOffline is false, so the
            // else branch leaves the selection unchanged.
            if (!IsLockIconVisible && IsOnline ) {
                if (Model.SelectedPath != null) {
                    ApplyCombobox();

                }
                if (HistoryItems != null && HistoryItems.Count > 0) {

                    // "..." is a placeholder entry rather than a path; RemoveInvalidEntries also
                    // drops it. If every entry is "..." the result is null.
                    string historyItem = HistoryItems.FirstOrDefault((x) => {
                        return x != "...";
                    });

                    Model.SelectedPath = historyItem;
                    ApplyCombobox();
                }
            } else {// Konfiguriertes Verzeichnis
                    if (SydaRioPageViewModel.IsOffline) {
                    // Offline, the configured directory is used as it stands, without
                    // MakeAbsolute, and the option index is re-read from the ZipFile entry.
                    Model.SelectedPath = Workflow.Data.Configuration.DownloadSection.TargetDirectory;
                    ApplyCombobox();

                    SelectedDownloadOptionIndex = IsIndexValid() ? int.Parse(Workflow.Data.Configuration.DownloadSection.GetEntry("ZipFile").Value) : 1;
                    OnPropertyChanged("SelectedDownloadOptionIndex");
                }
            }
        }

        public override bool Accept() {
            // Online without a selected step, nothing is stored, but the next step is still Ready.
            // Both modes always return true.
            if(IsOnline) { // Online
                if(IsStepSelected) {
                    Workflow.Data.SelectedLocalTargetDirectory = !string.IsNullOrEmpty(Model.SelectedPath) ? Model.SelectedPath : "";
                    if(!string.IsNullOrEmpty(Workflow.Data.SelectedLocalTargetDirectory)) {
                        MoveToHistory(Workflow.Data.SelectedLocalTargetDirectory);
                    }
                    SaveLocalTargetDirectoryHistoryItems();

                    // Index 1 means zip, index 0 means a plain download.
                    Workflow.Data.IsZipSelected = SelectedDownloadOptionIndex == 1;

                    if (!Workflow.Data.Configuration.CommonSection.IsEntryLocked("OverwriteFile")) {
                        var overwriteFiles = new List<string>();
                        var checkedFiles = new List<string>();
                        // Each controller's target name is its DisplayAddress plus the extension;
                        // for DisplayAddress "A" with zip chosen this is "A.zip".
                        string extension = Workflow.Data.IsZipSelected ? ".zip" : "";

                        foreach (var oController in Workflow.Data.Controllers) {
                            var fileName = $"{oController.DisplayAddress}{extension}";
                            var pathFileName = Path.Combine(Workflow.Data.SelectedLocalTargetDirectory, fileName);

                            // An existing file or directory with the same name counts as a
                            // conflict.
                            if (File.Exists(pathFileName) || Directory.Exists(pathFileName)) {
                                overwriteFiles.Add(fileName);
                            }
                        }

                        if (overwriteFiles.Count > 0) {
                            // Once any conflict exists, an alternative name is built for every
                            // controller, not only the conflicting ones, and all are listed in the
                            // message.
                            foreach (var oController in Workflow.Data.Controllers) { //create filenames
                                int i = 1;
                                var fileName = $"{oController.DisplayAddress}({i}){extension}";
                                var pathFileName = Path.Combine(Workflow.Data.SelectedLocalTargetDirectory, fileName);

                                while (File.Exists(pathFileName) || Directory.Exists(pathFileName)) {
                                    // Trace: if "A(1).zip" exists, the loop probes "A(1).zip"
                                    // again (i++ yields 1, then i is 2), then "A(2).zip". The
                                    // first free name is added to checkedFiles.
                                    fileName = $"{oController.DisplayAddress}({i++}){extension}";
                                    pathFileName = Path.Combine(Workflow.Data.SelectedLocalTargetDirectory, fileName);
                                }
                                checkedFiles.Add(fileName);
                            }
                            var overwriteString = String.Join("\n", overwriteFiles);
                            var checkedString = String.Join("\n", checkedFiles);

                            // The format arguments are the directory, then the conflicting names,
                            // then the alternative names, each list joined by newlines. Yes sets
                            // OverwriteFile to true and No sets it to false.
                            if (MessageBoxResult.Yes == MessageBox.Show(string.Format(Resources.SelectFileViewModel_Download_MessageBoxText_OverwriteFile, Workflow.Data.SelectedLocalTargetDirectory, overwriteString, checkedString),
                                          Resources.SelectFileViewModel_MessageBoxCaption_Overwrite,
                                          MessageBoxButton.YesNo,
                                          MessageBoxImage.Warning)) {

                                Workflow.Data.Configuration.CommonSection.OverwriteFile = true;
                            } else {
                                Workflow.Data.Configuration.CommonSection.OverwriteFile = false;
                            }

                        }
                    }
                }
                NextStep = SydaRioStep.Ready;
            } else { // Offline
                // Offline, the selected path wins. Otherwise the existing target directory is
                // kept, with null normalised to "".
                Workflow.Data.Configuration.DownloadSection.TargetDirectory = !string.IsNullOrEmpty(Model.SelectedPath) ? Model.SelectedPath :
                                                                        string.IsNullOrEmpty(Workflow.Data.Configuration.DownloadSection.TargetDirectory) ? "" : Workflow.Data.Configuration.DownloadSection.TargetDirectory;

                Workflow.Data.IsZipSelected = SelectedDownloadOptionIndex == 1;
            }
            return true;
        }

        private void SaveLocalTargetDirectoryHistoryItems() {
            // CorrectNumberOfHistoryEntries works on HistoryItems itself, while the filtering
            // below applies only to the saved copy, so "..." stays in the visible list.
            CorrectNumberOfHistoryEntries(HistoryItems);

            Settings.Default.SelectLocalTargetDirectoryHistory.Clear();
            Settings.Default.SelectLocalTargetDirectoryHistory.AddRange(RemoveInvalidEntries(HistoryItems).ToArray());

            // The settings collection is replaced as a whole and then saved through
            // SaveUnlessLogTemp.
            Settings.Default.SaveUnlessLogTemp();
        }

        private List<String> RemoveInvalidEntries(System.Collections.ObjectModel.ObservableCollection<String> entries) {
            return entries.Where(x => {
                // Drops null or empty entries, the root "/" and the "..." placeholder.
                return !string.IsNullOrEmpty(x) && !x.Equals("/") && !x.Equals("...");
            }).ToList();
        }

        public override void ApplyCombobox() {
            FileSystemTreeViewItem itemSelected = FindSelectedItem(RootItems, true);
            // The target path is captured first and written back at the end, because the
            // list-selection changes handled in item_PropertyChanged can write Model.SelectedPath.
            string newItemSelectedPath = Model.SelectedPath;

            foreach(FileSystemTreeViewItem item in RootItems) {
                if(itemSelected != null) {
                    // The previously list-selected item is deselected in every root where it
                    // appears, and the current path goes into history.
                    FileSystemTreeViewItem toUnselect = item.FindItemForPath(itemSelected.File.Path.Path);
                    if(toUnselect != null) {
                        MoveToHistory(Model.SelectedPath);
                        toUnselect.IsSelectedInList = false;
                    }
                }

                FileSystemTreeViewItem itemToSelect = item.FindItemForPath(newItemSelectedPath);
                if(itemToSelect != null) {
                    // The parent directory is selected in the tree and becomes SelectedDirectory,
                    // while the item itself is marked in the content list.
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
            UpdateButtons();
        }

        protected virtual void SaveHistoryItems() {
            // An overridable hook; by default it persists through the settings-backed history.
            SaveLocalTargetDirectoryHistoryItems();
        }

        public override void item_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            base.item_PropertyChanged(sender, e);

            // Keeps a single list selection: the newly selected item clears all others, moves to
            // the head of history and becomes Model.SelectedPath. Deselections and null senders
            // return early, before UpdateButtons.
            if(e.PropertyName == "IsSelectedInList") {
                var item = sender as FileSystemTreeViewItem;
                if(item == null || !item.IsSelectedInList) {
                    return;
                }
                //Deselect all other selected items, but this one
                foreach(FileSystemTreeViewItem itemToDeselect in FindSelectedItems(RootItems, true).Where(x => x != item)) {
                    itemToDeselect.IsSelectedInList = false;
                }
                MoveToHistory(item.File.Path.Path);
                SaveHistoryItems();
                Model.SelectedPath = item.File.Path.Path;
            }
            else if(e.PropertyName == "Name") {
                var item = sender as FileSystemTreeViewItem;
                if(item == null || !item.IsSelectedInList) {
                    return;
                }
                Model.SelectedPath = item.File.Path.Path;
                ApplyCombobox();
            }
            UpdateButtons();
        }

        private bool IsSelectionRequiredAndCorrect {
            get {
                // True when the target directory is locked and is not the root "/".
                return Workflow.Data.Configuration.DownloadSection.IsTargetDirectoryLocked && !Workflow.Data.Configuration.DownloadSection.TargetDirectory.Equals("/");
            }
        }

        public bool HasSelectedItem {
            get {
                return FindSelectedItem(RootItems, true) != null;
            }
        }

        public override void UpdateButtons() {
            base.UpdateButtons();
            if(IsOnline) { // Online
                // && binds tighter than ||. Online, Next appears when the lock icon shows, or when
                // nothing is busy and either the locked directory is usable or a list item is
                // selected whose path exists as a directory.
                if(IsLockIconVisible ||
                   IsNothingBusy &&
                   ( IsSelectionRequiredAndCorrect || HasSelectedItem && !String.IsNullOrEmpty(Model.SelectedPath) && Directory.Exists(Model.SelectedPath) ) 
                  ) {
                    AddButton(PageButtons.Next);
                }
                else {
                    RemoveButton(PageButtons.Next);
                }
            } else { // Offline
                // Offline, every page button is removed.
                RemoveButton(PageButtons.All);
            }
        }
    }
}
