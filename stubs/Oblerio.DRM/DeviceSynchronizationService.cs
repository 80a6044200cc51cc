// Stand-in for the maker's DRM client library (Oblerio.DRM): device synchronization. It works out what
// to write to and remove from each device, drives the host's device communication to do it, asks the
// host about conflicts and keeps the repository's licence statuses in step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblerio.DRM.Client.Contract.Device.Licensing;
using Oblerio.DRM.Client.Contract.Device.Synchronization;
using Oblerio.DRM.Client.Contract.Integration;
using Oblerio.DRM.Client.Contract.Integration.Device;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using Oblerio.DRM.Client.LicenseManagement;
using Oblerio.DRM.Contract.Logging;

namespace Oblerio.DRM.Client.DeviceSynchronization
{
    internal class DeviceSynchronizationService : IDeviceSynchronization
    {
        private readonly IDrmIntegration _integration;
        private readonly LicenseRepository _repository;
        private readonly ILogger _logger;

        internal DeviceSynchronizationService(IDrmIntegration integration, LicenseRepository repository, ILogger logger)
        {
            _integration = integration;
            _repository = repository;
            _logger = logger;
        }

        public Task<ISynchronizationResult> SynchronizeAsync(IEnumerable<IDeviceLicensesAdjustment> licensesAssignments, RetrySettings retrySettings = null)
        {
            var adjustments = licensesAssignments.ToList();
            return Task.Run<ISynchronizationResult>(() =>
            {
                var results = new List<DeviceResult>();
                foreach (var adjustment in adjustments)
                {
                    var result = Synchronize(adjustment);
                    for (int retry = 0; !result.IsSynchronizationSuccessful && result.FailedReason != DeviceSynchronizationFailedReason.UnresolvedConflicts
                                        && retrySettings != null && retry < retrySettings.RetryCount; retry++)
                    {
                        _logger.Warn(string.Format("Synchronization of device {0} failed ({1}), retrying", adjustment.DeviceId, result.FailedReason));
                        Thread.Sleep(retrySettings.Delay);
                        result = Synchronize(adjustment);
                    }
                    results.Add(result);
                }
                return new SynchronizationResult { DeviceSynchronizationResults = results };
            });
        }

        private DeviceResult Synchronize(IDeviceLicensesAdjustment adjustment)
        {
            var result = new DeviceResult { DeviceId = adjustment.DeviceId };
            try
            {
                var device = _integration.DeviceCommunicationFactory.CreateDeviceOperatorAsync(adjustment.DeviceId).Result;
                if (device == null)
                {
                    result.FailedReason = DeviceSynchronizationFailedReason.NoConnection;
                    return result;
                }

                device.UpdateDeviceInfoFromDeviceAsync().Wait();
                var info = device.DeviceLicensingInfo;
                var storage = info.SupportedStorageCollection.FirstOrDefault(s => s.Storage == adjustment.Storage);
                if (storage == null && adjustment.LicensesToAssign.Count > 0)
                {
                    result.FailedReason = DeviceSynchronizationFailedReason.StorageNotAvailable;
                    return result;
                }
                var hardwareId = LicenseBlock.ToHex(storage?.HardwareId);
                var onDevice = info.DeviceSideLicenses
                    .SelectMany(d => _repository.FromEncryptedLicenseData(d.EncryptedLicenseDataFile, d.HardwareId))
                    .Select(l => l.LicenseKey).ToList();

                // A licence on the device already is not written again.
                var toWrite = adjustment.LicensesToAssign
                    .Where(l => !onDevice.Any(l.IsTheSameLicense) && !adjustment.LicensesToRemove.Any(r => r.IsTheSameLicense(l.LicenseKey))).ToList();
                var toRemove = adjustment.LicensesToRemove.Where(l => onDevice.Any(l.IsTheSameLicense)).ToList();

                // Conflicts: a licence to write that is bound to another device, a licence to remove that is not on the device.
                var conflicts = new List<ConflictInfo>();
                var elsewhere = toWrite.Where(l =>
                {
                    var known = _repository.Find(l.LicenseKey);
                    return known != null && known.Status == LicenseStatus.Assigned && known.HardwareId != null && known.HardwareId != hardwareId;
                }).ToList();
                if (elsewhere.Count > 0)
                {
                    conflicts.Add(new ConflictInfo(adjustment.DeviceId, LicenseAssignmentConflictType.LicenseAssignedToOtherDevice, elsewhere));
                }
                var missing = adjustment.LicensesToRemove.Except(toRemove).ToList();
                if (missing.Count > 0)
                {
                    conflicts.Add(new ConflictInfo(adjustment.DeviceId, LicenseAssignmentConflictType.LicenseMissingOnDevice, missing));
                }
                if (conflicts.Count > 0)
                {
                    if (_integration.LicenseAssignmentConflictResolver.Resolve(conflicts) != LicenseAssignmentConflictResolveResult.Continue)
                    {
                        result.FailedReason = DeviceSynchronizationFailedReason.UnresolvedConflicts;
                        return result;
                    }
                    // A licence bound to another device is written only when the resolver resolves that conflict.
                    toWrite = toWrite.Where(l => conflicts.All(c => c.ResolveConflict || !c.Licenses.Contains(l))).ToList();
                }

                if (toWrite.Count > 0)
                {
                    device.WriteLicensesToDeviceAsync(toWrite.Select(l => new BlockLicenseData(l, adjustment.Storage, storage.HardwareId)).ToList()).Wait();
                    _repository.UpdateStatus(toWrite, LicenseStatus.Assigned, hardwareId, info.MacAddress);
                }
                if (toRemove.Count > 0)
                {
                    device.RemoveLicensesFromDeviceAsync(toRemove.Select(l => new LicenseRemovalData(l)).ToList()).Wait();
                    _repository.UpdateStatus(toRemove, LicenseStatus.Reset, null, null);
                }

                // The state after the synchronization.
                device.UpdateDeviceInfoFromDeviceAsync().Wait();
                info = device.DeviceLicensingInfo;
                result.DeviceLicensingInfo = new DeviceLicensingInfo
                {
                    IsInEvaluationMode = info.IsInEvaluationMode,
                    RemainingEvaluationTime = info.RemainingEvaluationTime,
                };
                result.IsSynchronizationSuccessful = true;
                _logger.InfoFormat("Device {0} synchronized: {1} licences written, {2} removed", adjustment.DeviceId, toWrite.Count, toRemove.Count);
            }
            catch (AggregateException ex)
            {
                _logger.Error("Device synchronization failed", ex);
                result.FailedReason = DeviceSynchronizationFailedReason.DeviceCommunicationFailed;
                result.DeviceCommunicationException = ex.Flatten().InnerExceptions.OfType<DeviceCommunicationException>().FirstOrDefault();
            }
            return result;
        }

