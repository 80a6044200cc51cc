/*
 * Packs licensing data read from a controller into one read-only snapshot: device id, encrypted
 * license files, shortened license keys, hardware ids per storage location, MAC address and
 * evaluation state. The constructor does all the work, and the private setters keep every value
 * fixed afterwards.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Oblerio.DRM.Client.Contract.Integration.Device;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Drm;

namespace SydaRio.Communication.Drm
{
    /// <summary>
    /// Provides the raw data for a device.
    /// </summary>
    class RawDeviceLicenseInfo : IRawDeviceLicensingInfo
    {
        internal RawDeviceLicenseInfo(System.Guid id, IEnumerable<DrmEncryptedLicenseFileData> licenses,
            IEnumerable<string> shortenedLicenseKeys, byte[] deviceHardwareId, byte[] sdHardwareId, string mac,
            LicenseStateInfo state)
        {
            DeviceId = id;
            // OfType keeps only elements that implement IEncryptedLicenseFileData and skips null
            // elements, so this list can be shorter than the input.
            DeviceSideLicenses = licenses.OfType<IEncryptedLicenseFileData>().ToList();
            // A storage entry is added only for a non-null, non-empty hardware id, with Device
            // first and MemoryCard second. For example, a 4-byte device id and a null memory card
            // id give a one-element list holding only Device.
            SupportedStorageCollection =
                    (deviceHardwareId != null && deviceHardwareId.Length > 0
                        ? new StorageInfoStub[]
                        {
                            new StorageInfoStub() {Storage = StorageLocation.Device, HardwareId = deviceHardwareId},
                        }
                        : Enumerable.Empty<StorageInfoStub>())
                    .Concat(sdHardwareId != null && sdHardwareId.Length > 0
                        ? new StorageInfoStub[]
                        {
                            new StorageInfoStub()
                                {Storage = StorageLocation.MemoryCard, HardwareId = sdHardwareId},
                        }
                        : Enumerable.Empty<StorageInfoStub>())
                    .ToList(); ;
            MacAddress = mac;
            // Only the Evaluation state sets this flag; every other state gives false, while the
            // remaining time below is copied whatever the state is.
            IsInEvaluationMode = state.State == LicenseState.Evaluation;
            RemainingEvaluationTime = state.RemainingEvaluationTime;

            // A null key sequence becomes an empty collection, so readers of this property never
            // get null.
            ShortenedLicenseKeys = new ReadOnlyCollection<string>((shortenedLicenseKeys != null ? shortenedLicenseKeys.ToList() : new List<string>()));
        }

        private class StorageInfoStub : IRawStorageInfo
        {
            public StorageLocation Storage { get; set; }
            public byte[] HardwareId { get; set; }
        }

        public System.Guid DeviceId { get; private set; }
        public IReadOnlyCollection<IEncryptedLicenseFileData> DeviceSideLicenses { get; private set; }
        public IReadOnlyCollection<IRawStorageInfo> SupportedStorageCollection { get; private set; }
        public IReadOnlyCollection<string> ShortenedLicenseKeys { get; private set; }
        public string MacAddress { get; private set; }
        public bool IsInEvaluationMode { get; private set; }
        public System.TimeSpan RemainingEvaluationTime { get; private set; }
    }
}
