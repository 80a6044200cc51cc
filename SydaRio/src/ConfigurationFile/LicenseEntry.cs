/*
 * Splits a License entry's value at ';' into article number, count and points, each part read on
 * demand from the current Value.
 */
namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// A licence to synchronize, written as "License1=article;count" or
    /// "License1=article;count;points". A negative count removes licences.
    /// </summary>
    public class LicenseEntry : NumberedEntry
    {
        internal LicenseEntry(Section section, string baseName, int number, string value, bool isLocked)
            : base(section, baseName, number, value, isLocked)
        {
        }

        public string ArticleNumber
        {
            get { return Part(0); }
        }

        public int Count
        {
            // An unreadable or missing count gives 0.
            get { return Section.ParseInt(Part(1), 0); }
        }

        public int Points
        {
            get { return Section.ParseInt(Part(2), 0); }
        }

        private string Part(int index)
        {
            var parts = Value.Split(';');
            // A missing part is "", which ParseInt turns into 0: "A-1; 3" gives article "A-1",
            // count 3 and points 0.
            return index < parts.Length ? parts[index].Trim() : "";
        }
    }
}
