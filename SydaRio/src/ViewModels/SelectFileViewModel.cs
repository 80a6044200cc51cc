/*
 * Drives the file-selection page of the workflow: it turns a FileSystemModel's directory roots
 * into a tree of FileSystemTreeViewItem objects, tracks the selected directory and content item,
 * and rolls busy state from the model and every tree item up into IsAnythingBusy and
 * IsNothingBusy. Swapping Model waits for busy items, detaches from and disposes the old model,
 * then rebuilds RootItems; afterwards DirectoryRoots changes are mirrored into RootItems. Most
 * visibility and capability flags are virtual defaults for derived pages, while history, status
 * lines and folder create, delete and rename checks are shared here. Init marks the step selected
 * and Skip clears it before advancing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;
using System.Windows;
using System.Collections.ObjectModel;
using System.Threading;
using SydaRio.Properties;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;
using System.Collections;

namespace SydaRio.ViewModels
{
    /// <summary>
    /// Base page view model; derived pages override the virtual flags and hooks (RefreshFileView,
    /// OnRootItemAdded, ReloadSelections, RemoveSelection, ApplyCombobox) to specialise it.
    /// </summary>
    public class SelectFileViewModel : SydaRioPageViewModel
    {
        #region Private fields

        private bool _canSelect;
        private string _diskSpaceInfoText;
        private string _sdCardInfoText;
        private bool _isActive;
        private int _selectedControllerIndex;
        private string _sizeOfSelectedFiles;
        private bool _showSeparateTrees;
        private ObservableCollection<FileSystemTreeViewItem> _rootItems;
        private FileSystemTreeViewItem _selectedDirectory;
        private FileSystemTreeViewItem _selectedContentItem;
        private FileSystemModel _model;

        #endregion

        #region Public properties

        public virtual bool IsBackupIncludesSdCardVisible { get; set; }
        public virtual bool CanSkip => false;
        public virtual bool ShowCreateFolder => false;

        /// <summary>
        /// Depends on SelectedDirectory, so the SelectedDirectory setter raises a change
        /// notification for this property too.
        /// </summary>
        public bool CanCreateFolder
        {
            get => SelectedDirectory != null && Model.CanCreateFolder(SelectedDirectory.File);
        }

        /// <summary>
        /// Asks the model to create the folder, then finds the tree item wrapping the new
        /// FileObject among the selected directory's children by reference. It returns null if no
        /// such child exists yet, and in that case SelectedContentItem is cleared.
        /// </summary>
        public FileSystemTreeViewItem CreateFolder()
        {
            FileObject createdItem = Model.CreateFolder(SelectedDirectory.File);
            FileSystemTreeViewItem createdItemView = SelectedDirectory.Children.FirstOrDefault(x => x.File == createdItem);
            SelectedContentItem = createdItemView;
            return createdItemView;
        }

        public bool CanDeleteFolder
        {
            get => SelectedContentItem != null && SelectedContentItem.File != null && Model.CanDeleteFolder(SelectedContentItem.File);
        }

        public bool CanRenameFolder
        {
            get => SelectedContentItem != null && SelectedContentItem.File != null && SelectedContentItem.CanRename;
        }

        /// <summary>
        /// Deletion happens only after the user answers Yes to the confirmation prompt, which shows
        /// the folder's path; with no selected item, or an item without a file, nothing is asked or
        /// deleted.
        /// </summary>
        public void DeleteFolder()
        {
            if (SelectedContentItem != null && SelectedContentItem.File != null)
            {
                if (DialogService.Instance.ShowMessage(string.Format(Resources.SelectFileViewModel_QueryDeleteFolder_Text, SelectedContentItem.File.Path), null, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Model.DeleteFolder(SelectedContentItem.File);
                }
            }
        }

        /// <summary>
        /// The getter also returns true when IsUnlocked or IsOffline holds, so setting false does
        /// not necessarily make it false. The setter raises a notification only when the stored
        /// flag changes.
        /// </summary>
        public virtual bool CanSelect
        {
            get => IsUnlocked || _canSelect || IsOffline;
            set
            {
                if (_canSelect != value)
                {
                    _canSelect = value;
                    OnPropertyChanged(nameof(CanSelect));
                }
            }
        }

        public bool IsStepSelected { get; protected set; }

        public virtual bool IsFileListVisible => false;
        public virtual bool IsDownloadOptionsComboBoxVisible => false;

        /// <summary>
        /// A new collection is built on every read. Index 0 is the directory option and index 1 the
        /// ZIP option, matching the values SelectedDownloadOptionIndex can take.
        /// </summary>
        public ObservableCollection<string> DownloadOptions
        {
            get
            {
                var options = new ObservableCollection<string>();
                options.Add(Resources.SelectFileViewModel_DownloadOption_Directory);
                options.Add(Resources.SelectFileViewModel_DownloadOption_ZIP);
                return options;
            }
        }

        public int SelectedDownloadOptionIndex { get; set; }

        public virtual bool CanSelectDownloadOption => false;
        public virtual bool IsFilesSelectedLabelVisible => false;
        public virtual string FilesSelectedLabelText => null;
        public virtual bool IsSkipAllowed => true;
        public virtual bool IsLabelInfoTextVisible => false;

        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public string DiskSpaceInfoText
        {
            get => _diskSpaceInfoText;
            set
            {
                if (_diskSpaceInfoText != value)
                {
                    _diskSpaceInfoText = value;
                    OnPropertyChanged(nameof(DiskSpaceInfoText));
                }
            }
        }

        public string SdCardInfoText
        {
            get => _sdCardInfoText;
            set
            {
                if (_sdCardInfoText != value)
                {
                    _sdCardInfoText = value;
                    OnPropertyChanged(nameof(SdCardInfoText));
                }
            }
        }

        public bool IsActive
        {
            get => _isActive;

            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged(nameof(IsActive));
                }
            }
        }

        public bool CanCancelBackgroundAction { get; protected set; }

        /// <summary>
        /// The setter has no equality check, so every assignment, including through StatusText or
        /// SetStatusText, raises a notification.
        /// </summary>
        public IReadOnlyList<SelectFileStatusLine> StatusLines
        {
            get => _statusLines;
            protected set
            {
                _statusLines = value;
                OnPropertyChanged(nameof(StatusLines));
            }
        }

        /// <summary>
        /// Write-only shortcut that replaces all status lines with one non-warning line.
        /// </summary>
        protected string StatusText
        {
            set => StatusLines = new List<SelectFileStatusLine> { new SelectFileStatusLine(value) };
        }

        protected void SetStatusText(string text, bool warning)
        {
            StatusLines = new List<SelectFileStatusLine> { new SelectFileStatusLine(text, warning) };
        }

        public virtual bool IsLabelVisible => !CanSkip;
        public virtual string HeaderText => Title;
        public virtual bool IsControllerComboboxVisible => false;

        /// <summary>
        /// A real change also calls RefreshFileView so that derived pages can reload the view for
        /// the newly chosen controller.
        /// </summary>
        public int SelectedControllerIndex
        {
            get => _selectedControllerIndex;
            set
            {
                if (_selectedControllerIndex != value)
                {
                    _selectedControllerIndex = value;
                    OnPropertyChanged(nameof(SelectedControllerIndex));
                    RefreshFileView();
                }
            }
        }

        public ObservableCollection<Controller> Controllers { get; set; }
        public ObservableCollection<string> SelectedControllers { get; set; }

        public virtual bool IsFileComboboxVisible => false;
        public int SelectedFileIndex { get; set; }
        public ObservableCollection<FileObject> SelectedFiles { get; private set; }

        public string SizeOfSelectedFiles
        {
            get => _sizeOfSelectedFiles;
            set
            {
                if (_sizeOfSelectedFiles != value)
                {
                    _sizeOfSelectedFiles = value;
                    OnPropertyChanged(nameof(SizeOfSelectedFiles));
                }
            }
        }

        public ObservableCollection<string> HistoryItems { get; private set; }

        /// <summary>
        /// Keeps each path at most once and puts it at the front. For example, ["a","b","c"] with
        /// "c" becomes ["c","a","b"].
        /// </summary>
        protected void MoveToHistory(string path)
        {
            if (HistoryItems.Contains(path))
            {
                HistoryItems.Remove(path);
            }
            HistoryItems.Insert(0, path);
        }


        public bool ShowSeparateTrees
        {
            get => _showSeparateTrees;
            protected set
            {
                if (_showSeparateTrees != value)
                {
                    _showSeparateTrees = value;
                    OnPropertyChanged(nameof(ShowSeparateTrees));
                }
            }
        }

        /// <summary>
        /// Built lazily on first read; the CollectionChanged handler reacts only to Add and Remove,
        /// which is why the callers that Clear the collection detach handlers themselves.
        /// </summary>
        public ObservableCollection<FileSystemTreeViewItem> RootItems
        {
            get
            {
                if (_rootItems == null)
                {
                    // This needs to be done under all circumstances;
                    // it takes care of adding and removing PropertyChanged handlers.
                    _rootItems = new ObservableCollection<FileSystemTreeViewItem>();
                    _rootItems.CollectionChanged += (s, e) =>
                    {
                        if (e.Action == NotifyCollectionChangedAction.Add)
                        {
                            foreach (FileSystemTreeViewItem item in e.NewItems)
                            {
                                item.PropertyChanged += item_PropertyChanged;
                            }
                        }
                        else if (e.Action == NotifyCollectionChangedAction.Remove)
                        {
                            foreach (FileSystemTreeViewItem item in e.OldItems)
                            {
                                item.PropertyChanged -= item_PropertyChanged;
                            }
                        }
                    };
                    // Reading RootItems before any model is set creates a default FileSystemModel,
                    // whose setter fills RootItems itself.
                    if (Model == null)
                    {
                        Model = new FileSystemModel();
                    }
                    else foreach (FileObject dirRoot in Model.DirectoryRoots)
                    {
                        _rootItems.Add(new FileSystemTreeViewItem(dirRoot, IsMultiselect, DisplayDirectories));
                    }
                }
                return _rootItems;
            }
        }

        /// <summary>
        /// Setting a directory expands it first and then exposes either all children or only the
        /// filtered ones, depending on DisplayFilesInList. SelectedContents has no notifying
        /// setter, so its change is raised here explicitly.
        /// </summary>
        public FileSystemTreeViewItem SelectedDirectory
        {
            get => _selectedDirectory;
            set
            {
                if (_selectedDirectory != value)
                {
                    _selectedDirectory = value;

                    if (_selectedDirectory != null)
                    {
                        _selectedDirectory.DoExpansion();
                        SelectedContents = DisplayFilesInList ? _selectedDirectory.Children : _selectedDirectory.FilteredChildren;
                    }
                    else
                    {
                        SelectedContents = null;
                    }

                    OnPropertyChanged(nameof(SelectedDirectory));
                    OnPropertyChanged(nameof(SelectedContents));
                    OnPropertyChanged(nameof(CanCreateFolder));
                }
            }
        }

        public FileSystemTreeViewItem SelectedContentItem
        {
            get => _selectedContentItem;
            set
            {
                if (_selectedContentItem != value)
                {
                    _selectedContentItem = value;
                    OnPropertyChanged(nameof(SelectedContentItem));
                }
            }
        }

        public ObservableCollection<FileSystemTreeViewItem> SelectedContents { get; private set; }
        /// <summary>
        /// False while no model is set. Otherwise it is true if the model is busy, any root item or
        /// one of its descendants is busy, or the page is active.
        /// </summary>
        public bool IsAnythingBusy
        {
            get
            {
                if (Model != null)
                {
                    return Model.IsBusy || RootItems.Any(ri => ri.IsThisOrChildBusy) || IsActive;
                }
                return false;
            }
        }

        /// <summary>
        /// A visible lock icon forces this to true whatever the busy state is.
        /// </summary>
        public bool IsNothingBusy => IsLockIconVisible || !IsAnythingBusy;

        #endregion

        #region Public construction

        public SelectFileViewModel()
        {
            HistoryItems = new ObservableCollection<string>();
            SelectedFiles = new ObservableCollection<FileObject>();
        }

        #endregion Public construction

        #region Public methods

        /// <summary>
        /// Subscribed both to every root tree item and to the model, so an "IsBusy" change from
        /// either recomputes the aggregate busy state.
        /// </summary>
        public virtual void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsBusy")
            {
                CheckBusyUpdate();
            }
        }

        /// <summary>
        /// Clears IsStepSelected, which Init sets, before moving the workflow on.
        /// </summary>
        public virtual void Skip()
        {
            IsStepSelected = false;
            Workflow.GoNext();
        }

        public virtual bool IsMultiselect => false;
        public bool DisplayDirectories { get; set; }
        public virtual bool DisplayFilesInList => !DisplayDirectories;

        public virtual void CancelBackgroundAction()
        {
        }

        /// <summary>
        /// Returns the first hit of the depth-first search below, or null when nothing is selected.
        /// </summary>
        public virtual FileSystemTreeViewItem FindSelectedItem(IEnumerable<FileSystemTreeViewItem> items, bool inlist = false)
        {
            return FindSelectedItems(items, inlist).FirstOrDefault();
        }

        /// <summary>
        /// Lazy pre-order walk in which a parent is yielded before its descendants. With inlist the
        /// test is IsSelectedInList; without it, IsSelected.
        /// </summary>
        public virtual IEnumerable<FileSystemTreeViewItem> FindSelectedItems(IEnumerable<FileSystemTreeViewItem> items, bool inlist = false)
        {
            foreach (var item in items)
            {
                if ((inlist && item.IsSelectedInList) || (!inlist && item.IsSelected))
                {
                    yield return item;
                }
                if (item.Children != null && item.Children.Count >= 1)
                {
                    foreach (FileSystemTreeViewItem c in FindSelectedItems(item.Children, inlist).Where(x => x != null))
                    {
                        yield return c;
                    }
                }
            }
        }

        /// <summary>
        /// Null or empty paths are ignored, and so is a path already present in
        /// Model.SelectedItems, compared by its Path.Path string.
        /// </summary>
        public virtual void AddFile(string file)
        {
            if (!string.IsNullOrEmpty(file) && !Model.SelectedItems.Any(x => x.Path.Path == file))
            {
                var root = ControllerFileSystemModel.CreateRoot(file);
                Model.SelectedItems.Add(root);
            }
        }

        protected List<string> RemoveEmptyEntries(ObservableCollection<string> entries)
        {
            return entries.Where(x => !string.IsNullOrEmpty(x)).ToList();
        }

        /// <summary>
        /// History entries are inserted at index 0, so the surplus is removed from the end, which
        /// drops the oldest. For example, 23 entries give numberToRemove = 3, and the last three
        /// are removed. Reverse() buffers the items first, so removing them during the loop does
        /// not disturb enumeration.
        /// </summary>
        protected void CorrectNumberOfHistoryEntries(ObservableCollection<string> history)
        {
            if (history.Count > 20)
            {
                int numberToRemove = history.Count() - 20;
                foreach (var item in history.Reverse().Take(numberToRemove))
                {
                    history.Remove(item);
                }
            }
        }

        public virtual void RemoveSelection()
        {
        }

        public virtual void ApplyCombobox()
        {
        }

        #endregion Public methods

        #region Internal properties

        /// <summary>
        /// Setting a different model is the point where the page rebinds. The steps run in order:
        /// wait, unhook, dispose, store, recompute busy state, hook, rebuild roots, then subscribe
        /// to root changes.
        /// </summary>
        public FileSystemModel Model
        {
            get => _model;
            set
            {
                if (_model != value)
                {
                    if (_model != null)
                    {
                        // Waits while any tree item is still busy. Each pass sleeps briefly, then
                        // runs an empty delegate at Background priority, which lets dispatcher
                        // work queued at higher priority run so the items can finish.
                        while (RootItems.Any(ri => ri.IsThisOrChildBusy))
                        {
                            Thread.Sleep(10);
                            Dispatcher.Invoke(new System.Action(delegate { }), System.Windows.Threading.DispatcherPriority.Background);
                        }
                        // The handlers are detached before Dispose, so nothing the old model raises
                        // while shutting down reaches this page.
                        _model.PropertyChanged -= item_PropertyChanged;
                        _model.DirectoryRoots.CollectionChanged -= DirectoryRoots_CollectionChanged;
                        _model.Dispose();
                    }
                    _model = value;
                    // Runs before the new model's handler is attached, so the busy state reflects
                    // the new model straight away.
                    CheckBusyUpdate();
                    _model.PropertyChanged += item_PropertyChanged;
                    OnPropertyChanged(nameof(Model));
                    // The rebuild goes through RootItems, so the collection's own handler attaches
                    // item_PropertyChanged to each new item. Clear raises only Reset, so the old
                    // items are detached first.
                    foreach (var ri in RootItems) ri.PropertyChanged -= item_PropertyChanged;
                    RootItems.Clear();
                    RootItems.AddRange(_model.DirectoryRoots.Select(dr => new FileSystemTreeViewItem(dr, IsMultiselect, DisplayDirectories)));

                    // Subscribing only after the rebuild keeps the initial roots from being added
                    // twice.
                    if (_model != null)
                    {
                        _model.DirectoryRoots.CollectionChanged += DirectoryRoots_CollectionChanged;
                    }
                }
            }
        }

        #endregion

        #region Internal methods

        public virtual void RefreshFileView()
        {
        }

        /// <summary>
        /// Keeps RootItems in step with the model's DirectoryRoots. Added FileObjects get new tree
        /// items plus the OnRootItemAdded hook; Reset rebuilds everything; removed FileObjects drop
        /// the tree item whose File is the same object.
        /// </summary>
        private void DirectoryRoots_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (FileObject item in e.NewItems)
                {
                    RootItems.Add(new FileSystemTreeViewItem(item, IsMultiselect, DisplayDirectories));
                    OnRootItemAdded(RootItems.Last());
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Reset carries no old items, so handlers are detached here before Clear, the same
                // way the Model setter does it.
                foreach (var ri in RootItems) ri.PropertyChanged -= item_PropertyChanged;
                RootItems.Clear();
                RootItems.AddRange(_model.DirectoryRoots.Select(dr => new FileSystemTreeViewItem(dr, IsMultiselect, DisplayDirectories)));
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (FileObject item in e.OldItems)
                {
                    // When no tree item matches, FirstOrDefault yields null and Remove leaves the
                    // collection unchanged.
                    RootItems.Remove(RootItems.FirstOrDefault(x => x.File == item));
                }
            }
        }

        protected virtual void OnRootItemAdded(FileSystemTreeViewItem tvi)
        {
        }

        protected virtual void ReloadSelections()
        {
        }

        /// <summary>
        /// Raises IsAnythingBusy and IsNothingBusy only when the computed value differs from the
        /// last one seen. Because _lastAnythingBusy starts as true, the first call notifies only if
        /// nothing is busy.
        /// </summary>
        private void CheckBusyUpdate()
        {
            var isBusy = IsAnythingBusy;
            if (_lastAnythingBusy != isBusy)
            {
                _lastAnythingBusy = isBusy;
                OnPropertyChanged(nameof(IsAnythingBusy));
                OnPropertyChanged(nameof(IsNothingBusy));
            }
        }

        /// <summary>
        /// Marks the step as chosen before the base initialisation runs; Skip reverses this.
        /// </summary>
        public override void Init(Step<SydaRioStep> step)
        {
            IsStepSelected = true;
            base.Init(step);
        }

        #endregion

        #region Internal fields

        private string _title = "";
        private IReadOnlyList<SelectFileStatusLine> _statusLines = new List<SelectFileStatusLine>();
        /// <summary>
        /// Starting value for CheckBusyUpdate's comparison; it assumes busy until the first check
        /// says otherwise.
        /// </summary>
        private bool _lastAnythingBusy = true;
        #endregion Internal fields
    }

    /// <summary>
    /// Immutable status entry; the page replaces StatusLines as a whole rather than editing lines.
    /// </summary>
    public class SelectFileStatusLine
    {
        public SelectFileStatusLine(string text, bool warning = false)
        {
            Text = text;
            IsWarning = warning;
        }

        public string Text { get; }
        public bool IsWarning { get; }
    }
}
