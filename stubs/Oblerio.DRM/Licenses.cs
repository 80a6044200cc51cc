// Stand-in for the maker's DRM client library (Oblerio.DRM): the licence and article records, the
// article catalogue and the plain licence block that the stand-in writes to devices.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Oblerio.DRM.Client.Contract.LicenseManagement;

namespace Oblerio.DRM.Client.LicenseManagement
{
    internal class LicenseArticle : ILicenseArticle
    {
        public string ArticleNumber { get; set; }
        public string ArticleDescription { get; set; }
        public bool IsFlexible { get; set; }
        public bool Display { get; set; }
        public bool Transferable { get; set; }
        public short? Points { get; set; }
        public short ProductCode { get; set; }
        public LicenseType LicenseType { get; set; }
    }

    internal class License : ILicense
    {
        /// <summary>The catalogue the article is looked up in, when it is asked for.</summary>
        public LicenseArticleRepository Articles { get; set; }
        public ILicenseArticle ArticleInfo => Articles?.FindLicenseArticle(ArticleNumber);
        public string ArticleNumber { get; set; }
        public string LicenseKey { get; set; }
        public LicenseStatus Status { get; set; }
        public LicenseType LicenseType => (ArticleInfo as LicenseArticle)?.LicenseType ?? LicenseType.Runtime;
        public LicenseRegistrationType RegistrationType { get; set; }
        public string CustomerName { get; set; }
        public string HardwareId { get; set; }
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }

        public bool IsTheSameLicense(string licenseKey)
        {
            return string.Equals(LicenseKey, licenseKey, StringComparison.OrdinalIgnoreCase);
        }

        public string GetLocalizedStatus(CultureInfo cultureInfo)
        {
            return Status.ToString();
        }

        public License Clone()
        {
            return (License)MemberwiseClone();
        }
    }

    /// <summary>
    /// The article catalogue, read from the file drm.articles in the repository folder: one article a
    /// line, "number;product code;points;flexible;display;transferable;licence type;description", lines
    /// starting with # are comments.
    /// </summary>
    public class LicenseArticleRepository
    {
        private readonly string _path;
        private List<LicenseArticle> _articles = new List<LicenseArticle>();

        internal LicenseArticleRepository(string path)
        {
            _path = path;
            ReloadLicenseArticles();
        }

        public void ReloadLicenseArticles()
        {
            var articles = new List<LicenseArticle>();
            if (File.Exists(_path))
            {
                foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    var f = line.Split(new[] { ';' }, 8);
                    articles.Add(new LicenseArticle
                    {
                        ArticleNumber = f[0].Trim(),
                        ProductCode = short.Parse(f[1], CultureInfo.InvariantCulture),
                        Points = f[2].Length == 0 ? (short?)null : short.Parse(f[2], CultureInfo.InvariantCulture),
                        IsFlexible = f[3] == "1",
                        Display = f[4] == "1",
                        Transferable = f[5] == "1",
                        LicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), f[6]),
                        ArticleDescription = f[7],
                    });
                }
            }
            _articles = articles;
            Reloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Raised when the catalogue has been read again.</summary>
        internal event EventHandler Reloaded;

        public ILicenseArticle FindLicenseArticle(string articleNumber)
        {
            return _articles.FirstOrDefault(a => SameArticle(a.ArticleNumber, articleNumber));
        }

        public IEnumerable<ILicenseArticle> FindLicenseArticles(short productCode)
        {
            return _articles.Where(a => a.ProductCode == productCode).ToList();
        }

        /// <summary>Article numbers compare without their spaces ("2759-0213 / 0210-1000" is "2759-0213/0210-1000").</summary>
        internal static bool SameArticle(string a, string b)
        {
            return a != null && b != null && string.Equals(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The stand-in's own plain licence block, as it is written to a device and read back from it: one
    /// UTF-8 line per licence, "LICENSE;shortened key;licence key;article number;hardware id (hex);customer".
    /// A device keeps the blocks of one storage one after the other and knows a licence by its shortened key.
    /// </summary>
    internal static class LicenseBlock
    {
        private const string Tag = "LICENSE";

        public static byte[] Create(ILicense license, byte[] hardwareId)
        {
            return Encoding.UTF8.GetBytes(string.Join(";", Tag, ShortenKey(license.LicenseKey), license.LicenseKey,
                license.ArticleNumber, ToHex(hardwareId), license.CustomerName ?? "") + "\n");
        }

        /// <summary>The licences in the blocks of one storage: licence key, article number, hardware id, customer.</summary>
        public static IEnumerable<string[]> Read(byte[] data)
        {
            if (data == null)
            {
                yield break;
            }
            foreach (var line in Encoding.UTF8.GetString(data).Split('\n'))
            {
                var f = line.TrimEnd('\r', '\0').Split(new[] { ';' }, 6);
                if (f.Length == 6 && f[0] == Tag)
                {
                    yield return new[] { f[2], f[3], f[4], f[5] };
                }
            }
        }

        /// <summary>"ABCDE-FGHIJ-...-VWXYZ" gives "ABCDE-...-VWXYZ", as a device names its licences.</summary>
        public static string ShortenKey(string key)
        {
            var parts = key.Split('-');
            return parts.Length < 3 ? key : parts[0] + "-...-" + parts[parts.Length - 1];
        }

        public static string ToHex(byte[] data)
        {
            return data == null ? null : string.Concat(data.Select(b => b.ToString("X2")));
        }
    }
}
