/*
 * Implements FilePath for Windows paths with backslashes and System.IO.Path. It never reports
 * drive A: or S: and is never a root, so the drive logic only matters for remote paths.
 */
using System.IO;
using System.Linq;

namespace SydaRio.ViewModels.FileSystem
{
    public class LocalFilePath : FilePath
    {
        public LocalFilePath(string path) : base(path) { }

        public override RemoteFilePath ToRemote()
        {
            // Backslashes become slashes, then whitespace and outer slashes are trimmed:
            // "\A:\PLC\x.txt " gives "A:/PLC/x.txt".
            return new RemoteFilePath(Path.Replace("\\", "/").Trim().Trim('/'));
        }

        public override LocalFilePath ToLocal()
        {
            return this;
        }

        public override FilePath Append(FilePath fp)
        {
            // Path.Combine returns fp unchanged when fp is rooted, so appending an absolute path
            // replaces this one.
            return new LocalFilePath(System.IO.Path.Combine(Path, fp.Path));
        }

        public override FilePath Append(string path)
        {
            return Append(new LocalFilePath(path));
        }

        public override string GetFileName()
        {
            return System.IO.Path.GetFileName(Path);
        }

        public override bool ContainsSeparator()
        {
            return Path.Contains('\\');
        }

        public override string[] SplitSeparator()
        {
            return Path.Split(new[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        public override FilePath SubtractRoot(FilePath root)
        {
            if (!Path.StartsWith(root.Path))
                return this;

            // The prefix test is case-sensitive. "C:\data\a\b" minus "C:\data" gives "a\b", and a
            // path outside root is returned as is.
            return new LocalFilePath(Path.Substring(root.Path.Length).TrimStart('\\'));
        }

        public override FilePath GetDirectory()
        {
            // For a root such as "C:\", GetDirectoryName returns null, giving a LocalFilePath
            // whose Path is null.
            return new LocalFilePath(System.IO.Path.GetDirectoryName(Path));
        }

        public override FilePath CreateNew(string path)
        {
            return new LocalFilePath(path);
        }
        public override string Separator { get { return "\\"; } }
        public override bool IsOnDriveA { get { return false; } }
        public override bool IsOnDriveS { get { return false; } }
        public override bool IsRoot { get { return false; } }
    }
}
