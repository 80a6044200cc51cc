/*
 * Keeps the licence list as numbered License entries. The CreateNumberedEntry override, which
 * Section calls whenever a name like "License2" is added, turns them into LicenseEntry objects.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [Licenses] section: the licences to synchronize (License1, License2, ...), where they
    /// are stored (Target, see LicensesSection.LicenseTarget) and CreateUsageList.
    /// </summary>
    public class LicenseSection : Section
    {
        public LicenseSection() : base("Licenses") { }

        public int Target
        {
            get { return GetInt("Target", 0); }
            set { SetInt("Target", value); }
        }

        public bool CreateUsageList
        {
            get { return GetBool("CreateUsageList", false); }
            set { SetBool("CreateUsageList", value); }
        }

        public IEnumerable<LicenseEntry> GetLicenses()
        {
            return GetNumberedEntries<LicenseEntry>("License");
        }

        public void SetLicense(string articleNumber, int count)
        {
            // The article number is compared exactly, with case. A match has its whole value
            // rewritten as "article;count", so any points part it had is dropped.
            var existing = GetLicenses().FirstOrDefault(x => x.ArticleNumber == articleNumber);
            var value = articleNumber + ";" + count.ToString(CultureInfo.InvariantCulture);
            if (existing != null)
                existing.Value = value;
            else
                AddNumberedEntry("License", value);
        }

        public void ClearLicenses()
        {
            // Removes every License entry and leaves Target, CreateUsageList and any other
            // entries.
            RemoveNumberedEntries("License", x => true);
        }

        protected override NumberedEntry CreateNumberedEntry(string baseName, int number, string value, bool isLocked)
        {
            // The comparison is case-sensitive, so only entries whose base name is exactly
            // "License" become LicenseEntry objects and are returned by GetLicenses.
            if (baseName == "License")
                return new LicenseEntry(this, baseName, number, value, isLocked);
            return base.CreateNumberedEntry(baseName, number, value, isLocked);
        }
    }
}
