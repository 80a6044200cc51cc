/*
 * Pairs a license with its shortened key, which ShortenLicenseKey computes once at construction
 * from the license key.
 */
using Oblerio.DRM.Client.Contract.Integration.Device;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Drm;

namespace SydaRio.Communication.Drm
{

    public class DrmLicenseRemovalData : ILicenseRemovalData
    {
        internal DrmLicenseRemovalData(ILicense license)
        {
            License = license;
            ShortenedLicenseKey = license.LicenseKey.ShortenLicenseKey();
        }

        public string ShortenedLicenseKey { get; private set; }
        public ILicense License { get; private set; }
    }
}
