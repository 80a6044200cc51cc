// Stand-in for the maker's DRM client library (Oblerio.DRM): the integration contract, i.e. the
// callbacks through which the library reaches the host program and, through it, the devices.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Oblerio.DRM.Client.Contract.Device.Synchronization;
using Oblerio.DRM.Client.Contract.Integration.Device;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using Oblerio.DRM.Contract.Data;
using Oblerio.DRM.Contract.Logging;

namespace Oblerio.DRM.Client.Contract.Integration
{
    public interface IDrmIntegration
    {
        IDeviceCommunicationFactory DeviceCommunicationFactory { get; }
        ILicenseAssignmentConflictResolver LicenseAssignmentConflictResolver { get; }
        IEnvironment Environment { get; }
        ILoggerFactory LoggerFactory { get; }
    }

    public interface IEnvironment
    {
        /// <summary>Asks the host whether the given operation may contact the licence service.</summary>
        bool RequestOnlineOperationAgreement(OnlineOperation onlineOperation);
        bool CanContactOnlineService { get; }
        /// <summary>The repository folder; null for the default folder.</summary>
        string LicenseRepositoryDataFolder { get; }
    }

    /// <summary>The licence the host program itself requires.</summary>
    public interface IProductLicenseRequirement
    {
    }

    /// <summary>The licences the host program's add-ons require.</summary>
    public interface IAddonLicenseRequirementsInfo
    {
    }

    /// <summary>The client configuration for the licence service.</summary>
    public interface IWcfClientConfiguration
    {
    }
}

namespace Oblerio.DRM.Client.Contract.Integration.Exceptions
{
    /// <summary>Thrown when the licence service cannot be reached or refuses the request.</summary>
    public class ServiceConnectionErrorException : Exception
    {
        public ServiceConnectionErrorException(string message) : base(message)
        {
        }
    }
}

namespace Oblerio.DRM.Client.Contract.Integration.Device
{
    public interface IEncryptedLicenseFileData
    {
        byte[] EncryptedLicenseDataFile { get; }
        StorageLocation StorageLocation { get; }
        byte[] HardwareId { get; }
    }

    public interface ILicenseData
    {
        byte[] LicenseData { get; }
        string CustomerName { get; }
        StorageLocation StorageLocation { get; }
        ILicense License { get; }
        byte[] HardwareId { get; }
    }

    public interface ILicenseRemovalData
    {
        string ShortenedLicenseKey { get; }
        ILicense License { get; }
    }

    public interface IRawStorageInfo
    {
        StorageLocation Storage { get; }
        byte[] HardwareId { get; }
    }

    public interface IRawDeviceLicensingInfo
    {
        Guid DeviceId { get; }
        IReadOnlyCollection<IEncryptedLicenseFileData> DeviceSideLicenses { get; }
        IReadOnlyCollection<IRawStorageInfo> SupportedStorageCollection { get; }
        IReadOnlyCollection<string> ShortenedLicenseKeys { get; }
        string MacAddress { get; }
        bool IsInEvaluationMode { get; }
        TimeSpan RemainingEvaluationTime { get; }
    }

    public interface IDeviceCommunication
    {
        Task UpdateDeviceInfoFromDeviceAsync();
        Task WriteLicensesToDeviceAsync(IEnumerable<ILicenseData> licenseData);
        Task RemoveLicensesFromDeviceAsync(IEnumerable<ILicenseRemovalData> licenses);
        IRawDeviceLicensingInfo DeviceLicensingInfo { get; }
    }

    public interface IDeviceCommunicationFactory
    {
        /// <summary>The host's communication with the device; null when it has none.</summary>
        Task<IDeviceCommunication> CreateDeviceOperatorAsync(Guid deviceId);
    }

    public class DeviceCommunicationException : Exception
    {
        public DeviceCommunicationException(Guid deviceId)
            : this(deviceId, string.Format("The communication with device {0} failed.", deviceId), null)
        {
        }

        public DeviceCommunicationException(Guid deviceId, string message, Exception innerException)
            : base(message, innerException)
        {
            DeviceId = deviceId;
        }

        public Guid DeviceId { get; }
    }
}
