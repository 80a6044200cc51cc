/*
 * Holds license bytes, storage location, hardware id and the license itself; both arrays are
 * copied on construction.
 */
using System.Linq;
using Oblerio.DRM.Client.Contract.Integration.Device;
using Oblerio.DRM.Client.Contract.LicenseManagement;

namespace SydaRio.Communication.Drm
{

    public class DrmLicenseData  : ILicenseData
    {
        internal DrmLicenseData(byte[] data, StorageLocation location,  byte[] hardwareId, ILicense license)
        {
            LicenseData = data.ToArray();
            StorageLocation = location;
            HardwareId = hardwareId.ToArray();
            // The customer name is read once here, so later changes on the license do not reach
            // this property.
            CustomerName = license.CustomerName;
            License = license;
        }

        public byte[] LicenseData { get; private set; }
        public string CustomerName { get; private set; }
        public StorageLocation StorageLocation { get; private set; }
        public ILicense License { get; private set; }
        public byte[] HardwareId { get; private set; }
    }
}
