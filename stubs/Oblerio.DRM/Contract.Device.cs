// Stand-in for the maker's DRM client library (Oblerio.DRM): the device contract (what is to change on a
// device, the synchronization that does it, its results and conflicts).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Oblerio.DRM.Client.Contract.Integration.Device;
using Oblerio.DRM.Client.Contract.LicenseManagement;

namespace Oblerio.DRM.Client.Contract.Device.Licensing
{
    /// <summary>The licences to write to and to remove from one device.</summary>
    public interface IDeviceLicensesAdjustment
    {
        Guid DeviceId { get; }
        ICollection<ILicense> LicensesToAssign { get; }
        ICollection<ILicense> LicensesToRemove { get; }
        StorageLocation Storage { get; }
    }

    public interface IDeviceLicensingInfo
    {
        bool IsInEvaluationMode { get; }
        TimeSpan RemainingEvaluationTime { get; }
    }
}

namespace Oblerio.DRM.Client.Contract.Device.Synchronization
{
    using Oblerio.DRM.Client.Contract.Device.Licensing;

    public class RetrySettings
    {
        public int RetryCount { get; set; }
        /// <summary>The wait before a retry, in milliseconds.</summary>
        public int Delay { get; set; }
    }

    public enum DeviceSynchronizationFailedReason
    {
        ReasonUnknown = 0,
        NoConnection,
        DeviceCommunicationFailed,
        /// <summary>The device lacks the storage the licences are to be written to.</summary>
        StorageNotAvailable,
        UnresolvedConflicts,
    }

    public interface ILicenseAssignmentConflict
    {
    }

    public interface IDeviceSynchronizationResult
    {
        bool IsSynchronizationSuccessful { get; }
        DeviceSynchronizationFailedReason FailedReason { get; }
        DeviceCommunicationException DeviceCommunicationException { get; }
        IDeviceLicensingInfo DeviceLicensingInfo { get; }
    }

    public interface ISynchronizationResult
    {
        IReadOnlyCollection<IDeviceSynchronizationResult> DeviceSynchronizationResults { get; }
    }

    public class DeviceSynchronizationProcessEventArgs : EventArgs
    {
    }

    public interface IDeviceSynchronization
    {
        Task<ISynchronizationResult> SynchronizeAsync(IEnumerable<IDeviceLicensesAdjustment> licensesAssignments, RetrySettings retrySettings = null);
    }

    public enum LicenseAssignmentConflictType
    {
        /// <summary>The licence to write is assigned to another device.</summary>
        LicenseAssignedToOtherDevice,
        /// <summary>The licence to remove is not on the device.</summary>
        LicenseMissingOnDevice,
    }

    public interface ILicenseAssignmentConflictResolveInfo
    {
        Guid DeviceId { get; }
        LicenseAssignmentConflictType ConflictType { get; }
        IEnumerable<string> ConflictLicenseKeys { get; }
        /// <summary>Set by the resolver to resolve the conflict: a licence assigned to another device is written all the same.</summary>
        bool ResolveConflict { get; set; }
    }

    public enum LicenseAssignmentConflictResolveResult
    {
        Continue,
        Cancel,
    }

    public interface ILicenseAssignmentConflictResolver
    {
        LicenseAssignmentConflictResolveResult Resolve(IReadOnlyCollection<ILicenseAssignmentConflictResolveInfo> invalidLicenseAssignments);
    }
}
