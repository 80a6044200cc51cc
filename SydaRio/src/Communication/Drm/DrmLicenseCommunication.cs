using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblerio.DRM.Client.Contract.Integration.Device;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio;
using SydaRio.Drm;
using SydaRio.ViewModels;

namespace SydaRio.Communication.Drm
{
    /// <summary>
    /// Implements the communication for drm operations. This class is responsible for handling all drm related 
    /// communication and operations with the controller.
    /// </summary>
    class DrmLicenseCommunication : ILicenseCommuncation, IDisposable, IDeviceCommunication
    {
        private readonly AddLogEntryDelegate _addLogEntry;
        private IControllerCommunication _comm;
        private IControllerInformation _information;
        private DrmIntegration _drm;
        private Guid _deviceId;
        private WBCComm _wbc;
        private int _active;
        private byte[] _lastDeviceHardwareId;
        private byte[] _lastsdHardwareId;

        /// <summary>
        /// Creates a new <see cref="DrmLicenseCommunication"/>.
        /// </summary>
        /// <param name="comm">The communication instance for which this class is used.</param>
        /// <param name="info">The information for the communicated controller. This is needed to get the mac address of the controller.</param>
        /// <param name="drm">The current drm integration instance.</param>
        /// <param name="addLogEntry">The delegate for adding log entries, can be <see langword="null"/>.</param>
        public DrmLicenseCommunication(IControllerCommunication comm, IControllerInformation info, DrmIntegration drm, AddLogEntryDelegate addLogEntry)
        {
            _comm = comm;
            _information = info;
            _drm = drm;
            // A null delegate is replaced by a no-op so every log call in this class can run
            // without a null check.
            _addLogEntry = addLogEntry ?? ((s, t) => { });
            // Ethernet connections use the "TCPIP" transport; every other connection type falls
            // back to "RS232".
            _wbc = new WBCComm(_comm.Type == ControllerConnectionType.Ethernet ? "TCPIP" : "RS232", _comm.Address, false, false);
            // The device id is fetched only after this instance has been registered for the
            // connection.
            _drm.RegisterCommunication(comm, this);
            _deviceId = _drm.GetDeviceId(_comm);
        }

        /// <summary>
        /// Adds a new log entry.
        /// </summary>
        /// <param name="status">The importance of the entry.</param>
        /// <param name="text">A message to log.</param>
        public void Log(LogEntryStatus status, string text)
        {
            _addLogEntry(status, text);
        }

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            // Waits until every async operation started on this instance has decremented the
            // counter. Sleep(0) only yields the time slice, so this spins without a timeout.
            while (_active > 0)
            {
                System.Threading.Thread.Sleep(0);
            }

            // The instance is unregistered before the connection object is disposed.
            _drm.UnregisterCommunication(_comm);
            _wbc.Dispose();
        }

        /// <summary>
        /// Reads the overall license state of the device.
        /// </summary>
        /// <returns>The overall state of the device equals one state out of the <see cref="LicenseState"/> enumeration.</returns>
        public LicenseStateInfo ReadLicenseState()
        {
            _addLogEntry(LogEntryStatus.Info, Properties.Resources.Drm_LicenseCommunication_ReadingLicenseState);
            WBCComm.LicenseState data;
            uint remainingTime;
            var ret = _wbc.GetLicenseState(out data, out remainingTime);
            // A failed read is logged as an error and reported as Unknown with zero remaining
            // time, not as an exception.
            if (!ret)
            {
                _addLogEntry(LogEntryStatus.Error, Properties.Resources.Drm_LicenseCommunication_ReadingLicenseStateFailed);
                return new LicenseStateInfo(TimeSpan.Zero, LicenseState.Unknown);
            }

            // NotSupported returns at once with zero time, and the state itself is not logged.
            if (data == WBCComm.LicenseState.NotSupported)
            {
                return new LicenseStateInfo(TimeSpan.Zero, LicenseState.NotSupported);
            }

            // The device reports the remaining time in seconds, so 3600 becomes a one-hour
            // TimeSpan.
            var retInfo = new LicenseStateInfo(TimeSpan.FromSeconds(remainingTime), LicenseStateFromWbc(data));
            _addLogEntry(LogEntryStatus.Info, retInfo.ToString());
            return retInfo;
        }

        private LicenseState LicenseStateFromWbc(WBCComm.LicenseState ls)
        {
            switch (ls)
            {
                case WBCComm.LicenseState.Licensed:
                    return LicenseState.Licensed;
                case WBCComm.LicenseState.Evaluation:
                    return LicenseState.Evaluation;
                case WBCComm.LicenseState.Expired:
                    return LicenseState.Expired;
                // Any state without a match here, including values added later, is reported as
                // Unknown.
                default:
                    return LicenseState.Unknown;
            }
        }

        /// <summary>
        /// The list of licenses read during the last call of the <see cref="ReadLicenses"/> method.
        /// </summary>
        public List<ILicense> LastReadLicenses { get; private set; }

        /// <summary>
        /// Reads all known licenses on the device.
        /// </summary>
        /// <returns>A list of licenses stored on the device. This could be several files on several storage locations.</returns>
        public IEnumerable<ILicense> ReadLicenses()
        {
            var rawLicenses = _wbc.ReadLicenses();
            // One raw file can yield several licenses, so the results are flattened. The list is
            // cached in LastReadLicenses before it is returned.
            return LastReadLicenses = rawLicenses.SelectMany(x => _drm.LicenseRepository.FromData(x.EncryptedLicenseDataFile, x.HardwareId)).ToList();
        }

