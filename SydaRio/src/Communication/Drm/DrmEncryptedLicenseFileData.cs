/*
 * Holds encrypted license file bytes with their storage location and hardware id; both arrays are
 * copied on construction, so later changes to the caller's arrays do not show here.
 */
using System.Linq;
using Oblerio.DRM.Client.Contract.Integration.Device;
using Oblerio.DRM.Client.Contract.LicenseManagement;

namespace SydaRio.Communication.Drm
{

    public class DrmEncryptedLicenseFileData : IEncryptedLicenseFileData
    {
        public DrmEncryptedLicenseFileData(byte[] data, StorageLocation location, byte[] hardwareId)
        {
            EncryptedLicenseDataFile = data.Clone() as byte[];
            StorageLocation = location;
            HardwareId = hardwareId.ToArray();
        }

        public byte[] EncryptedLicenseDataFile { get; private set; }
        public StorageLocation StorageLocation { get; private set; }
        public byte[] HardwareId { get; private set; }
    }
}
