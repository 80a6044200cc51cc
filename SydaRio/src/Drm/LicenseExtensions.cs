/*
 * Shortens license keys for display by keeping only their first and last five-character groups.
 */
using System.Text.RegularExpressions;

namespace SydaRio.Drm
{
    public static class LicenseExtensions
    {
        /// <summary>
        /// For example, ABCDE-12345-FGHIJ becomes ABCDE-...-FGHIJ; keys that don't match are
        /// returned unchanged, and so are null and empty keys.
        /// </summary>
        private static readonly Regex _shortenKeyRegex = new Regex("^([a-zA-Z0-9]{5}-).+(-[a-zA-Z0-9]{5})$");

        public static string ShortenLicenseKey(this string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            var match = _shortenKeyRegex.Match(key);
            return match.Success ? $"{match.Groups[1].Value}...{match.Groups[2].Value}" : key;
        }
    }
}