        /// <summary>
        /// Updates the <see cref="DeviceLicensingInfo"/> property with up to date information directly from the device.
        /// </summary>
        /// <returns>A task which could be awaited.</returns>
        public Task UpdateDeviceInfoFromDeviceAsync()
        {
            // The counter is raised on the calling thread, before the task is scheduled, so
            // Dispose also waits for work that has not started yet.
            System.Threading.Interlocked.Increment(ref _active);
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var licStateInfo = ReadLicenseState();
                    // A null state skips the return and reaches the generic exception after the
                    // finally block.
                    if (licStateInfo != null)
                    {
                        string[] keys;
                        // The device and memory card hardware ids are kept in fields as well as
                        // being passed into the raw info below.
                        var lics = _wbc.ReadLicenses(out _lastDeviceHardwareId, out _lastsdHardwareId, out keys);
                        LastReadLicenses = lics.SelectMany(x => _drm.LicenseRepository.FromData(x.EncryptedLicenseDataFile, x.HardwareId)).ToList();
                        DeviceLicensingInfo = new RawDeviceLicenseInfo(_deviceId, lics, keys,
                            _lastDeviceHardwareId, _lastsdHardwareId, _information.Identification.MacAddress, licStateInfo);
                        return;
                    }
                }
                catch (Communication.LicenseOperationException ex)
                {
                    // Device-level failures are wrapped so callers only have to handle
                    // DeviceCommunicationException, which carries the device id.
                    throw new DeviceCommunicationException(_deviceId, ex.Message, ex);
                }
                finally
                {
                    System.Threading.Interlocked.Decrement(ref _active);
                }
                // Reached only when no license state could be read.
                throw new DeviceCommunicationException(_deviceId);
            });
        }

        /// <summary>
        /// Writes the given licenses to the device.
        /// </summary>
        /// <param name="licenseData">The license which have to be written this time.</param>
        /// <returns>A task which could be awaited.</returns>
        public Task WriteLicensesToDeviceAsync(IEnumerable<ILicenseData> licenseData)
        {
            System.Threading.Interlocked.Increment(ref _active);
            // The input is enumerated once on the calling thread, so the task works on a fixed
            // snapshot.
            var licensesToWrite = licenseData.ToList();
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // The whole write sequence runs inside one license operation scope, which is
                    // disposed even when a write fails.
                    using (_wbc.UseLicenseOperation())
                    {
                        _addLogEntry(LogEntryStatus.Info, Properties.Resources.Drm_LicenseCommunication_WritingLicenses);
                        // Only licenses without article info, or whose article is marked for
                        // display, are logged. Every license is still written.
                        foreach (var x in licensesToWrite.Select(x => x.License).Where(x => x.ArticleInfo == null || x.ArticleInfo.Display))
                        {
                            _addLogEntry(LogEntryStatus.Info,
                                string.Format("{0} ({1}) - {2}", x.ArticleNumber, x.ArticleInfo != null ? x.ArticleInfo.ArticleDescription : null,
                                    x.LicenseKey.ShortenLicenseKey()));
                        }
                        foreach (var x in licensesToWrite)
                        {
                            // The first failed write aborts the loop. Licenses written before it
                            // stay on the device.
                            if (!_wbc.WriteLicense(x.StorageLocation, x.CustomerName, x.LicenseData))
                            {
                                throw new DeviceCommunicationException(_deviceId);
                            }
                        }
                    }

                    return;
                }
                catch (Communication.LicenseOperationException ex)
                {
                    throw new DeviceCommunicationException(_deviceId, ex.Message, ex);
                }
                finally
                {
                    System.Threading.Interlocked.Decrement(ref _active);
                }
            });
        }

        /// <summary>
        /// Removes the given licenses from the device.
        /// </summary>
        /// <param name="licenses">The licenses which have to be removed this time.</param>
        /// <returns>A task which could be awaited.</returns>
        public Task RemoveLicensesFromDeviceAsync(IEnumerable<ILicenseRemovalData> licenses)
        {
            System.Threading.Interlocked.Increment(ref _active);
            // The input is captured as a list before the task starts, for the same reason as in
            // the write method.
            var licensesToRemove = licenses.ToList();
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    using (_wbc.UseLicenseOperation())
                    {
                        _addLogEntry(LogEntryStatus.Info, Properties.Resources.Drm_LicenseCommunication_RemovingLicenses);
                        // Hidden articles are left out of the log but are still removed.
                        foreach (var x in licensesToRemove.Select(x => x.License).Where(x => x.ArticleInfo == null || x.ArticleInfo.Display))
                        {
                            _addLogEntry(LogEntryStatus.Info,
                                string.Format("{0} ({1}) - {2}", x.ArticleNumber, x.ArticleInfo != null ? x.ArticleInfo.ArticleDescription : null,
                                    x.LicenseKey.ShortenLicenseKey()));
                        }

                        // All licenses are removed in a single call, identified only by their
                        // shortened keys.
                        if (!_wbc.RemoveLicenses(licensesToRemove.Select(x => x.ShortenedLicenseKey)))
                        {
                            throw new DeviceCommunicationException(_deviceId);
                        }
                    }

                    return;
                }
                catch (Communication.LicenseOperationException ex)
                {
                    throw new DeviceCommunicationException(_deviceId, ex.Message, ex);
                }
                finally
                {
                    System.Threading.Interlocked.Decrement(ref _active);
                }
            });
        }

        /// <summary>
        /// Returns the raw licensing data of a device.
        /// </summary>
        public IRawDeviceLicensingInfo DeviceLicensingInfo { get; private set; }

        /// <summary>
        /// The <see cref="Delegate"/> for adding log entries by this class.
        /// </summary>
        /// <param name="status">The importance of the <paramref name="text"/>.</param>
        /// <param name="text">A message to log.</param>
        public delegate void AddLogEntryDelegate(LogEntryStatus status, string text);
    }
}
