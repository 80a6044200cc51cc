using SydaRio.Communication.Ftp;

namespace SydaRio.Communication
{
    /// <summary>
    /// What every channel to a controller shares: where credentials come from, the FTP/SSH
    /// settings, the host-key trust and how far identification may fall back to secured ports.
    /// </summary>
    public class CommunicationSettings
    {
        public CommunicationSettings(ILoginHandler loginHandler, FtpSettings ftpSettings, SecurityManager security)
        {
            LoginHandler = loginHandler;
            FtpSettings = ftpSettings;
            Security = security;
        }

        public ILoginHandler LoginHandler { get; private set; }

        public FtpSettings FtpSettings { get; private set; }

        public SecurityManager Security { get; private set; }

        public AllowSecuredPortFallback AllowSecuredPortFallbacks { get; set; }
    }
}
