/*
 * Maps typed FTP settings onto entries of the [Ftp] section, reading them through Section's
 * parsers and writing flags back as "1" or "0" and numbers in invariant form.
 */
namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [Ftp] section: active or passive FTP, the local port range, SFTP and the SSH port
    /// (0: the default port).
    /// </summary>
    public class FtpSection : Section
    {
        public FtpSection() : base("Ftp") { }

        public bool IsActiveFtpSelected
        {
            get { return GetBool("UseActiveFtp", false); }
            set { SetBool("UseActiveFtp", value); }
        }

        public bool IsLimitationOfPortRangeSelected
        {
            get { return GetBool("LimitLocalPorts", false); }
            set { SetBool("LimitLocalPorts", value); }
        }

        public int LowestPort
        {
            // Ports are 0 when the entry is missing or not an integer.
            get { return GetInt("LowestPort", 0); }
            set { SetInt("LowestPort", value); }
        }

        public int HighestPort
        {
            get { return GetInt("HighestPort", 0); }
            set { SetInt("HighestPort", value); }
        }

        public bool UseSftpIfSupported
        {
            // Unlike the other flags here, SFTP is on unless the entry says "0" or "false".
            get { return GetBool("UseSftp", true); }
            set { SetBool("UseSftp", value); }
        }

        public int SshPort
        {
            // Read-only; a missing or non-integer value gives 0.
            get { return GetInt("SshPort", 0); }
        }
    }
}
