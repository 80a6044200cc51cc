/*
 * Simulates device synchronization for demo use. For each license adjustment it opens a device
 * operator through the DRM integration, writes the licenses to assign, then removes the licenses
 * to remove, blocking on each device call. A device communication failure marks the whole run
 * unsuccessful. On success, the evaluation flags come from a static counter shared by all
 * instances. One device result is returned, built from the first adjustment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblerio.DRM.Client.Contract.Device.Licensing;
using Oblerio.DRM.Client.Contract.Device.Synchronization;
using SydaRio.Communication.Drm;

namespace SydaRio.Drm
{
    /// <summary>
    /// Overrides only SynchronizeAsync from the DRM client's DeviceSynchronization base; the nested
    /// result types are private and reach callers only through their contract interfaces.
    /// </summary>
    public class DemoDeviceSynchronization : DeviceSynchronization
    {
        private readonly DrmIntegration _drm;
        /// <summary>
        /// Shared by every instance and never reset, so a call's evaluation outcome depends on how
        /// many successful synchronizations ran before it in the process.
        /// </summary>
        private static int _demoCounter=0;

        public DemoDeviceSynchronization(DrmIntegration drm)
        {
            _drm = drm;
        }

        public override Task<ISynchronizationResult> SynchronizeAsync(IEnumerable<IDeviceLicensesAdjustment> licensesAssignments, RetrySettings retrySettings = null)
        {
            // Runs the whole loop on a task-pool thread and blocks there on each device call, so
            // the returned task completes only after every adjustment has been processed.
            return Task<ISynchronizationResult>.Factory.StartNew(() =>
            {
                bool successfull = true;

                // Materialized once because it is walked by the loop and read again by First
                // below; an empty list makes First throw, so at least one adjustment is required.
                List<IDeviceLicensesAdjustment> assignments = licensesAssignments.ToList();

                DemoDeviceSynchronization.SynchronizationResult result;

                Oblerio.DRM.Client.Contract.Integration.Device.DeviceCommunicationException exception=null;

                foreach (var assignment in assignments)
                {
                    // Obtaining the operator sits outside the try, so a failure here is not caught
                    // below and faults the returned task instead of clearing the success flag.
                    var device = _drm.DeviceCommunicationFactory.CreateDeviceOperatorAsync(assignment.DeviceId).Result;
                    try
                    {
                        // Each license to assign is paired with the adjustment's storage location
                        // and two new byte buffers of 37 and 12 bytes; writes finish before
                        // removals start because each call is waited on.
                        device.WriteLicensesToDeviceAsync(assignment.LicensesToAssign.Select(x => new DrmLicenseData(new byte[37], assignment.Storage, new byte[12], x)))
                            .Wait();

                        device.RemoveLicensesFromDeviceAsync(assignment.LicensesToRemove.Select(x => new DrmLicenseRemovalData(x)))
                            .Wait();
                    }
                    catch (AggregateException ex)
                    {
                        // Wait wraps failures in AggregateException. Only an inner
                        // DeviceCommunicationException is kept, and other inner types leave null.
                        // A later failing device overwrites an earlier one, yet any failure clears
                        // the success flag.
                        exception = ex.InnerException
                            as Oblerio.DRM.Client.Contract.Integration.Device.DeviceCommunicationException;
                        successfull = false;
                    }
                }

                // Failed runs keep these defaults: not in evaluation, with zero time remaining.
                TimeSpan remainingEvaluationTime = TimeSpan.Zero;
                bool isEvaluationStillActive = false;

                if (successfull)
                {
                    if (++_demoCounter % 4 == 0)
                    {
                        remainingEvaluationTime = TimeSpan.FromDays(5);
                        isEvaluationStillActive = true;
                    }
                    else if (++_demoCounter % 3 == 1)
                    {
                        isEvaluationStillActive = true;
                    }
                }

                // Only one device result is reported, identified by the first adjustment's device
                // id even when several devices were processed; its license list is always empty
                // and unresolved conflicts stay null.
                result = new DemoDeviceSynchronization.SynchronizationResult
                {
                    DeviceSynchronizationResults = new List<IDeviceSynchronizationResult>()
                    {
                        new DemoDeviceSynchronization.DeviceSynchronizationResult
                        {
                            
                            // On failure the reason is always NoConnection, whichever exception
                            // occurred; on success it is the enum's default value.
                            IsSynchronizationSuccessful = successfull,
                            DeviceLicensingInfo = new DemoDeviceSynchronization.DeviceLicensingInfo
                            {
                                DeviceId = assignments.First().DeviceId,
                                IsInEvaluationMode = isEvaluationStillActive,
                                RemainingEvaluationTime = remainingEvaluationTime,
                                Licenses = new List<Oblerio.DRM.Client.Contract.LicenseManagement.ILicense>()
                            },
                            DeviceCommunicationException = exception,
                            FailedReason = successfull ? default(DeviceSynchronizationFailedReason) : DeviceSynchronizationFailedReason.NoConnection
                        }
                    }.AsReadOnly()
                };

                return result;
            });
        }
        private class SynchronizationResult : ISynchronizationResult
        {
            public IReadOnlyCollection<IDeviceSynchronizationResult> DeviceSynchronizationResults { get; set; }
        }

        /// <summary>
        /// DeviceId and ExtendedFailedReason have no setters, so they keep their defaults, an empty
        /// Guid and null; the device id reaches callers through DeviceLicensingInfo instead.
        /// </summary>
        private class DeviceSynchronizationResult : IDeviceSynchronizationResult
        {
            public Guid DeviceId { get; }
            public bool IsSynchronizationSuccessful { get; set; }
            public DeviceSynchronizationFailedReason FailedReason { get; set; }
            public Oblerio.DRM.Client.Contract.Integration.Device.DeviceCommunicationException DeviceCommunicationException { get; set; }
            public IReadOnlyCollection<ILicenseAssignmentConflict> UnresolvedConflicts { get; set; }
            public Oblerio.DRM.Client.Contract.Device.Licensing.IDeviceLicensingInfo DeviceLicensingInfo { get; set; }
            public object ExtendedFailedReason { get; }
        }

        /// <summary>
        /// Members with private setters are never assigned here and stay null; only the id,
        /// licenses, storage and evaluation fields can be set.
        /// </summary>
        private class DeviceLicensingInfo : Oblerio.DRM.Client.Contract.Device.Licensing.IDeviceLicensingInfo
        {
            public Guid DeviceId { get; set; }
            public IReadOnlyCollection<Oblerio.DRM.Client.Contract.LicenseManagement.ILicense> Licenses { get; set; }
            public string DeviceHardwareId { get; private set; }
            [Obsolete]
            public string MemoryCardHardwareId { get; private set; }
            public string CurrentHardwareId { get; private set; }
            public Oblerio.DRM.Client.Contract.LicenseManagement.StorageLocation CurrentStorage { get; set; }
            public IReadOnlyCollection<Oblerio.DRM.Client.Contract.LicenseManagement.StorageLocation> SupportedStorageLocations { get; private set; }
            public string MacAddress { get; private set; }
            public bool IsInEvaluationMode { get; set; }
            public TimeSpan RemainingEvaluationTime { get; set; }
        }
    }
}
