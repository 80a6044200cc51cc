/*
 * Declares two events on this partial implementation of IDeviceSynchronization: a plain completion
 * notification, and a device-info-uploaded notification that carries
 * DeviceSynchronizationProcessEventArgs.
 */
using System;
using Oblerio.DRM.Client;
using Oblerio.DRM.Client.Contract;
using Oblerio.DRM.Client.Contract.Device.Licensing;
using Oblerio.DRM.Client.Contract.Device.Synchronization;
using Oblerio.DRM.Client.DeviceSynchronization;
using Oblerio.DRM.Client.DrmService;
using SydaRio.Properties;

namespace SydaRio.Drm
{
    public partial class DeviceSynchronization : IDeviceSynchronization
    {
        public event EventHandler DeviceSynchronizationCompleted;
        public event EventHandler<DeviceSynchronizationProcessEventArgs> DeviceInfoUploaded;
    }
}
