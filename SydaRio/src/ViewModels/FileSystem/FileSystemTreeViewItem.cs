using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaRio.Properties;

namespace SydaRio.ViewModels.FileSystem
{
    /// <summary>
    /// TreeViewItem for Control
    /// also handles the iCon
    /// and if file is a directory, the sub directories and files
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    public class FileSystemTreeViewItem : INotifyPropertyChanged
    {
        /// <summary>
        ///  Init TreeView with real and visible directories or plc/local File-System
        /// </summary>
        /// <param name="file">file for view</param>
        /// <param name="isMultiselect">Multiselect enabled</param>
        /// <param name="displayDirectories">filter for directories only</param>
        public FileSystemTreeViewItem(FileObject file, bool isMultiselect, bool displayDirectories)
        {
            if (file != null)
            {
                IsMultiselect = isMultiselect;
                DisplayOnlyDirectories = displayDirectories;

                File = file;
                // An unknown directory state counts as a directory. The dummy child makes the tree
                // show an expander, and the real children are read on first expansion.
                if (file.IsDirectory ?? true)
                {
                    Children.Add(Dummy);
                    // Later additions and removals in the FileObject are mirrored into Children by
                    // Files_CollectionChanged.
                    file.Children.CollectionChanged += Files_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// Bool object for falg the object as a Multi-Selection one.
        /// </summary>
        public Boolean IsMultiselect { get; set; }

        /// <summary>
        /// gets or sets a value indicating whether [display only directories].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [display only directories]; otherwise, <c>false</c>.
        /// </value>
        public bool DisplayOnlyDirectories { get; set; }

        private bool _hasError;

        /// <summary>
        ///   Set or Get object has a error or not
        /// </summary>
        public bool HasError
        {
            get => _hasError;
            set
            {
                if (_hasError != value)
                {
                    _hasError = value;
                    OnPropertyChanged(nameof(HasError));
                }
            }
        }

        private string _errorText = "";

        /// <summary>
        ///   Set or Get text for error
        /// </summary>
        public string ErrorText
        {
            get => _errorText;
            set
            {
                if (_errorText != value)
                {
                    _errorText = value;
                    OnPropertyChanged(nameof(ErrorText));
                }
            }
        }

        /// <summary>
        ///   Determines wether the element is currently in renaming mode.
        /// </summary>
        public Boolean IsEditing { get; private set; }

        /// <summary>
        ///   Gets a value indicating whether this instance can be renamed.
        /// </summary>
        public Boolean CanRename
        {
            get
            {
                // Only directories can be renamed. Files and items whose directory state is
                // unknown always return false.
                if (File != null && File.IsDirectory == true)
                {
                    return File.CanRename;
                }

                return false;
            }
        }

        /// <summary>
        ///   Gets a value indicating whether this instance can be deleted.
        /// </summary>
        public Boolean CanDelete
        {
            get
            {
                // Only directories can be deleted. Files and items whose directory state is
                // unknown always return false.
                if (File != null && File.IsDirectory == true)
                {
                    return File.CanDelete;
                }

                return false;
            }
        }

        /// <summary>
        ///   Gets or sets the target file name when running in rename mode
        /// </summary>
        public String Name
        {
            get => File?.Name;
            set
            {
                // Setting the same name does nothing and leaves edit mode on.
                if (File != null && File.Name != value)
                {
                    File.Rename(value);
                    IsEditing = false;
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(IsEditing));
                }
            }
        }

        /// <summary>
        ///   Usually called by the file list when LeftClick is pressed
        /// </summary>
        public void StartRenaming()
        {
            if (!IsEditing)
            {
                IsEditing = true;
                OnPropertyChanged(nameof(IsEditing));
            }
        }

        /// <summary>
        ///   Cancels the current renaming
        /// </summary>
        public void CancelRenaming()
        {
            if (IsEditing)
            {
                IsEditing = false;
                OnPropertyChanged(nameof(IsEditing));
                // Name is raised so a binding that holds the edited text goes back to File.Name.
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has no error.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has no error; otherwise, <c>false</c>.
        /// </value>
        public bool HasNoError => !HasError;

        private ImageSource _iconSource;

        /// <summary>
        /// Gets the icon source.
        /// </summary>
        /// <value>
        /// The icon source.
        /// </value>
        public ImageSource IconSource
        {
            get
            {
                // Once resolved, the icon is cached for the item's lifetime.
                if (_iconSource == null)
                {
                    // Resolve icon for Item
                    if (File is LocalFileObject && !File.IsRoot)
                    {
                        _iconSource = IconReader.GetFileIcon(File);
                    }
                    else if (File is LocalFileObject && File.IsRoot)
                    {
                        // Root drive icons are loaded on a background task. Freeze lets the bitmap
                        // be used from the UI thread. IconSource stays null until the task raises
                        // the change.
                        Task.Factory.StartNew(() =>
                        {
                            BitmapSource retVal = IconReader.GetFileIcon(File);
                            retVal.Freeze();
                            _iconSource = retVal;
                            DoDispatched(() => OnPropertyChanged(nameof(IconSource)));
                        });
                    }
                    else if (File != null)
                    {
                        // Device items get the generic folder or file icon, not one read from
                        // disk.
                        _iconSource = File.IsDirectory == true ? IconReader.GetFolderIcon() : IconReader.GetFileIcon();
                    }
                }
                return _iconSource;
            }
        }

        private string _diskInfoText = "";

        /// <summary>
        /// Gets or sets the disk information text.
        /// </summary>
        /// <value>
        /// The disk information text.
        /// </value>
        public string DiskInfoText
        {
            get => _diskInfoText;
            set
            {
                if (_diskInfoText != value)
                {
                    _diskInfoText = value;

                    OnPropertyChanged(nameof(DiskInfoText));
                }
            }
        }

        /// <summary>
        /// Gets the file.
        /// </summary>
        /// <value>
        /// The file.
        /// </value>
        public FileObject File { get; private set; }

        /// <summary>
        /// list all sub-directories
        /// </summary>
        public ObservableCollection<FileSystemTreeViewItem> Children
        {
            get
            {
                if (File != null && _children == null)
                {
                    // Children is built lazily from the current FileObject children, added after
                    // the handler below. Each added item is subscribed for forwarding.
                    // Items without a file, such as the dummy, and files when only directories are
                    // shown, stay out of FilteredChildren.
                    _children = new ObservableCollection<FileSystemTreeViewItem>();

                    _filteredChildren = new ObservableCollection<FileSystemTreeViewItem>();
                    _children.CollectionChanged += (s, e) =>
                    {
                        if (e.Action == NotifyCollectionChangedAction.Add)
                        {
                            foreach (FileSystemTreeViewItem t in e.NewItems)
                            {
                                t.PropertyChanged += item_PropertyChanged;
                                if (t.File != null)
                                {
                                    if (DisplayOnlyDirectories && t.File.IsDirectory == false)
                                    {
                                        continue;
                                    }

                                    _filteredChildren.Add(t);
                                }
                            }
                        }
                        else if (e.Action == NotifyCollectionChangedAction.Remove)
                        {
                            foreach (FileSystemTreeViewItem t in e.OldItems)
                            {
                                t.PropertyChanged -= item_PropertyChanged;
                                _filteredChildren.Remove(t);
                            }
                        }
                    };
                    foreach (FileObject f in File.Children)
                    {
                        _children.Add(new FileSystemTreeViewItem(f, IsMultiselect, DisplayOnlyDirectories));
                    }
                }
                return _children;
            }
        }

        private ObservableCollection<FileSystemTreeViewItem> _filteredChildren;

        /// <summary>
        /// Gets the filtered files.
        /// </summary>
        /// <value>
        /// The filtered files.
        /// </value>
        public ObservableCollection<FileSystemTreeViewItem> FilteredChildren
        {
            get
            {
                return _filteredChildren;
            }
        }

        private ObservableCollection<FileSystemTreeViewItem> _children;
        
        private bool _isSelected;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        private bool _isSelectedInList;

        /// <summary>
        /// list file/folder selected?
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is selected in list; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelectedInList
        {
            get => _isSelectedInList;
            set
            {
                if (_isSelectedInList != value)
                {
                    _isSelectedInList = value;
                    OnPropertyChanged(nameof(IsSelectedInList));
                }
            }
        }

        private bool _isBusy;
        private bool _isFinished;

        /// <summary>
        /// busy or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is busy; otherwise, <c>false</c>.
        /// </value>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }

        /// <summary>
        /// is busy or som child is busy?
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is this or child busy]; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsThisOrChildBusy
        {
            get
            {
                if (IsBusy)
                {
                    return true;
                }

                // Only loaded children are checked. An unexpanded subtree counts as not busy.
                if (_children != null)
                {
                    return _children.Any(c => c.IsThisOrChildBusy);
                }

                return false;
            }
        }

        private bool _isExpanded;

        /// <summary>
        /// A new child/directory must be expanded for intern use
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is expanded; otherwise, <c>false</c>.
        /// </value>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    if (_isExpanded)
                    {
                        DoExpansion();
                    }
                    OnPropertyChanged(nameof(IsExpanded));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is finished.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is finished; otherwise, <c>false</c>.
        /// </value>
        public bool IsFinished
        {
            get => _isFinished;

            private set
            {
                if (_isFinished != value)
                {
                    _isFinished = value;
                    OnPropertyChanged(nameof(IsFinished));
                }
            }
        }

        /// <summary>
        /// gats the childs for Tree view
        /// </summary>
        public void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsBusy))
            {
                OnPropertyChanged(sender, e.PropertyName);
            }
            else if (e.PropertyName == nameof(IsSelected) ||
                e.PropertyName == nameof(IsSelectedInList))
            {
                OnPropertyChanged(sender, e.PropertyName);
            }
            else if (e.PropertyName == nameof(Name))
            {
                OnPropertyChanged(sender, nameof(Name));
            }
        }

        /// <summary>
        /// Does the expansion.
        /// </summary>
        public void DoExpansion()
        {
            // This reaches _children directly. It relies on the constructor having built the
            // collection when it added the dummy, which only happens for a non-null file that may
            // be a directory.
            if (File.IsDirectory ?? true)
            {
                bool mustRead = false;
                DoDispatched(() =>
                {
                    // DoDispatched runs synchronously, so mustRead is already set when it is
                    // tested below. In multiselect mode, the dummy is removed only while it is the
                    // only entry. Otherwise the dummy alone is removed. Either way, a
                    // second expansion reads nothing.
                    if (_children.Count == 1 && _children[0] == Dummy &&
                        IsMultiselect)
                    {
                        _children.Remove(Dummy);
                        mustRead = true;
                    }
                    else if (!IsMultiselect)
                    {
                        if (_children.Contains(Dummy))
                        {
                            _children.Remove(Dummy);
                            mustRead = true;
                        }
                    }
                });
                if (mustRead)
                {
                    IsBusy = true;
                    // The contents are read on a pool thread so the UI stays responsive. A failure
                    // marks this item as failed and unselected instead of throwing.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            File.ReadContents();
                        }
                        catch (Exception)
                        {
                            // Error
                            ErrorText = Resources.FileSystem_Controller_Error;
                            HasError = true;
                            IsSelected = false;
                        }
                        // IsBusy is cleared on the UI thread, which ends the wait loop in
                        // FindItemForPath. If this item's file was already selected, the newly
                        // loaded children are marked selected in both the view item and the
                        // FileObject.
                        DoDispatched(() =>
                        {
                            IsBusy = false;
                            IsFinished = true;
                            if (File.IsSelected && File.Children != null && File.Children.Count > 0)
                            {
                                if (IsMultiselect && !string.IsNullOrEmpty(File.Name))
                                {
                                    foreach (FileObject child in File.Children)
                                    {
                                        FileSystemTreeViewItem childItem = FindItemForPath(child.Path.Path);
                                        if (childItem != null)
                                        {
                                            childItem.IsSelected = true;
                                            childItem.File.IsSelected = true;
                                            OnPropertyChanged(nameof(IsSelected));
                                        }
                                    }
                                }
                            }
                        });
                    });
                }
            }
        }

        /// <summary>
        /// find a object in File system tree for path
        /// </summary>
        /// <param name="path">path for the FileObject</param>
        /// <returns>FileSystemTreeViewItem</returns>
        public FileSystemTreeViewItem FindItemForPath(string path)
        {
            bool isVirtualRoot = File is LocalFileObject localFile && localFile.IsVirtualDirectory && localFile.IsRoot;

            // A null path is only accepted by a virtual root, which then returns itself. Every
            // other item needs a non-null path.
            if (path == null && File is LocalFileObject f && f.IsVirtualDirectory && f.IsRoot)
            {
                return this;
            }

            // For devices whose separator is not a backslash, leading and trailing forward slashes
            // are dropped so the path compares against FilePath values.
            if (File.Path.Separator != "\\")
            {
                path = path.Trim(System.IO.Path.AltDirectorySeparatorChar);
            }

            // This prunes subtrees whose path does not contain the searched path. A virtual root
            // skips the check because every path lies below it.
            if (!isVirtualRoot && !File.Path.Contains(path))
            {
                return null;
            }

            if (isVirtualRoot || !File.Path.Equals(File.Path.CreateNew(path)))
            {
                // Setting IsExpanded only calls DoExpansion when the value changes. The explicit
                // call covers an item that is already expanded. When the dummy is already gone,
                // the second call reads nothing.
                IsExpanded = true;
                DoExpansion();

                // This waits for the background read started by DoExpansion. On the UI thread, the
                // empty Background-priority Invoke lets the pending DataBind-priority callback
                // that clears IsBusy run. Without it, the loop would never end.
                while (IsBusy)
                {
                    Thread.Sleep(10);
                    FileSystemModel.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                }

                foreach (FileSystemTreeViewItem child in Children)
                {
                    // Each level forwards child events with the child as sender, so a listener on
                    // any ancestor sees changes from every loaded item beneath it. The search
                    // relies on this to walk down level by level.
                    FileSystemTreeViewItem match = child.FindItemForPath(path);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }
            else
            {
                // The searched item is found. It is collapsed and returned without loading its
                // children.
                IsExpanded = false;
                return this;
            }
            return null;
        }

        /// <summary>
        /// This is one shared placeholder for every unloaded directory. It has no file, so it never
        /// gets children or a filtered entry.
        /// </summary>
        private static FileSystemTreeViewItem Dummy = new FileSystemTreeViewItem(null, false, false); // Dummy Item

        /// <summary>
        /// use the UI thread for files
        ///  get dispatcher from <see cref="FileSystemModel.Dispatcher "/>
        /// </summary>
        /// <param name="action">Action in UI thread</param>
        public static void DoDispatched(Action action)
        {
            // get dispatcher from file system model
            if (FileSystemModel.Dispatcher.Thread != Thread.CurrentThread)
            {
                // Invoke blocks until the action has run. Callers may rely on its effects right
                // after the call. FileSystemModel.Dispatcher must be set before this is first
                // used.
                FileSystemModel.Dispatcher.Invoke(action, System.Windows.Threading.DispatcherPriority.DataBind);
            }
            else
            {
                action.Invoke();
            }
        }

        /// <summary>
        /// action when the file system has changed
        /// </summary>
        /// <param name="sender">source</param>
        /// <param name="e">arguments</param>
        private void Files_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are mirrored. Other actions leave Children unchanged.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                DoDispatched(() =>
                {
                    foreach (FileObject item in e.NewItems.Cast<FileObject>())
                    {
                        Children.Add(new FileSystemTreeViewItem(item, IsMultiselect, DisplayOnlyDirectories));
                    }
                });
            }
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                DoDispatched(() =>
                {
                    foreach (FileObject item in e.OldItems.Cast<FileObject>())
                    {
                        // The view item is matched by FileObject reference. A file without a view
                        // item is ignored.
                        FileSystemTreeViewItem childItem = Children.OfType<FileSystemTreeViewItem>().FirstOrDefault(
                            x => x.File == item);
                        if (childItem != null)
                        {
                            Children.Remove(childItem);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// event handler for item change in the tree
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected void OnPropertyChanged(String propertyName)
        {
            OnPropertyChanged(this, propertyName);
        }

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnPropertyChanged(object sender, String propertyName)
        {
            // The sender is passed through, so forwarded events keep the item that actually
            // changed.
            if (PropertyChanged != null)
            {
                PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
