/*
 * Provides an in-memory ILicense for demo use whose data is filled in through setters. Its
 * localized getters ignore the culture argument and return stored strings. Setting
 * ArticleDescription replaces ArticleInfo with a new article carrying only that description.
 * Identity rests on the license key: Id returns it, and both IsTheSameLicense and Equals(string)
 * compare it with ordinal string equality.
 */
using System;
using System.Globalization;
using Oblerio.DRM.Client.Contract.LicenseManagement;

namespace SydaRio.Drm
{
    public class DemoLicense : ILicense, IEquatable<string>
    {
        private string _articleDescription;

        /// <summary>
        /// Minimal article whose localized getters return the matching plain properties unchanged;
        /// the outer class only ever assigns ArticleDescription, so the other descriptions stay
        /// null.
        /// </summary>
        private class DemoArticle : ILicenseArticle
        {
            public string GetLocalizedArticleDescription(CultureInfo cultureInfo)
            {
                return ArticleDescription;
            }

            public string GetLocalizedLicenseTypeDescription(CultureInfo cultureInfo)
            {
                return LicenseTypeDescription;
            }

            public string GetLocalizedMultiplicityDescription(CultureInfo cultureInfo)
            {
                return MultiplicityDescription;
            }

            public string GetLocalizedProductDescription(CultureInfo cultureInfo)
            {
                return ProductDescription;
            }

            public string GetLocalizedManufacturerDescription(CultureInfo cultureInfo)
            {
                return ManufacturerDescription;
            }

            public string ArticleNumber { get; set; }
            public string ArticleDescription { get; set; }
            public bool IsFlexible { get; set; }

            public byte TypeCode { get; set; }
            public bool IsAnonymous { get; set; }

            /// <summary>
            /// Get-only with no initializer, so these are always false and null.
            /// </summary>
            public bool IsTimeLimited { get; }
            public short? ValidTime { get; }

            public short ValueCode { get; set; }

            public bool Display { get; set; }
            public bool Transferable { get; set; }
            public short AmountOfLicenseKeys { get; set; }
            public byte? MultiplicityCode { get; set; }
            public short? Points { get; set; }
            public byte LicenseTypeId { get; set; }
            public short ProductCode { get; set; }

            public string LicenseTypeDescription { get; set; }

            public string MultiplicityDescription { get; set; }
            public string ProductDescription { get; set; }
            public string ManufacturerDescription { get; set; }
        }

        public ILicenseArticle ArticleInfo { get; private set; }

        public string ArticleNumber { get; set; }
        public string ArticleDescription
        {
            get => _articleDescription;
            set
            {
                _articleDescription = value;
                // A fresh article is built on every set, discarding any other values on the
                // previous one; until this setter runs, ArticleInfo is null.
                ArticleInfo = new DemoArticle {ArticleDescription = value};
            }
        }

        public string GetLocalizedStatus(CultureInfo cultureInfo)
        {
            return LocalizedStatus;
        }

        public string GetLocalizedStatusDescription(CultureInfo cultureInfo)
        {
            return LocalizedStatusDescription;

        }

        /// <summary>
        /// Compared with ==, so the match is case-sensitive and two null keys count as the same
        /// license.
        /// </summary>
        public bool IsTheSameLicense(string licenseKey)
        {
            return LicenseKey == licenseKey;
        }

        public string LicenseKey { get; set; }

        public string Id
        {
            get { return LicenseKey; }
        }

        /// <summary>
        /// Has no setter or initializer, so GetLocalizedStatusDescription always returns null.
        /// </summary>
        public string LocalizedStatusDescription { get; }
        public LicenseType LicenseType { get; set; }
        public StorageLocation StorageLocation { get; set; }
        public Guid DeviceId { get; set; }
        public string HardwareId { get; set; }
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }
        public LicenseRegistrationType RegistrationType { get; set; }
        public string CustomerName { get; set; }
        public bool IsBlocked { get; set; }
        public bool CanReset { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string ShortenedKey { get; set; }
        public LicenseStatus Status { get; set; }
        public string LocalizedStatus { get; set; }
        /// <summary>
        /// Implements IEquatable&lt;string&gt; by delegating to the license key comparison.
        /// </summary>
        public bool Equals(string other)
        {
            return IsTheSameLicense(other);
        }

        /// <summary>
        /// Starts as the shared empty array and has no setter, so no misuse is ever reported.
        /// </summary>
        public LicenseMisuse[] Misuses { get; } = Array.Empty<LicenseMisuse>();
    }


}
