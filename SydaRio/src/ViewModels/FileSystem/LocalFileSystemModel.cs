/*
 * Gives the local file browser a single tree root that wraps ShellFolder.Root, and creates and
 * deletes folders on disk. Every node it creates carries the model's suffix filter, so
 * ReadContents filters the same way throughout the tree. After a successful disk change, the
 * parent's Children list is updated to match, so the tree stays in step without being read again.
 */
using System.IO;
using System.Linq;
using SydaRio.Properties;

namespace SydaRio.ViewModels.FileSystem
{
    public class LocalFileSystemModel : FileSystemModel
    {
        private readonly string _fileFilter;
        public LocalFileSystemModel() : this(null) { }
        public LocalFileSystemModel(string fileFilter)
        {
            _fileFilter = fileFilter;
            IsRefreshButtonVisible = true;
            DirectoryRoots.Add(new LocalFileObject(ShellFolder.Root, null, _fileFilter));
        }

        public static FileObject CreateRoot(string root, string path)
        {
            // A relative path is resolved against root and kept as the relative part. An absolute
            // directory gets an empty relative part, and an absolute file gets its file name.
            var isAbsolute = Path.IsPathRooted(path);
            var absPath = isAbsolute ? path : Path.Combine(root, path);

            if (Directory.Exists(absPath))
                return new LocalFileObject(absPath, isAbsolute ? "" : path, true);
            return new LocalFileObject(absPath, isAbsolute ? Path.GetFileName(path) : path, false);
        }

        public override bool CanCreateFolder(FileObject inDirectory)
        {
            var localInDirectory = inDirectory as LocalFileObject;
            if (localInDirectory == null || localInDirectory.IsDirectory == false)
                return false;

            // Shell locations with no directory on disk cannot hold new folders.
            return localInDirectory.IsPhysicalDirectory;
        }

        public override FileObject CreateFolder(FileObject inDirectory)
        {
            var localInDirectory = inDirectory as LocalFileObject;
            if (localInDirectory == null || localInDirectory.IsDirectory == false)
                return null;

            // Names are checked against the loaded Children only: first the base name, then the
            // base name followed by (1) up to (999). When all of these are taken, null is
            // returned.
            string folderName = Resources.FileSystemModel_NewFolder;
            var i = 1;
            while (inDirectory.Children.Any(x => x.Name == folderName))
            {
                folderName = string.Format("{0}({1})", Resources.FileSystemModel_NewFolder, i++);
                if (i > 1000)
                    return null;
            }
            try
            {
                // The node is added to Children only after the directory exists on disk; any
                // failure returns null.
                Directory.CreateDirectory(inDirectory.Path.Append(folderName).Path);
                var result = new LocalFileObject(localInDirectory, folderName, true, _fileFilter);
                localInDirectory.Children.Add(result);
                return result;
            }
            catch
            {
            }
            return null;
        }

        public override bool DeleteFolder(FileObject directory)
        {
            var localDir = directory as LocalFileObject;
            if (localDir == null || localDir.IsDirectory == false)
                return false;

            try
            {
                // Deletes recursively, then removes the node from its parent; any exception yields
                // false.
                Directory.Delete(localDir.Path.Path, true);
                localDir.Parent.Children.Remove(localDir);
                return true;
            }
            catch { return false; }
        }
    }
}
