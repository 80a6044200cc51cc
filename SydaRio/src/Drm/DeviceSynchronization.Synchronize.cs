using System.Collections.Generic;
using System.Threading.Tasks;
using Oblerio.DRM.Client.Contract.Device.Licensing;
using Oblerio.DRM.Client.Contract.Device.Synchronization;

namespace SydaRio.Drm
{
    /// <summary>
    /// Base of the program's own synchronizers; the synchronization itself is left to each of them.
    /// </summary>
    public abstract partial class DeviceSynchronization
    {
        public abstract Task<ISynchronizationResult> SynchronizeAsync(IEnumerable<IDeviceLicensesAdjustment> licensesAssignments, RetrySettings retrySettings = null);
    }
}
