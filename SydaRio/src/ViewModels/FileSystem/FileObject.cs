using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;

namespace SydaRio.ViewModels.FileSystem
{
    /// <summary>
    /// Verzeichnis Element
    /// </summary>
    ///
    public abstract class FileObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Reads the contents.
        /// </summary>
        public abstract void ReadContents();

        /// <summary>
        /// Creates the child.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="isDirectory">if set to <c>true</c> [is directory].</param>
        /// <returns>adds..</returns>
        public abstract FileObject CreateChild(
            String path,
            Boolean? isDirectory
            );

        /// <summary>
        /// Initializes a new instance of the <see cref="FileObject"/> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="name">The name.</param>
        /// <param name="isDirectory">if set to <c>true</c> [is directory].</param>
        public FileObject(FileObject parent, string name, bool? isDirectory)
        {
            Parent = parent;
            Name = name;
            IsDirectory = isDirectory;
            Init();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileObject"/> class.
        /// </summary>
        /// <param name="absolutePath">The absolute path.</param>
        /// <param name="relativePath">The relative path.</param>
        /// <param name="isDirectory">if set to <c>true</c> [is directory].</param>
        public FileObject(string absolutePath, string relativePath, bool? isDirectory) : this(new LocalFilePath(absolutePath), new LocalFilePath(relativePath), isDirectory)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileObject"/> class.
        /// </summary>
        /// <param name="absolutePath">The absolute path.</param>
        /// <param name="relativePath">The relative path.</param>
        /// <param name="isDirectory">if set to <c>true</c> [is directory].</param>
        public FileObject(
            FilePath absolutePath,
            FilePath relativePath,
            Boolean? isDirectory
            )
        {
            _absolutePath = absolutePath;
            _relativePath = relativePath;
            // The relative path supplies the name when present, otherwise the absolute path does.
            // When neither yields a file name, the whole absolute path becomes the name.
            Name = FilePath.IsNullOrEmpty(relativePath) ? absolutePath.GetFileName() : relativePath.GetFileName();
            if (string.IsNullOrEmpty(Name))
            {
                Name = absolutePath.Path;
            }
            IsDirectory = isDirectory;
            Init();
        }

        private FilePath _relativePath;
        private FilePath _absolutePath;

        /// <summary>
        /// initialize tv item
        /// </summary>
        private void Init()
        {
            Children = new ObservableCollection<FileObject>();
            Children.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    // Children forward IsSelected with themselves as sender. The event bubbles
                    // through every ancestor up to the model that subscribed the root.
                    foreach (INotifyPropertyChanged child in e.NewItems)
                    {
                        child.PropertyChanged += child_PropertyChanged;
                    }
                }
            };
        }

        /// <summary>
        /// gets the files from Tree view
        /// </summary>
        /// <param name="sender">source</param>
        /// <param name="e">arguments</param>
        private void child_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsSelected))
            {
                OnPropertyChanged(sender, e.PropertyName);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can be renamed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can be renamed; otherwise, <c>false</c>.
        /// </value>
        public virtual bool CanRename => false;

        /// <summary>
        /// Renames the specified new name.
        /// </summary>
        /// <param name="newName">The new name.</param>
        public virtual void Rename(string newName) { }

        /// <summary>
        /// Gets a value indicating whether this instance can be deleted.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can be deleted; otherwise, <c>false</c>.
        /// </value>
        public virtual bool CanDelete => false;

        /// <summary>
        /// Gets the children.
        /// </summary>
        /// <value>
        /// The children.
        /// </value>
        public ObservableCollection<FileObject> Children { get; private set; }

        /// <summary>
        /// Determines whether this instance [can set directory] the specified dir.
        /// </summary>
        /// <param name="dir">The dir.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can set directory] the specified dir; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool CanSetDirectory(string dir)
        {
            // The base allows any directory. Derived types may restrict it.
            return true;
        }

        /// <summary>
        /// Gets the absolute path of the file.
        /// </summary>
        public virtual FilePath Path
        {
            get
            {
                // An explicit absolute path wins. Otherwise the path is built from the parent
                // chain, and a parentless item uses its name as a local path.
                if (!FilePath.IsNullOrEmpty(_absolutePath))
                {
                    return _absolutePath;
                }
                if (Parent == null || Parent.Path == null)
                {
                    return new LocalFilePath(Name);
                }
                else
                {
                    return Parent.Path.Append(Name);
                }
            }
        }

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>
        /// The size.
        /// </value>
        public Int64? Size { get; set; }

        /// <summary>
        /// Gets the relative path of the file. This is the absolute path without a common prefix.
        /// Only applicable for selected files, the value will be null for unselected files.
        /// </summary>
        public virtual FilePath RelativePath
        {
            get
            {
                if (!FilePath.IsNullOrEmpty(_relativePath))
                {
                    return _relativePath;
                }
                if (Parent == null)
                {
                    return Path;
                }
                else if (!Parent.IsRoot)
                {
                    FileObject root = this;
                    // This walks up to the topmost ancestor in a run of selected parents. Example:
                    // under an unselected root with A and its child B selected, file f in B stops
                    // at A, and its path is taken relative to A.
                    while (root.Parent != null
                           && root.Parent.IsSelected
                    )
                    {
                        root = root.Parent;
                    }
                    // When the parent is not selected, the item itself is the selection root, and
                    // only its file name is used.
                    return (root != this)
                        ? Path.SubtractRoot(root.Path)
                        : root.Path.CreateNew(root.Path.GetFileName());
                }

                // Items directly under a root use just their name.
                return Path.CreateNew(Name);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is selected root.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is selected root; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelectedRoot
        {
            get
            {
                if (Parent == null)
                {
                    return IsSelected;
                }
                FileObject root = this;
                // True when no selected parent is above this item. This also holds for an
                // unselected item whose parent is unselected. For a root it equals IsSelected.
                while (root.Parent != null
                       && root.Parent.IsSelected
                )
                {
                    root = root.Parent;
                }
                return (root == this);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is root.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is root; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsRoot => (Parent == null);

        /// <summary>
        /// Gets a value indicating whether this instance is directory.
        /// Set to null if the property is unknown. In that case IsDirectory has to be read before
        /// proceeding with a file operation. This is useful for handling .lnk files.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is directory; otherwise, <c>false</c>.
        /// </value>
        public bool? IsDirectory { get; set; }

        /// <summary>
        /// Gets the parent directory element.
        /// </summary>
        /// <value>
        /// The parent.
        /// </value>
        public FileObject Parent { get; protected set; }

        /// <summary>
        /// Gets or sets the name of this directory element.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public String Name { get; set; }

        /// <summary>
        /// Gets the name of the displayed.
        /// </summary>
        /// <value>
        /// The name of the displayed.
        /// </value>
        public virtual string DisplayName => Name;

        private bool? _isSelected;
        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get
            {
                if (!_isSelected.HasValue)
                {
                    // An item never set explicitly inherits its parent's selection on first read,
                    // and keeps that value afterwards. A root with no explicit value is
                    // unselected.
                    _isSelected = (Parent != null) && Parent.IsSelected;
                }

                return _isSelected.Value;
            }

            set
            {
                // A first explicit set always raises the event, even when it matches the inherited
                // value, because null differs from true and false.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(this, nameof(IsSelected));
                }
            }
        }


        #region INotifyPropertyChanged Member

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="E:PropertyChanged"/> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnPropertyChanged(object sender, String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        /// <summary>
        /// Gets the remote path.
        /// prepare a remote path for AutoProgrammer
        /// </summary>
        /// <param name="targetDirectory">The target directory.</param>
        /// <returns>Remote File-Path</returns>
        public FilePath GetRemotePath(string targetDirectory)
        {
            // Drive placeholders become drive roots, for example "{$DriveA}prog\x.nc" becomes
            // "A:\prog\x.nc". Leading backslashes are trimmed so the relative part does not start
            // with a separator when it is appended under targetDirectory.
            RemoteFilePath dest = new LocalFilePath(
                RelativePath.Path
                    .Replace("{$DriveA}", "A:\\")
                    .Replace("{$DriveS}", "S:\\")
                    .TrimStart('\\')
                ).ToRemote();
            return new RemoteFilePath(targetDirectory)
                .Append(dest);
        }

        /// <summary>
        /// Removes the name of the file.
        /// </summary>
        public void RemoveFileName()
        {
            // Only roots that are or may be files are changed. The absolute path is
            // shortened to its directory, or, without one, the name is replaced by the directory
            // of Path.
            if (IsRoot)
            {
                if (IsDirectory != true)
                {
                    if (_absolutePath != null)
                    {
                        _absolutePath = _absolutePath.GetDirectory();
                    }
                    else
                    {
                        Name = Path.GetDirectory().ToString();
                    }
                }
            }
        }
    }
}
