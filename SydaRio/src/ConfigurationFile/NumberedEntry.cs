namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// One of a numbered list of entries, such as File1, File2 (BaseName "File").
    /// </summary>
    public class NumberedEntry : UserLockEntry
    {
        internal NumberedEntry(Section section, string baseName, int number, string value, bool isLocked)
            : base(section, baseName + number, value, isLocked)
        {
            BaseName = baseName;
            Number = number;
        }

        public string BaseName { get; private set; }
        public int Number { get; private set; }
    }
}
