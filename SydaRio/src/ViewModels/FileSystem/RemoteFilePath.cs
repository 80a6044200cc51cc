/*
 * Implements FilePath for slash-separated remote paths whose first segment may be the drive prefix
 * "A:" or "S:". The drive checks trim leading and trailing slashes first, so "A:/x" and "/A:/x"
 * are treated alike. IsRoot and IsInPlcDirectory build on these checks and on WithoutDrive.
 */
using System.Linq;

namespace SydaRio.ViewModels.FileSystem
{
    public class RemoteFilePath : FilePath
    {
        public RemoteFilePath(string path) : base(path) { }

        public override LocalFilePath ToLocal()
        {
            // Reverses LocalFilePath.ToRemote: "/A:/PLC/x" gives "A:\PLC\x".
            return new LocalFilePath(Path.Replace("/", "\\").Trim().Trim('\\'));
        }

        public override RemoteFilePath ToRemote()
        {
            return this;
        }

        public override FilePath Append(FilePath fp)
        {
            // Exactly one slash joins the two parts: "A:/PLC/" plus "/x" gives "A:/PLC/x".
            return new RemoteFilePath(Path.TrimEnd('/') + "/" + fp.Path.TrimStart('/'));
        }

        public override FilePath Append(string path)
        {
            return Append(new RemoteFilePath(path));
        }

        public override string GetFileName()
        {
            // With no slash, the whole path is the file name.
            var lastIndexOf = Path.LastIndexOf("/");
            if (lastIndexOf < 0) return Path;
            return Path.Substring(lastIndexOf + 1);
        }

        public override bool ContainsSeparator()
        {
            return Path.Contains('/');
        }

        public override string[] SplitSeparator()
        {
            return Path.Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        public override FilePath SubtractRoot(FilePath root)
        {
            if (!Path.StartsWith(root.Path))
                return this;

            return new RemoteFilePath(Path.Substring(root.Path.Length).TrimStart('/'));
        }

        public override FilePath GetDirectory()
        {
            // The path must contain a slash, because LastIndexOf returns -1 otherwise and
            // Substring throws. "A:/PLC" gives "A:", and "/x" gives an empty string, which is
            // replaced by "/".
            var fp = new RemoteFilePath(Path.Substring(0, Path.LastIndexOf('/')));
            return string.IsNullOrEmpty(fp.Path) ? new RemoteFilePath("/") : fp;
        }

        public override FilePath CreateNew(string path)
        {
            return new RemoteFilePath(path);
        }
        public override bool IsOnDriveA { get { return Path.Trim('/').StartsWith("A:", System.StringComparison.InvariantCultureIgnoreCase); } }
        public override bool IsOnDriveS { get { return Path.Trim('/').StartsWith("S:", System.StringComparison.InvariantCultureIgnoreCase); } }
        /// <summary>
        /// Drops the two-character drive prefix after any leading slashes, so "A:/x" and "/A:/x"
        /// both give "/x".
        /// </summary>
        public RemoteFilePath WithoutDrive { get { return new RemoteFilePath(IsOnAnyDrive ? Path.TrimStart('/').Substring(2) : Path); } }
        /// <summary>
        /// Requires one segment after trailing slashes are dropped, on A:, S: or no drive. "A:/"
        /// becomes "A:" and is a root, and "/" becomes "", which still splits into one segment.
        /// </summary>
        public override bool IsRoot { get { return Path.TrimEnd('/').Split('/').Length == 1 && (IsOnDriveAOrRoot || IsOnDriveS); } }
        /// <summary>
        /// True for A: or drive-less paths directly inside PLC. "A:/PLC/x.txt" becomes "PLC/x.txt"
        /// with two segments and passes; "A:/PLC/sub/x" has three and fails. The "PLC/" test is
        /// case-sensitive.
        /// </summary>
        public bool IsInPlcDirectory { get { return IsOnDriveAOrRoot && WithoutDrive.Path.TrimStart('/').StartsWith("PLC/") && !(WithoutDrive.Path.TrimStart('/').Split('/').Length > 2); } }
        public override string Separator { get { return "/"; } }
    }
}
