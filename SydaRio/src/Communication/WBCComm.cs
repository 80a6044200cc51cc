using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Oblerio.WBCCommNET;
using SydaRio.Communication.Drm;
using Oblerio.WBCConnection;
using Oblerio.WBCErrors;
using Oblerio.DRM.Client.Contract.LicenseManagement;

namespace SydaRio.Communication
{
    /// <summary>
    /// Wraps one connection to a controller. Only the constructor takes the shared lock, and
    /// Dispose releases it, so an instance created with blockOthers must always be disposed to let
    /// other instances connect.
    /// </summary>
    public class WBCComm : IDisposable
    {
        private CWBCCommNET wbcComm;
        [Flags]
        public enum RuntimeSupport
        {
            Unknown =       0x0,
            SupportsCodesys2 =  0x1,
            SupportsCodesys3 =  0x2,
            SupportsEruntime =  0x4,
            Codesys2Active = 0x8,
            Codesys3Active = 0x10,
            EruntimeActive = 0x20
        }

        /// <summary>
        /// Creates a new instance and connects to the controller.
        /// </summary>
        /// <param name="connectionType">Connection type, "Ethernet" or "RS232"</param>
        /// <param name="connectionSettings">IP address or COM port</param>
        /// <param name="blockOthers">if true, WBCComm will block other WBCComm connections to WBC devices
        /// until this instance has been disposed to avoid control conflicts</param>
        /// <param name="retriesForReboot">true if we should use more retries to detect if the controller is rebooting</param>
        public WBCComm(string connectionType, string connectionSettings, bool blockOthers, bool retriesForReboot = false)
        {
            // Saved so Dispose knows whether this instance holds the static lock and must release
            // it.
            _blockingMutex = blockOthers;
            if (blockOthers)
            {
                // Blocks the calling thread, with no timeout, until any other blocking instance
                // has been disposed.
                _mutex.Wait();
            }
            try
            {
                ConnectionType = connectionType;
                ConnectionSettings = connectionSettings;

                bool serialCommunication = connectionType == "RS232";

                // The serial connection gets 5 for its fourth argument and Ethernet gets 0; the
                // last argument is 5 only when retriesForReboot is set.
                Connection = new CWBCConnection(ConnectionType, ConnectionSettings, 5, (ushort) (serialCommunication ? 5 : 0), (ushort) (retriesForReboot ? 5 : 0));
                wbcComm = new CWBCCommNET(Connection);
                // A connection that is already open and connected is torn down first, so the Open
                // and Connect below always start from a closed state.
                if (Connection.IsOpen() && Connection.IsConnected(0))
                {
                    // disconnect so we can properly open
                    Connection.Disconnect();
                    Connection.Close();
                }
                Connection.Open();

                Connection.Connect(0);
                if (!Connection.IsOpen() || !Connection.IsConnected(0))
                {
                    // kill unused connection that the user doesn't have access to, so we don't
                    // accidentally clear the password from the controller
                    Connection.Disconnect();
                    Connection.Close();
                    // The lock is not released here; the catch below releases it when the
                    // exception passes through.
                    this.wbcComm.Dispose();
                    throw new ControllerCommunicationException(string.Format("Not connected to controller {0}", connectionSettings));
                }
            } catch (Exception)
            {
                // Releases the lock on every failure, because a constructor that throws yields no
                // object whose Dispose could release it.
                Connection?.Dispose();
                if (blockOthers) {
                    _mutex.Release();
                }
                throw;
            }
        }

        public string ConnectionType { get; private set; }

        public string ConnectionSettings { get; private set; }

        private CWBCConnection Connection { get; set; }

