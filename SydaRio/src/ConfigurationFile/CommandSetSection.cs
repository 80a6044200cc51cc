namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// A [CommandSet1], [CommandSet2], ... section: a named choice of PLC commands before
    /// (CommandPrev) and after (CommandPost) the transfer, as numbers; Default marks the one
    /// chosen at start.
    /// </summary>
    public class CommandSetSection : Section
    {
        public CommandSetSection(string name, int number) : base(name)
        {
            Number = number;
        }

        public int Number { get; private set; }

        public string CommandName
        {
            get { return GetString("Name"); }
        }

        public long CommandPrev
        {
            get { return GetLong("CommandPrev"); }
        }

        public long CommandPost
        {
            get { return GetLong("CommandPost"); }
        }

        public bool IsDefault
        {
            get { return GetBool("Default", false); }
        }

        private long GetLong(string name)
        {
            long value;
            return long.TryParse(GetString(name).Trim(), out value) ? value : 0;
        }
    }
}
