namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// A named value of a configuration section.
    /// </summary>
    public class Entry
    {
        internal Entry(Section section, string name, string value)
        {
            Section = section;
            Name = name;
            Value = value;
        }

        public Section Section { get; private set; }
        public string Name { get; private set; }
        public string Value { get; internal set; }
    }
}
