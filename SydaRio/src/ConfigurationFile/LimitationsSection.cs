namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [Limitations] section: which controllers the configuration is for (IP, which may be a
    /// pattern, MAC, FW, CTRL) and the PLC commands before and after the transfer (CommandPrev,
    /// CommandPost, as a number or as command names).
    /// </summary>
    public partial class LimitationsSection : Section
    {
        public LimitationsSection() : base("Limitations") { }

        public string IpAddress
        {
            get { return GetString("IP"); }
        }

        public string MacAddress
        {
            get { return GetString("MAC"); }
        }

        public string FirmwareVersion
        {
            get { return GetString("FW"); }
        }

        public string ControllerType
        {
            get { return GetString("CTRL"); }
        }
    }
}
