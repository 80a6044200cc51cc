namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// An entry read from a configuration file; a locked entry fixes its value for the pages
    /// until the user unlocks it. In the file a lock is written as a '!' before the name.
    /// </summary>
    public class UserLockEntry : Entry
    {
        internal UserLockEntry(Section section, string name, string value, bool isLocked)
            : base(section, name, value)
        {
            IsLocked = isLocked;
        }

        public bool IsLocked { get; set; }
    }
}
