/*
 * Stores a section's entries in a list guarded by a lock on that list and picks each entry's class
 * from its name. Names ending in digits become NumberedEntry objects through the virtual
 * CreateNumberedEntry, which subclasses override for their own entry types. Typed getters read
 * through GetString and the Parse helpers, which fall back to a default instead of throwing;
 * setters write invariant text through SetEntry. A second list holds the entries GetEntry hands
 * out before they exist, so a caller's reference becomes the real entry once a value is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// A named section of a configuration file. Entry names are compared without case.
    /// </summary>
    public class Section
    {
        /// <summary>
        /// Splits a name into a non-digit base and trailing digits: "File12" gives "File" and 12,
        /// while "File", "12" and "A1B2" don't match and become plain entries.
        /// </summary>
        private static readonly Regex _numberedName = new Regex(@"^(\D+)(\d+)$");

        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Entries returned by GetEntry for names not in the section; they are not saved or
        /// enumerated until SetEntry moves them into _entries.
        /// </summary>
        private readonly List<Entry> _offeredEntries = new List<Entry>();

        public Section(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public IEnumerable<Entry> Entries
        {
            // Returns a copy, so callers may enumerate it while other threads add or remove
            // entries.
            get { lock (_entries) return _entries.ToList(); }
        }

        /// <summary>
        /// Never null: a missing entry comes back as an empty, unlocked entry that is not part of
        /// the section until a value is set; it joins it then with the lock it was given.
        /// </summary>
        public Entry GetEntry(string name)
        {
            lock (_entries)
            {
                // Looking in the offered list as well means repeated calls for the same missing
                // name return the same object.
                var entry = FindEntry(name) ?? FindEntry(_offeredEntries, name);
                if (entry == null)
                    _offeredEntries.Add(entry = CreateEntry(name, "", false));
                return entry;
            }
        }

        public bool IsEntryLocked(string name)
        {
            // Every entry CreateEntry makes is a UserLockEntry or a subclass of it; a missing
            // entry counts as unlocked.
            var entry = FindEntry(name) as UserLockEntry;
            return entry != null && entry.IsLocked;
        }

        internal Entry FindEntry(string name)
        {
            // Monitor locks are re-entrant, so callers already holding the lock on _entries, such
            // as GetEntry and SetEntry, can call this.
            lock (_entries)
                return FindEntry(_entries, name);
        }

        private static Entry FindEntry(IEnumerable<Entry> entries, string name)
        {
            return entries.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds an entry or replaces the value of the entry of the same name, which keeps its lock.
        /// </summary>
        internal void SetEntry(string name, string value, bool isLocked)
        {
            lock (_entries)
            {
                var entry = FindEntry(name);
                if (entry != null)
                {
                    // The existing entry keeps its lock; isLocked only applies to a new entry.
                    entry.Value = value;
                    return;
                }

                entry = FindEntry(_offeredEntries, name);
                if (entry != null)
                {
                    // An offered entry is moved in as the same object, so references from GetEntry
                    // see the value. It keeps the unlocked state it was created with.
                    _offeredEntries.Remove(entry);
                    entry.Value = value;
                }
                _entries.Add(entry ?? CreateEntry(name, value, isLocked));
            }
        }

        private Entry CreateEntry(string name, string value, bool isLocked)
        {
            var match = _numberedName.Match(name);
            // Example: "License3" calls CreateNumberedEntry("License", 3, ...). Too many digits
            // for an int make int.Parse throw OverflowException.
            return match.Success
                ? CreateNumberedEntry(match.Groups[1].Value, int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), value, isLocked)
                : new UserLockEntry(this, name, value, isLocked);
        }

        /// <summary>
        /// Subclasses return their own NumberedEntry type here; it runs from CreateEntry while the
        /// lock on _entries is held.
        /// </summary>
        protected virtual NumberedEntry CreateNumberedEntry(string baseName, int number, string value, bool isLocked)
        {
            return new NumberedEntry(this, baseName, number, value, isLocked);
        }

        protected string GetString(string name)
        {
            var entry = FindEntry(name);
            // A missing entry gives "" and, unlike GetEntry, adds no offered entry.
            return entry != null ? entry.Value : "";
        }

        protected void SetString(string name, string value)
        {
            // null is stored as "", so this path never sets a null Value.
            SetEntry(name, value ?? "", false);
        }

        protected bool GetBool(string name, bool defaultValue)
        {
            var value = GetString(name).Trim();
            // Only "1", "0", "true" and "false" count, in any case and with surrounding spaces
            // ignored; "yes", "" or a missing entry give defaultValue.
            if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase))
                return false;
            return defaultValue;
        }

        protected void SetBool(string name, bool value)
        {
            SetString(name, value ? "1" : "0");
        }

        protected int GetInt(string name, int defaultValue)
        {
            return ParseInt(GetString(name), defaultValue);
        }

        protected void SetInt(string name, int value)
        {
            SetString(name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Times are written in seconds; a missing or unreadable value is zero.
        /// </summary>
        protected TimeSpan GetSeconds(string name)
        {
            return ParseSeconds(GetString(name));
        }

        internal static int ParseInt(string value, int defaultValue)
        {
            int result;
            // Integer style allows surrounding spaces and a leading sign: " -5" gives -5, while
            // "5x" or "" give defaultValue.
            return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        internal static TimeSpan ParseSeconds(string value)
        {
            double seconds;
            // Float style takes a decimal point and an exponent but no thousands separator: "2.5"
            // gives 2.5 s, "1e2" gives 100 s and "2,5" gives zero.
            return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
        }

        protected IEnumerable<T> GetNumberedEntries<T>(string baseName) where T : NumberedEntry
        {
            // Filters a snapshot from Entries and is evaluated lazily. Base names match without
            // case, and results are ordered by number, so File3, File1 come back as File1, File3.
            return Entries.OfType<T>()
                .Where(x => string.Equals(x.BaseName, baseName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Number);
        }

        /// <summary>
        /// Adds the value under the next free number after the highest one in use.
        /// </summary>
        protected void AddNumberedEntry(string baseName, string value)
        {
            lock (_entries)
            {
                // Holding the lock from finding the highest number until the add keeps two
                // concurrent adds from taking the same number. Gaps are not refilled, and with no
                // entries the first one gets number 1.
                var last = GetNumberedEntries<NumberedEntry>(baseName).LastOrDefault();
                SetString(baseName + (last != null ? last.Number + 1 : 1), value);
            }
        }

        protected void RemoveNumberedEntries(string baseName, Func<NumberedEntry, bool> predicate)
        {
            // Only entries already in the section are removed; offered entries from GetEntry stay
            // offered.
            lock (_entries)
                _entries.RemoveAll(x => x is NumberedEntry && string.Equals(((NumberedEntry)x).BaseName, baseName, StringComparison.OrdinalIgnoreCase) && predicate((NumberedEntry)x));
        }
    }
}
