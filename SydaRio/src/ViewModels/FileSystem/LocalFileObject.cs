/*
 * Represents one node of the local file tree, backed either by a plain path or by a ShellFolder
 * for shell locations. ReadContents fills Children from the shell folder when that folder has no
 * directory on disk. Otherwise it fills them from directory listings, filtered by the
 * semicolon-separated suffix list that each parent passes to its children. Path, DisplayName and
 * Pidl use the shell folder when one is present, and renaming is limited to plain directories.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Permissions;

namespace SydaRio.ViewModels.FileSystem
{
    public class LocalFileObject : FileObject
    {
        private readonly ShellFolder _shellFolder;
        private readonly string _fileFilter;

        /// <summary>
        /// The node name is the whole path for a drive root such as "C:\" and only the last segment
        /// otherwise, so children built from full paths in ReadContents still get short names.
        /// </summary>
        public LocalFileObject(LocalFileObject parent, string path, bool? isDirectory, string fileFilter) : base(parent, System.IO.Path.GetPathRoot(path) == path ? path : System.IO.Path.GetFileName(path), isDirectory)
        {
            _fileFilter = fileFilter;
        }

        public LocalFileObject(string absolutePath, string relativePath, bool? isDirectory) : base(absolutePath, relativePath, isDirectory) { }

        public LocalFileObject(string absolutePath, bool? isDirectory) : base(absolutePath, "", isDirectory) { }

        /// <summary>
        /// Shell-backed nodes are always directories. A drive root keeps its full path as Name, and
        /// if GetPathRoot throws ArgumentException on the parsing name, the file-name form stays.
        /// </summary>
        public LocalFileObject(ShellFolder shellFolder, LocalFileObject parent, string fileFilter) : base(parent, new LocalFilePath(shellFolder.AbsolutePath).GetFileName(), true)
        {
            _fileFilter = fileFilter;
            try
            {
                if (System.IO.Path.GetPathRoot(shellFolder.AbsolutePath) == shellFolder.AbsolutePath)
                    Name = shellFolder.AbsolutePath;
            }
            catch (ArgumentException) { }

            _shellFolder = shellFolder;
        }

        public IntPtr Pidl
        {
            get
            {
                if (_shellFolder == null)
                    return IntPtr.Zero;
                return _shellFolder.Pidl;
            }
        }

        public override FilePath Path
        {
            get
            {
                // A shell-backed node reports the shell folder's parsing path instead of the path
                // composed from its parents.
                if (IsVirtualDirectory)
                    return new LocalFilePath(_shellFolder.AbsolutePath);
                return base.Path;
            }
        }

        public override string DisplayName
        {
            get { return _shellFolder == null ? base.DisplayName : _shellFolder.DisplayName; }
        }

        public override void ReadContents()
        {
            try
            {
                // Children are cleared first, and any exception ends the listing silently, keeping
                // the entries added before it.
                Children.Clear();
                if (IsVirtualDirectory && !IsPhysicalDirectory)
                {
                    foreach (var c in _shellFolder.GetChildren().Select(x => new LocalFileObject(x, this, _fileFilter)))
                        Children.Add(c);
                    return;
                }

                // Subdirectories come first, ordered by name and never filtered; files follow,
                // ordered by full path.
                foreach (var c in Directory.GetDirectories(Path.Path).Select(s => new LocalFileObject(this, s, true, _fileFilter)).OrderBy(x => x.Name))
                    Children.Add(c);

                var files = Directory.EnumerateFiles(Path.Path);
                if (_fileFilter != null)
                {
                    // With a filter of ".txt;.csv" a file is kept when its path ends with either
                    // suffix; the test is case-sensitive.
                    var suffixes = _fileFilter.Split(';');
                    files = files.Where(path => suffixes.Any(path.EndsWith));
                }
                foreach (var f in files.OrderBy(x => x))
                    Children.Add(new LocalFileObject(this, System.IO.Path.GetFileName(f), false, _fileFilter));
            }
            catch (Exception)
            {
            }
        }

        public override FileObject CreateChild(string path, bool? isDirectory)
        {
            // A child with exactly the same name is reused. Its IsDirectory takes the given value,
            // else keeps its own, else defaults to true.
            var existing = Children.FirstOrDefault(x => x.Name == path);
            if (existing != null)
            {
                existing.IsDirectory = isDirectory ?? existing.IsDirectory ?? true;
                return existing;
            }
            var lfo = new LocalFileObject(this, path, isDirectory, _fileFilter);
            Children.Add(lfo);
            return lfo;
        }

        public override void Rename(string newName)
        {
            if (newName == Name)
                return;
            // Only directories are renamed. A failed move leaves Name unchanged and raises no
            // notification.
            if (IsDirectory == true)
                try
                {
                    Directory.Move(Path.Path, Parent.Path.Append(newName).Path);
                    Name = newName;
                    OnPropertyChanged(this, "Name");
                    OnPropertyChanged(this, "DisplayName");
                }
                catch { }
        }


        /// <summary>
        /// IsVirtualDirectory means a shell folder exists, and IsPhysicalDirectory is true whenever
        /// none exists, so this reduces to a directory without a shell folder; CanDelete below
        /// works the same way.
        /// </summary>
        public override bool CanRename { get { return IsDirectory == true && IsPhysicalDirectory && !IsVirtualDirectory; } }


        public override bool CanDelete { get { return IsDirectory == true && IsPhysicalDirectory && !IsVirtualDirectory; } }

        /// <summary>
        /// True for nodes without a shell folder, and for shell folders whose parsing path is an
        /// existing directory.
        /// </summary>
        public bool IsPhysicalDirectory { get { return _shellFolder == null || Directory.Exists(_shellFolder.AbsolutePath); } }

        public bool IsVirtualDirectory { get { return _shellFolder != null; } }
    }
}
