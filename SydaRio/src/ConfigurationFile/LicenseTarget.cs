namespace SydaRio.ConfigurationFile.LicensesSection
{
    /// <summary>
    /// Values of the Licenses section's Target, in the order the licences page offers them.
    /// </summary>
    public static class LicenseTarget
    {
        public const int Flash = 0;
        public const int SdCard = 1;
    }
}
