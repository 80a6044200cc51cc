/*
 * Wraps one configuration Entry for display. It exposes the entry's section and entry names and a
 * lock flag that only UserLockEntry instances carry. It also supplies a localized description
 * looked up in resources by section and entry name.
 */
using System;
using SydaRio.ConfigurationFile;
using SydaRio.Properties;

namespace SydaRio.ViewModels
{
    public class ConfigurationData
    {
        #region Constructors

        public ConfigurationData(Entry entry)
        {
            // Every property dereferences Entry, so a null entry is rejected here rather than
            // failing later on first read.
            if (entry == null)
                throw new ArgumentNullException("entry");

            Entry = entry;
        }

        #endregion Constructors

        #region Properties

        public Entry Entry { get; private set; }

        public string SectionName
        {
            get { return Entry.Section.Name; }
        }

        public string EntryName
        {
            get { return Entry.Name; }
        }

        public bool IsLocked
        {
            get
            {
                // Entries that are not UserLockEntry always read as unlocked, and writes to them
                // are silently ignored.
                UserLockEntry userEntry = Entry as UserLockEntry;
                if (userEntry == null)
                    return false;

                return userEntry.IsLocked;
            }
            set
            {
                UserLockEntry userEntry = Entry as UserLockEntry;
                if (userEntry != null)
                {
                    userEntry.IsLocked = value;
                }
            }
        }

        public string Description
        {
            // For section S and entry E the resource key is Configuration_S_E_Description; if the
            // resource is missing, the text falls back to S-E.
            get { return Resources.ResourceManager.GetString(string.Format("Configuration_{0}_{1}_Description", SectionName, EntryName), Resources.Culture) ?? string.Format("{0}-{1}", SectionName, EntryName); }
        }

        #endregion Properties
    }
}
