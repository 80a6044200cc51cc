/*
 * Models a path string for local paths (backslash) and remote paths (slash); subclasses supply the
 * separator, the drive checks and the path arithmetic. Equals and Contains compare through copies
 * made by CreateNew, so the objects being compared are not changed. Path itself can change through
 * EnsureSeparatorAtStart and RemoveTrailingSeparator, so a FilePath held elsewhere changes after
 * those calls.
 */
using System;

namespace SydaRio.ViewModels.FileSystem
{
    public abstract class FilePath
    {
        public string Path { get; private set; }

        public FilePath(string path)
        {
            Path = path;
        }

        public string ToLocalString() { return ToLocal().ToString(); }
        public string ToRemoteString() { return ToRemote().ToString(); }

        public abstract LocalFilePath ToLocal();
        public abstract RemoteFilePath ToRemote();

        public abstract FilePath Append(FilePath fp);
        public abstract FilePath Append(string path);
        public abstract string GetFileName();
        public abstract FilePath CreateNew(string path);
        public abstract bool ContainsSeparator();
        public abstract string[] SplitSeparator();

        public virtual bool Contains(string subpath)
        {
            // True when subpath equals this path, or when it starts with Path (ignoring case) and
            // the match ends on a separator boundary. With Path "A:/PLC", "A:/PLC/x" passes
            // because the rest, "/x", starts with "/". "A:/PLCX" fails because the rest is "X".
            return Equals(CreateNew(subpath)) || (subpath.StartsWith(Path, StringComparison.InvariantCultureIgnoreCase)
                                                  && (Path.Length == subpath.Length || Path.EndsWith(Separator)
                                                      || subpath.Substring(Path.Length).StartsWith(Separator)));
        }

        public abstract FilePath SubtractRoot(FilePath root);
        public abstract FilePath GetDirectory();

        public bool IsOnAnyDrive { get { return IsOnDriveA || IsOnDriveS; } }
        /// <summary>
        /// True for A: paths and for paths on neither drive, such as "/" or any local path.
        /// </summary>
        public bool IsOnDriveAOrRoot { get { return IsOnDriveA || !IsOnAnyDrive; } }
        public abstract bool IsOnDriveA { get; }
        public abstract bool IsOnDriveS { get; }

        /// <summary>
        /// True, if the current <see cref="FilePath"/> points to the root folder of a partition. On PLC, currently <i>S:</i> or <i>A:</i>.
        /// </summary>
        public abstract bool IsRoot { get; }
        public override bool Equals(object obj)
        {
            var filePath = obj as FilePath;
            if (filePath == null) return false;

            // Both sides are rebuilt with this object's type and lose one trailing separator, so
            // "A:/x/" equals "A:/x". The final comparison is exact and case-sensitive.
            var clonee = CreateNew(Path);
            clonee.RemoveTrailingSeparator();
            var parameter = CreateNew(filePath.Path);
            parameter.RemoveTrailingSeparator();

            return clonee.Path == parameter.Path;
        }
        public abstract string Separator { get; }

        public void EnsureSeparatorAtStart()
        {
            if (!Path.StartsWith(Separator))
                Path = Separator + Path;
        }

        public void RemoveTrailingSeparator()
        {
            // Drops a single separator only, so "x//" becomes "x/".
            Path = Path.EndsWith(Separator) ? Path.Substring(0, Path.Length - Separator.Length) : Path;
        }

        public override string ToString()
        {
            return Path;
        }

        /// <summary>
        /// Convenience method: Encapsulates the null-check that is otherwise necessary everywhere when dealing with optional <see cref="FilePath"/>s
        /// </summary>
        public static bool IsNullOrEmpty(FilePath fp)
        {
            return fp == null || string.IsNullOrEmpty(fp.Path);
        }
    }
}