        private class BlockLicenseData : ILicenseData
        {
            public BlockLicenseData(ILicense license, StorageLocation storage, byte[] hardwareId)
            {
                License = license;
                StorageLocation = storage;
                HardwareId = hardwareId;
                CustomerName = license.CustomerName;
                LicenseData = LicenseBlock.Create(license, hardwareId);
            }

            public byte[] LicenseData { get; }
            public string CustomerName { get; }
            public StorageLocation StorageLocation { get; }
            public ILicense License { get; }
            public byte[] HardwareId { get; }
        }

        private class LicenseRemovalData : ILicenseRemovalData
        {
            public LicenseRemovalData(ILicense license)
            {
                License = license;
                ShortenedLicenseKey = LicenseBlock.ShortenKey(license.LicenseKey);
            }

            public string ShortenedLicenseKey { get; }
            public ILicense License { get; }
        }

        private class ConflictInfo : ILicenseAssignmentConflictResolveInfo
        {
            public ConflictInfo(Guid deviceId, LicenseAssignmentConflictType type, List<ILicense> licenses)
            {
                DeviceId = deviceId;
                ConflictType = type;
                Licenses = licenses;
            }

            public List<ILicense> Licenses { get; }
            public Guid DeviceId { get; }
            public LicenseAssignmentConflictType ConflictType { get; }
            public IEnumerable<string> ConflictLicenseKeys => Licenses.Select(l => l.LicenseKey);
            public bool ResolveConflict { get; set; }
        }

        private class DeviceLicensingInfo : IDeviceLicensingInfo
        {
            public bool IsInEvaluationMode { get; set; }
            public TimeSpan RemainingEvaluationTime { get; set; }
        }

        private class DeviceResult : IDeviceSynchronizationResult
        {
            public Guid DeviceId { get; set; }
            public bool IsSynchronizationSuccessful { get; set; }
            public DeviceSynchronizationFailedReason FailedReason { get; set; }
            public DeviceCommunicationException DeviceCommunicationException { get; set; }
            public IDeviceLicensingInfo DeviceLicensingInfo { get; set; }
        }

        private class SynchronizationResult : ISynchronizationResult
        {
            public IReadOnlyCollection<IDeviceSynchronizationResult> DeviceSynchronizationResults { get; set; }
        }
    }
}
