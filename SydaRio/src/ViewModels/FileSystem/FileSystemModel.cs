using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Threading;
using System.Threading;

namespace SydaRio.ViewModels.FileSystem
{
    /// <summary>
    /// Files system and help as a Model for Controller
    /// 
    /// if file/PLC-System/File-System changed, all Controller must be updated
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    /// <seealso cref="System.IDisposable" />
    public class FileSystemModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Gets or sets the directory roots.
        /// </summary>
        /// <value>
        /// The directory roots.
        /// </value>
        public ObservableCollection<FileObject> DirectoryRoots { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemModel"/> class.
        /// event if files changed, update all Model objects
        /// 
        /// event, if we add new file in DirectoryRoots
        /// </summary>
        public FileSystemModel(
            )
        {
            SelectedItems = new ObservableCollection<FileObject>();
            DirectoryRoots = new ObservableCollection<FileObject>();
            // Only roots are subscribed. FileObject forwards IsSelected from every loaded
            // descendant with the descendant as sender, so selection anywhere in a root tree
            // reaches file_PropertyChanged.
            DirectoryRoots.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (INotifyPropertyChanged root in e.NewItems)
                    {
                        root.PropertyChanged += file_PropertyChanged;
                    }
                }
            };
        }

        /// <summary>
        /// look if directory allows to create new files/folder
        /// </summary>
        /// <param name="inDirectory">target path and folder, where we search on</param>
        /// <returns>true or false</returns>
        public virtual bool CanCreateFolder(FileObject inDirectory)
        {
            // By default no folder can be created. Derived models return true when they support
            // it.
            return false;
        }

        /// <summary>
        /// create folder in selected directory
        /// </summary>
        /// <param name="inDirectory">path and folder for creation</param>
        /// <returns>new file system object</returns>
        public virtual FileObject CreateFolder(FileObject inDirectory)
        {
            // The base model creates nothing and returns null.
            return null;
        }

        /// <summary>
        /// Determines wether the folder can be deleted or not.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <returns>bool</returns>
        public Boolean CanDeleteFolder(FileObject directory)
        {
            return directory.CanDelete;
        }

        /// <summary>
        /// Deletes the folder.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <returns>bool</returns>
        public virtual bool DeleteFolder(FileObject directory)
        {
            // The base model deletes nothing and always reports false.
            return false;
        }

        /// <summary>
        /// Gets the selected files or directories.
        /// </summary>
        public ObservableCollection<FileObject> SelectedItems { get; private set; }

        /// <summary>
        /// Removes all selected folders and files from list
        /// </summary>
        public void RemoveSelection()
        {
            // The list is copied first because each deselection runs file_PropertyChanged, which
            // changes SelectedItems during the loop. Clear then drops anything left over.
            foreach (FileObject file in SelectedItems.ToList())
            {
                file.IsSelected = false;
            }

            SelectedItems.Clear();
        }

        /// <summary>
        /// select object in file system changed
        /// </summary>
        /// <param name="sender">Se=ender</param>
        /// <param name="e">Props</param>
        private void file_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FileObject.IsSelected))
            {
                FileObject file = sender as FileObject;
                if (file.IsSelected)
                {
                    // SelectedItems holds only the topmost selected items. A file is added only
                    // when its parent is not selected, so a selected directory stands for its
                    // whole subtree.
                    if (file.Parent != null ? !file.Parent.IsSelected && !SelectedItems.Contains(file) : !SelectedItems.Contains(file))
                    {
                        SelectedItems.Add(file);
                    }
                }
                if (!file.IsSelected)
                {
                    // Deselecting one item of a selected directory breaks the directory up.
                    // Example: D is selected with children a, b and c. Deselecting b deselects and
                    // removes D, then adds a and c one by one.
                    if (file.Parent != null && file.Parent.IsSelected)
                    {
                        file.Parent.IsSelected = false;
                        SelectedItems.Remove(file.Parent);
                        foreach (FileObject child in file.Parent.Children)
                        {
                            if (child.IsSelected)
                            {
                                if (!SelectedItems.Contains(child))
                                {
                                    SelectedItems.Add(child);
                                }
                            }
                        }
                        OnPropertyChanged(nameof(file.IsSelected));
                    }
                    else
                    {
                        SelectedItems.Remove(file);
                    }
                }
                if (file.IsSelected)
                {
                    if (file.Children.Count > 0)
                    {
                        // The children are now covered by this directory, so they leave the list.
                        // Selecting each child raises its own event, which recurses through loaded
                        // descendants.
                        foreach (FileObject child in file.Children)
                        {
                            if (SelectedItems.Contains(child))
                            {
                                SelectedItems.Remove(child);
                            }
                            child.IsSelected = true;
                            OnPropertyChanged(nameof(child.IsSelected));
                        }
                    }
                }
                else
                {
                    // Children are only cleared when all of them are still selected, which means D
                    // itself was deselected. When D is deselected through b, b is already false,
                    // so a and c keep their selection.
                    if (file.Children.All(x => x.IsSelected))
                    {
                        foreach (FileObject child in file.Children)
                        {
                            child.IsSelected = false;
                            OnPropertyChanged(nameof(child.IsSelected));
                        }
                    }
                }

                // SelectedPath shows the single selected path, "..." for several selected items,
                // and an empty string when nothing is selected.
                if (SelectedItems.Count == 1)
                {
                    SelectedPath = SelectedItems[0].Path.Path;
                }
                else if (SelectedItems.Count > 0)
                {
                    SelectedPath = "...";
                }
                else if (SelectedItems.Count < 1)
                {
                    SelectedPath = "";
                }
            }
        }

        private string _selectedPath;
        /// <summary>
        /// selected path for controller form view
        /// </summary>
        public string SelectedPath
        {
            get
            {
                return _selectedPath;
            }
            set
            {
                if (_selectedPath != value)
                {
                    _selectedPath = value;
                    OnPropertyChanged(nameof(SelectedPath));
                }
            }
        }

        private string _linkText = "";
        /// <summary>
        /// not used here
        /// </summary>
        public string LinkText
        {
            get => _linkText;
            set
            {
                if (_linkText != value)
                {
                    _linkText = value;
                    OnPropertyChanged(nameof(LinkText));
                }
            }
        }

        private bool _isBusy;
        /// <summary>
        /// is PLC busy
        /// </summary>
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

        private bool _isSerial;
        /// <summary>
        /// is connection to PLC with USB-Serial-COM
        /// </summary>
        public bool IsSerial
        {
            get => _isSerial;
            set
            {
                if (_isSerial != value)
                {
                    _isSerial = value;
                }
            }
        }

        private bool _hasError;

        /// <summary>
        /// PLC has error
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

        private bool _isRefreshButtonVisible;

        /// <summary>
        /// update button as visible
        /// </summary>
        public bool IsRefreshButtonVisible
        {
            get => _isRefreshButtonVisible;
            set
            {
                if (_isRefreshButtonVisible != value)
                {
                    _isRefreshButtonVisible = value;
                    OnPropertyChanged(nameof(IsRefreshButtonVisible));
                }
            }
        }

        private string _errorText;

        /// <summary>
        /// Get or Set text for error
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
        /// Called when [property changed].
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// get PLC Info for busy check or serial
        /// </summary>
        /// <returns>bool for success</returns>
        public virtual bool AddRoots()
        {
            // The base model adds no roots and reports failure.
            return false;
        }

        /// <summary>
        /// try to get UI Thread
        /// </summary>
        /// <value>
        /// The dispatcher.
        /// </value>
        public static Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// All operations that should run on the UI-thread are wrapped in this method.
        /// Those actions are wrapped in the Dispatcher, when they are executed by another
        /// thread. They are executed directlry if they are already in the UI-thread.
        /// </summary>
        /// <param name="action">The action.</param>
        public static void DoDispatched(Action action)
        {
            // get dispatcher from file system model
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                // Invoke is synchronous at DataBind priority. Dispatcher must be assigned before
                // the first call because its Thread is read here.
                Dispatcher.Invoke(action, DispatcherPriority.DataBind);
            }
            else
            {
                action.Invoke();
            }
        }

        /// <summary>
        /// Raises the <see cref="E:PropertyChanged" /> event.
        /// </summary>
        /// <param name="e">The <see cref="PropertyChangedEventArgs" /> instance containing the event data.</param>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
