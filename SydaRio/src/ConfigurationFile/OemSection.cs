namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [Oem] section: AppUrl, a link shown for each controller ("%s": its address).
    /// </summary>
    public class OemSection : Section
    {
        public OemSection() : base("Oem") { }

        public string AppUrl
        {
            get { return GetString("AppUrl"); }
        }
    }
}
