using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// A configuration file (.cfg) with the files it names next to it, or a package (.wupload,
    /// .appload): a zip with the configuration (a .cfg at its root) and the files it names.
    /// File names are relative to the package; a name not found in the zip is looked up next to
    /// the package.
    /// </summary>
    public class Package
    {
        /// <summary>
        /// Zip entry names (with '/') and their sizes; directories have none.
        /// </summary>
        private readonly Dictionary<string, long?> _zipEntries = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An empty configuration that belongs to no file.
        /// </summary>
        public Package()
        {
            Configuration = new File();
        }

        public File Configuration { get; private set; }
        public string Path { get; private set; }
        public bool IsZip { get; private set; }

        /// <summary>
        /// Null when the file is neither a configuration nor a zip holding one.
        /// </summary>
        public static Package Load(string path)
        {
            var package = new Package { Path = path };
            if (ZipFile.IsZipFile(path))
            {
                package.IsZip = true;
                package.Configuration = null;
                using (var zip = ZipFile.Read(path))
                {
                    foreach (var entry in zip)
                    {
                        var name = Normalize(entry.FileName);
                        package._zipEntries[name] = entry.IsDirectory ? (long?)null : entry.UncompressedSize;
                        // Parent folders of a file count as directories even without their own entry.
                        for (var i = name.LastIndexOf('/'); i > 0; i = name.LastIndexOf('/', i - 1))
                        {
                            if (!package._zipEntries.ContainsKey(name.Substring(0, i)))
                                package._zipEntries[name.Substring(0, i)] = null;
                        }
                    }

                    foreach (var entry in zip.Where(x => !x.IsDirectory && !Normalize(x.FileName).Contains('/') && x.FileName.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)))
                    {
                        using (var stream = new MemoryStream())
                        {
                            entry.Extract(stream);
                            stream.Position = 0;
                            package.Configuration = File.Load(new StreamReader(stream));
                        }
                        if (package.Configuration != null)
                            break;
                    }
                }
            }
            else
            {
                using (var reader = new StreamReader(path))
                    package.Configuration = File.Load(reader);
            }
            return package.Configuration != null ? package : null;
        }

        public bool ContainsInZip(string path)
        {
            return IsZip && !string.IsNullOrEmpty(path) && _zipEntries.ContainsKey(Normalize(path));
        }

        public bool Contains(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            if (ContainsInZip(path))
                return true;
            var absolutePath = MakeAbsolute(path);
            return System.IO.File.Exists(absolutePath) || Directory.Exists(absolutePath);
        }

        public bool IsDirectory(string path)
        {
            if (ContainsInZip(path))
                return _zipEntries[Normalize(path)] == null;
            return Directory.Exists(MakeAbsolute(path));
        }

        /// <summary>
        /// The files below a directory, recursively, each as the directory's path followed by the
        /// file's path within it.
        /// </summary>
        public IEnumerable<string> GetSubFilePaths(string path)
        {
            if (ContainsInZip(path))
            {
                var prefix = Normalize(path) + "/";
                return _zipEntries.Where(x => x.Value != null && x.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(x => System.IO.Path.Combine(path, x.Key.Substring(prefix.Length).Replace('/', System.IO.Path.DirectorySeparatorChar)))
                    .ToList();
            }

            var directory = MakeAbsolute(path);
            return Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
                .Select(x => System.IO.Path.Combine(path, x.Substring(directory.Length).TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)))
                .ToList();
        }

        /// <summary>
        /// The file's content from the zip, or from the disk; a zip entry is read into memory, so
        /// the stream can seek.
        /// </summary>
        public Stream GetFile(string path)
        {
            if (!ContainsInZip(path))
                return System.IO.File.OpenRead(MakeAbsolute(path));

            var stream = new MemoryStream();
            using (var zip = ZipFile.Read(Path))
                zip[Normalize(path)].Extract(stream);
            stream.Position = 0;
            return stream;
        }

        public long GetFileSize(List<string> paths)
        {
            return paths.Sum(x => ContainsInZip(x) ? _zipEntries[Normalize(x)] ?? 0 : new FileInfo(MakeAbsolute(x)).Length);
        }

        /// <summary>
        /// Deletes files from the disk, such as files extracted to a temporary folder; a file that
        /// can't be deleted stays.
        /// </summary>
        public void DeleteFiles(List<string> paths)
        {
            foreach (var path in paths)
            {
                try
                {
                    System.IO.File.Delete(path);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// A relative path as the path next to the package; a path within the zip, an absolute
        /// path and any path of a package without a file stay as they are; null for no path.
        /// </summary>
        public string MakeAbsolute(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            if (ContainsInZip(path) || System.IO.Path.IsPathRooted(path) || string.IsNullOrEmpty(Path))
                return path;
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)), path);
        }

        private static string Normalize(string path)
        {
            return path.Replace('\\', '/').Trim('/');
        }
    }
}