        /// <summary>
        /// Get information about the controller connected with the WBC communication
        /// </summary>
        public WbcControllerIdentification GetControllerIdentification()
        {
            // Flags accumulate into this value. Exactly one of the three Active flags is set,
            // because the checks below form an if / else-if chain.
            var runtimeSupport = RuntimeSupport.Unknown;
            if (this.Connection == null || this.wbcComm == null)
            {
                return null;
            }

            try
            {
                // Null means the controller cannot be reached or identified, never a partial
                // result.
                if (!this.Connection.Open())
                {
                    return null;
                }

                if (!this.Connection.IsConnected(0))
                {
                    return null;
                }

                string[] FBCIdentification = new string[14];
                if (this.wbcComm.ReadFBCIdentification(FBCIdentification))
                {
                    if (this.wbcComm.IsERuntimeSupported())
                    {
                        runtimeSupport |= RuntimeSupport.SupportsEruntime;                      
                    }
                    if (this.wbcComm.IsCoDeSysV3Supported())
                    {
                        runtimeSupport |= RuntimeSupport.SupportsCodesys3;
                    }
                    if (this.wbcComm.IsCoDeSysV3Active()) 
                    {
                        runtimeSupport |= RuntimeSupport.Codesys3Active;
                    }
                    else if (this.wbcComm.IsERuntimeActive()) 
                    {
                        runtimeSupport |= RuntimeSupport.EruntimeActive;
                    } 
                    else 
                    {
                        runtimeSupport |= RuntimeSupport.Codesys2Active;
                    }
                    if (this.wbcComm.IsRuntimeSystemSupported(2))
                    {
                        runtimeSupport |= RuntimeSupport.SupportsCodesys2;
                    }

                    // When the controller reports no supported runtime at all, it is treated as a
                    // CoDeSys 2 controller with CoDeSys 2 active.
                    if (!runtimeSupport.HasFlag(RuntimeSupport.SupportsCodesys2) && !runtimeSupport.HasFlag(RuntimeSupport.SupportsCodesys3) && !runtimeSupport.HasFlag(RuntimeSupport.SupportsEruntime))
                    {
                        runtimeSupport = RuntimeSupport.SupportsCodesys2 | RuntimeSupport.Codesys2Active;
                    }

                    var ipMode = FBCIdentification[8] == "0.0.0.0" ? IpMode.Unknown : this.GetIpMode();

                    var info = new WbcControllerIdentification(FBCIdentification, 
                            runtimeSupport, ipMode);
                    // The backup location is read only in this mode, so in other modes
                    // BackupLocation keeps whatever WbcControllerIdentification sets.
                    if (info.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile)
                    {
                        var value = new ushort[1];
                        if (this.wbcComm.ReadRegister(0x0064, 0x0045, value))
                        {
                            // Only bit 0x80 of the register is tested: set means memory card,
                            // clear means flash. For example, 0x0080 gives MemoryCard and 0x0000
                            // gives Flash.
                            info.BackupLocation = (value[0] & 0x80) != 0 ? BackupLocation.MemoryCard : BackupLocation.Flash;
                        }
                    }
                    return info;
                }

                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns false only when neither the license state nor the identification can be read. In
        /// that case ls is still set to Licensed, so callers must check the return value before
        /// relying on ls.
        /// </summary>
        internal bool GetLicenseState(out LicenseState ls, out uint remaining)
        {
            ushort val = 0;
            remaining = 0;
            if (!this.wbcComm.GetLicenseState(ref val, ref remaining))
            {
                // couldn't get license state - check to see if we're a non-licensable controller
                string[] FBCIdentification = new string[14];
                if (this.wbcComm.ReadFBCIdentification(FBCIdentification))
                {
                    // controller supports reading of licensing identification - but not license state. 
                    // therefore, it's not licensable.
                    ls = LicenseState.NotSupported;
                    return true;
                }
                else
                {
                    // controller does not support reading of licensing identification, but neither does it support reading license state, so
                    // it's a legacy controller. these are fully licensed by default, out of the box.
                    ls = LicenseState.Licensed;
                    return false;
                }
            }
            // The raw value is cast without checking, so a value outside 0..2 gives an enum value
            // that has no name.
            ls = (LicenseState)val;
            return true;
        }

        public IEnumerable<string> GetLicenseKeys()
        {
            string[] keys = null;
            if (!this.wbcComm.GetShortenedLicenseKeys(ref keys))
            {
                // A failed read gives an empty sequence instead of null.
                return Enumerable.Empty<string>();
            }
            return keys;
        }

        private readonly static int BytesPerLicense = 37; // length of individual license in bytes

        public List<DrmEncryptedLicenseFileData> ReadLicenses()
        {
            byte[] devId, sdId;
            string[] keys;
            return ReadLicenses(out devId, out sdId, out keys);
        }

        public List<DrmEncryptedLicenseFileData> ReadLicenses(out byte[] deviceHardwareId, out byte[] sdHardwareId, out string[] shortenedLicenseKeys)
        {
            var licenses = new List<DrmEncryptedLicenseFileData>();
            deviceHardwareId = sdHardwareId = null;
            IDictionary<ushort, byte[]> comData = new Dictionary<ushort, byte[]>();
            IDictionary<ushort, byte[]> hardwareData = new Dictionary<ushort, byte[]>();
            shortenedLicenseKeys = null;
            // Licenses are returned only for storage keys that appear in both the license data and
            // the hardware IDs. If either read fails or returns nothing, the list is empty and all
            // out values stay null.
            if (this.wbcComm.GetLicenses(ref comData) && comData.Count > 0)
            {
                if (this.wbcComm.GetHardwareIds(ref hardwareData)  && hardwareData.Count > 0)
                {
                    foreach (var key in hardwareData.Keys)
                    {
                        // Storage keys other than 0 and 1 set no hardware ID, but their licenses
                        // are still added as MemoryCard by the ternary below.
                        if (key == 0) // flash is 0
                        {
                            deviceHardwareId = hardwareData[key];
                        }
                        else if (key == 1) // MemorySlot is 1
                        {
                            sdHardwareId = hardwareData[key];
                        }

                        if (comData.ContainsKey(key))
                        {
                            var data = comData[key];
                            licenses.Add(new DrmEncryptedLicenseFileData(data,
                                key == 0 ? StorageLocation.Flash : StorageLocation.MemoryCard, hardwareData[key]));
                        }
                    }
                    // Buffer for up to 10 keys. The result of this call is not checked, so on
                    // failure the array may keep its empty entries.
                    shortenedLicenseKeys = new string[10];
                    this.wbcComm.GetShortenedLicenseKeys(ref shortenedLicenseKeys);
                }
            }
            return licenses;
        }

        public bool RemoveLicenses(IEnumerable<string> licenseKeys)
        {
            var ok = true;
            foreach (var lic in licenseKeys)
            {
                // Short-circuit: after the first failure, no further RemoveLicense calls are made
                // and the rest of the keys stay on the device.
                ok = ok && this.wbcComm.RemoveLicense(lic);
            }
            return ok;
        }

        public bool WriteLicense(StorageLocation location, string customerName, byte[] data)
        {
            // Storage indices match ReadLicenses: 1 is the memory card and 0 is flash.
            return this.wbcComm.AddLicense(
                location == StorageLocation.MemoryCard ? (ushort)1 : (ushort)0,
                customerName, 
                data);
        }

        /// <summary>
        /// Utility wrapper to execute one or more license operations.
        /// </summary>
        public IDisposable UseLicenseOperation()
        {
            // Use this inside a using block. Begin runs here and commit runs on Dispose.
            return new LicenseOperation(this);
        }

        private bool BeginLicenseOperation()
        {
            return this.wbcComm.BeginLicenseOperations();
        }

        private bool CancelLicenseOperation()
        {
            return this.wbcComm.CancelLicenseOperations();
        }

        private bool CommitLicenseOperation()
        {
            uint reserved = 0;
            return this.wbcComm.CommitLicenseOperations(ref reserved);
        }

        /// <summary>
        /// Utility wrapper class for license operations (committing or canceling as needed)
        /// </summary>
        class LicenseOperation : IDisposable
        {
            private WBCComm _wbc;

            /// <summary>
            /// Throws if begin fails, so no transaction is left to commit.
            /// </summary>
            public LicenseOperation(WBCComm wbc) {
                this._wbc = wbc;
                if (!this._wbc.BeginLicenseOperation())
                {
                    throw new LicenseOperationException(string.Format(Properties.Resources.WbcComm_BeginLicenseTransactionFailed, this._wbc.GetLastErrorString()));
                }
            }

            /// <summary>
            /// Dispose always commits and never cancels, even when the using block exits with an
            /// exception. A failed commit throws out of Dispose and can hide an exception from the
            /// block.
            /// </summary>
            void IDisposable.Dispose()
            {
                if (!this._wbc.CommitLicenseOperation())
                {
                    throw new LicenseOperationException(string.Format(Properties.Resources.WbcComm_CommitLicenseTransactionFailed, this._wbc.GetLastErrorString()));
                }
            }
        }

        /// <summary>
        /// Error texts are built once for the UI culture that is current when the type is first
        /// used.
        /// </summary>
        private static readonly CWBCErrors _errors = new CWBCErrors((uint) CultureInfo.CurrentUICulture.LCID);
        public enum LicenseState
        {
            Licensed = 0,
            Evaluation = 1,
            Expired = 2,

            /// <summary>
            /// Not reported by the device. It is set by GetLicenseState for controllers that cannot
            /// report a license state.
            /// </summary>
            NotSupported = 10000
        }

        private string GetLastErrorString()
        {
            var err = this.wbcComm.GetLastError();
            // Zero means no error is recorded, and the method returns null in that case.
            if (err == 0)
            {
                return null;
            }

            var desc = new CWBCErrorInfo();
            WBCComm._errors.GetDescriptions(err, desc, true);
            // The library returns this placeholder for codes it does not know, so only the numeric
            // code is shown.
            if (desc.ShortDescription().Contains("ERROR_UNKNOWN_SHORT"))
            {
                return string.Format(Properties.Resources.WbcComm_UnknownErrorCode, err);
            }

            return string.Format(Properties.Resources.WbcComm_ErrorCode, desc.LongDescription(), err);
        }

        public enum IpMode
        {
            Unknown = 0, // Unknown (could not determine, i.e. "COM" mode)
            BootP = 1,   // Boot Protocol Client enabled
            Static = 2,  // Static IP
            DHCP = 3     // Dynamic Host Configuration Protocol Client enabled
        }

        private IpMode GetIpMode()
        {
            bool isActivated = false;
            try
            {
                // BootP is checked before DHCP. isActivated is reused, but it only counts when the
                // call that set it succeeds.
                if (this.wbcComm.IsActualIPAddressFromBootP(0, ref isActivated) && isActivated)
                {
                    return IpMode.BootP;
                }

                if (this.wbcComm.IsActualIPAddressFromDHCP(0, ref isActivated) && isActivated)
                {
                    return IpMode.DHCP;
                }

                // Static is the fallback whenever neither query confirms BootP or DHCP, including
                // when those queries fail.
                return IpMode.Static;
            }
            catch
            {
                return IpMode.Unknown;
            }
        }

        /// <summary>
        /// Sets IP and related address properties on the controller
        /// </summary>
        /// <param name="port">The 'connection number' for the controller</param>
        /// <param name="ipAddress">The IP address of the controller</param>
        /// <param name="subnetMask">The subnet mask (optional)</param>
        /// <param name="gateway">The network gateway (optional)</param>
        public bool WriteIpAddress(ushort port, string ipAddress, string subnetMask = null, string gateway = null)
        {
            // Each write runs only if the previous one succeeded. A null mask or gateway is
            // skipped. The gateway is always written to connection 0, whatever the port is.
            return
            this.wbcComm.WriteIPAddress(port, ipAddress) &&
            (subnetMask == null || this.wbcComm.WriteSubnetMask(port, subnetMask)) &&
            (gateway == null || this.wbcComm.WriteGatewayAddress(0, gateway));
        }

        /// <summary>
        /// Saves settings to the controller's flash memory for persistence, needed to save the config changes performed by 
        /// <see cref="WriteIpAddress"/> for example.
        /// </summary>
        public bool SaveParameter()
        {
            return this.wbcComm.SaveFBCParameter();
        }

        public bool UseIpAddressFromStaticConfig(ushort port)
        {
            return this.wbcComm.UseIPAddressFromStaticConfig(port);
        }

        public bool RestartController()
        {
            return this.wbcComm.RestartFBC();
        }

        public Status RestartController(string address)
        {
            return this.RestartController(address, TimeSpan.FromSeconds(120));
        }

        /// <summary>
        /// Asks the controller to restart itself and waits until it's online again or the timeout expires.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="timeout"></param>
        public Status RestartController(string address, TimeSpan timeout)
        {
            if (!this.wbcComm.RestartFBC())
            {
                return Status.CannotRestartController;
            }
            var watch = new Stopwatch();
            watch.Start();
            // Polls about once a second until the connection is back. The timeout is checked only
            // after a failed check and a sleep, so the total wait can exceed it by one poll. The
            // address is not used by CheckConnection.
            while (!this.CheckConnection(address))
            {
                Thread.Sleep(1000);
                if (watch.Elapsed > timeout)
                {
                    return Status.CannotRestartController;
                }
            }
            return Status.Ok;
        }

        /// <summary>
        /// Checks if it's possible to communicate with the device.
        /// (Not supported for legacy controllers),
        /// attempts to re-establish connection if needed.
        /// </summary>
        /// <param name="ip"></param>
        public bool CheckConnection(string ip)
        {
            if (!this.Connection.IsOpen() || !this.Connection.IsConnected(0))
            {
                // Makes a single reconnect attempt per call. The caller does any retrying.
                this.Connection.Reconnect();

                return !(!this.Connection.IsOpen() || !this.Connection.IsConnected(0));
            }
            return true;
        }

        // A semaphore rather than a monitor, so that another thread than the constructor's can release it.
        private static readonly SemaphoreSlim _mutex = new SemaphoreSlim(1, 1);
        private bool _blockingMutex;

        public void Dispose()
        {
            // The connection is closed and disposed whether or not it is still connected, e.g.
            // after the link dropped; a second Dispose finds nothing left to release.
            if (this.Connection != null)
            {
                this.Connection.Disconnect();
                this.Connection.Close();
                this.Connection.Dispose();
                this.Connection = null;
            }

            // If wbcComm is null, the method returns before the lock is released.
            if (this.wbcComm == null)
            {
                return;
            } else
            {
                this.wbcComm.Dispose();
                this.wbcComm = null;
            }
            if (this._blockingMutex) { 
                _mutex.Release();
            }
        }
    }
}
