/*
 * Collects what a connected controller supports and keeps it for later queries: its
 * identification, how far backup and restore work, whether an SD card is present, whether PLC port
 * authentication is on, and whether SFTP or SSH can be used. ReadInformation is the entry point.
 * It calls ReadIdentification, which tries the secured ports with optional SSH and WBM fallbacks.
 * It may then call ReadPlcInformation, which opens a PLC session, loads the device support list
 * from XML and parses browser command replies, and afterwards it probes port authentication, SD
 * card and SSH status. BaseSeries, RestoreIpSettingsMode, SupportsSftp and BackupLocation are
 * copied from Identification in ReadIdentification, so identification has to be read before the
 * derived properties mean anything. Setting Identification, PlcConnectionState or
 * PlcPortAuthenticationState raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using PlcHandlerNet;
using SydaRio.Data;
using static SydaRio.Communication.WBCComm;

namespace SydaRio.Communication
{
    class ControllerInformation : IControllerInformation, INotifyPropertyChanged
    {
        /// <summary>
        /// Every read in this class goes through this object; it is set once by the constructor.
        /// </summary>
        public IControllerCommunication Communication { get; private set; }
        /// <summary>
        /// Copied from Identification by ReadIdentification; it is Unknown when no identification
        /// could be obtained.
        /// </summary>
        public BaseSeries BaseSeries { get; private set; }

        /// <summary>
        /// Filled by CreateBackupAndRestoreList during ReadPlcInformation; it stays as it was when
        /// none of the XML files exists.
        /// </summary>
        public ControllerSupportList BackupAndRestoreSupportedList { get; set; }
        public ControllerSupportList SecureShellControllers { get; set; }
        /// <summary>
        /// RestoreCfgFile marks the controllers that ReadInformation treats like a Pfc for the port
        /// authentication check and whose SD card it looks for over SFTP.
        /// </summary>
        public RestoreIpSettingsMode RestoreIpSettingsMode { get; private set; }

        /// <summary>
        /// True for the Pfc series or for RestoreCfgFile controllers, and only once an
        /// identification exists.
        /// </summary>
        public bool SupportsSftp { get; private set; }
        /// <summary>
        /// Falls back to UseXml when no identification was read.
        /// </summary>
        public BackupLocation BackupLocation { get; private set; }

        /// <summary>
        /// Written only inside ReadPlcInformation; it is true only when SupportsPlcFileTransfer
        /// holds and the communication reports multiple-directory support.
        /// </summary>
        public bool SupportsPlcMultipleDirectory { get; private set; }
        /// <summary>
        /// Worked cases: a Standard750 with FirmwareIndex 12 over Ethernet gives false, the same
        /// device over serial gives true, a Standard750 with FirmwareIndex 11 and
        /// RestoreIpSettingsMode None gives true, any other series gives true, and no
        /// identification gives false.
        /// </summary>
        public bool SupportsPlcFileTransfer
        {
            get
            {
                if (Identification != null)
                {
                    if (BaseSeries == BaseSeries.Standard750)
                    {
                        if (Identification.FirmwareIndex >= 12 || Identification.RestoreIpSettingsMode != RestoreIpSettingsMode.None)
                        {
                            return Communication != null && Communication.Type == ControllerConnectionType.Serial;
                        }
                    }

                    return true;
                }

                return false;
            }
        }
        /// <summary>
        /// Set to true in ReadPlcInformation when multiple directories are supported or when the
        /// fds reply contains an SD card line; this class never sets it back to false.
        /// </summary>
        public bool SupportsExtendedFds { get; private set; }

        /// <summary>
        /// True only for an identified Pfc-series controller.
        /// </summary>
        public bool SupportsSecureShell
        {
            get
            {
                return Identification != null && BaseSeries == BaseSeries.Pfc;
            }
        }


        /// <summary>
        /// Raises PropertyChanged on every set, even when the value does not change.
        /// </summary>
        public ConnectionState PlcConnectionState
        {
            get { return _plcConnectionState; }
            set
            {
                _plcConnectionState = value;
                OnPropertyChanged("PlcConnectionState");
            }
        }

        /// <summary>
        /// Assigned either through the Identification setter or directly by SetMacAddress, which
        /// raises no notification.
        /// </summary>
        private WbcControllerIdentification _identification;
        private ConnectionState _plcConnectionState;
        private PlcPortAuthenticationState _plcPortAuthenticationState;

        /// <summary>
        /// Nothing is read here; call ReadIdentification or ReadInformation before relying on any
        /// derived property.
        /// </summary>
        public ControllerInformation(IControllerCommunication communication)
        {
            Communication = communication;
        }

        /// <summary>
        /// Written by ReadInformation and kept between calls; a notification is raised on every
        /// set.
        /// </summary>
        public PlcPortAuthenticationState PlcPortAuthenticationState
        {
            get { return _plcPortAuthenticationState; }
            set
            {
                _plcPortAuthenticationState = value;
                OnPropertyChanged("PlcPortAuthenticationState");
            }
        }

        /// <summary>
        /// The onlyMissing flag skips steps whose results are already known: identification is
        /// re-read only when it is absent or its Type is null or empty, and PLC and SSH checks run
        /// only while BackupRestoreSupport is Unknown. The requirePlc flag gates everything that
        /// needs a PLC session, and requireSecurity gates the SFTP login test.
        /// </summary>
        public void ReadInformation(bool onlyMissing, bool requirePlc, bool requireSecurity)
        {
            if (!onlyMissing || Identification == null || string.IsNullOrEmpty(Identification.Type))
            {
                ReadIdentification();
            }

            // Example: with requirePlc true and onlyMissing true, after an earlier call has set
            // FullSupport, this is false, and both the PLC read and the port authentication
            // decision are skipped.
            bool requirePlcPermissions = requirePlc && (!onlyMissing || BackupRestoreSupport == BackupRestoreSupport.Unknown);
            if (requirePlcPermissions)
            {
                ReadPlcInformation();
            }

            // RestoreCfgFile controllers are asked about port authentication directly, like a Pfc,
            // and get their SD card searched over SFTP.
            bool IsPcsSd = RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile;

            bool isPfc = BaseSeries == BaseSeries.Pfc;
            // On a Pfc the authentication hint counts only when the Codesys2Active flag is set; on
            // other series it counts whenever the communication reports it.
            bool possibleAuthError = Communication.HasPossiblePortAuthenticationError && (!isPfc || (Identification != null && Identification.RuntimeSupport.HasFlag(WBCComm.RuntimeSupport.Codesys2Active)));

            // The three branches: no hint gives Disabled; a hint that counts leads to a probe; a
            // hint on a Pfc without Codesys2Active gives ProbablyEnabled without probing, in the
            // last branch.
            if (requirePlcPermissions && !Communication.HasPossiblePortAuthenticationError)
            {
                PlcPortAuthenticationState = PlcPortAuthenticationState.Disabled;
            }
            else if (requirePlcPermissions && possibleAuthError)
            {
                // Set before probing, so the state stays ProbablyEnabled when the check fails or
                // reports that authentication is off.
                PlcPortAuthenticationState = PlcPortAuthenticationState.ProbablyEnabled;
                // Pfc and RestoreCfgFile controllers can be asked directly; others are probed by
                // switching authentication off and reading the PLC again.
                if (isPfc || IsPcsSd)
                {
                    bool isEnabled;
                    if (Communication.CheckPortAuthentication(out isEnabled) && isEnabled)
                    {
                        PlcPortAuthenticationState = PlcPortAuthenticationState.Enabled;
                    }
                }
                else if (PlcPortAuthenticationState != PlcPortAuthenticationState.Enabled)
                {
                    // If switching authentication off makes the hint disappear on a second
                    // ReadPlcInformation, authentication was what blocked access, so the state
                    // becomes Enabled.
                    if (Communication.DisablePortAuthentication(false))
                    {
                        try
                        {
                            ReadPlcInformation();
                            if (!Communication.HasPossiblePortAuthenticationError)
                            {
                                PlcPortAuthenticationState = PlcPortAuthenticationState.Enabled;
                            }
                        }
                        finally
                        {
                            // Runs even when the re-read throws, so authentication is switched
                            // back on after the probe.
                            Communication.EnablePortAuthentication(false);
                        }
                    }
                }
            }
            else if (requirePlcPermissions && Communication.HasPossiblePortAuthenticationError)
            {
                // Only reached for a Pfc whose Codesys2Active flag is not set.
                PlcPortAuthenticationState = PlcPortAuthenticationState.ProbablyEnabled;
            }

            // Follows the same onlyMissing rule as the PLC step but does not depend on requirePlc.
            bool checkPfcSshStatus = BaseSeries == BaseSeries.Pfc && (!onlyMissing || BackupRestoreSupport == BackupRestoreSupport.Unknown);

            // Search SD card drive
            if (IsPcsSd && SdCard == SdCard.Unknown && RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile)
            {
                // The search runs only while SdCard is still Unknown; finding the card raises the
                // backup level to FullSupport.
                ReadSdSftpDrives();
                if (SdCard == SdCard.Available)
                {
                    BackupRestoreSupport = BackupRestoreSupport.FullSupport;
                }
            }

            // Test sftp connection for valid login
            else if (SupportsSftp && Communication.FtpSettings.UseSftpIfSupported && requireSecurity && !checkPfcSshStatus)
            {
                // Opening and disposing the session exercises the SFTP login without transferring
                // anything. It is skipped when the Pfc SSH check below runs.
                using (Communication.UseFtp()) { }
            }

            if (checkPfcSshStatus)
            {
                ReadPfcBackupRestoreSupport();
            }
        }

        /// <summary>
        /// Starts from PartialSupport and raises it to FullSupport when the remote shell reports
        /// that /sbin/retain_data exists. Any exception from the command itself is swallowed and
        /// leaves PartialSupport. A ControllerCommunicationException outside the inner try resets
        /// the value to Unknown, so a later onlyMissing call tries again.
        /// </summary>
        private void ReadPfcBackupRestoreSupport()
        {
            try
            {
                BackupRestoreSupport = BackupRestoreSupport.PartialSupport;
                using (Communication.UseSshWithUnlock())
                {
                    try
                    {
                        // The shell prints the exit status of test; for example, the reply "0\n"
                        // trims to "0" and gives FullSupport, while "1" leaves PartialSupport.
                        var result = Communication.ExecuteSecureShellCommand("test -f /sbin/retain_data; echo $?");
                        if (!string.IsNullOrEmpty(result) && result.Trim().EndsWith("0"))
                        {
                            BackupRestoreSupport = BackupRestoreSupport.FullSupport;
                        }
                    }
                    catch { }
                }
            }
            catch (ControllerCommunicationException)
            {
                BackupRestoreSupport = BackupRestoreSupport.Unknown;
            }
        }

        /// <summary>
        /// On a Pfc this only opens and closes a PLC session when Codesys2Active is set, and it
        /// changes no property here. For other series it reads the support list, the browser
        /// command list, the login state and the fds reply.
        /// </summary>
        public void ReadPlcInformation()
        {
            if (BaseSeries == BaseSeries.Pfc)
            {
                if ((Identification != null) && Identification.RuntimeSupport.HasFlag(WBCComm.RuntimeSupport.Codesys2Active))
                {
                    // Nothing is read in the session; ReadInformation checks
                    // Communication.HasPossiblePortAuthenticationError right after this call.
                    using (Communication.UsePlc())
                    {
                    }
                }
                return;
            }

            // Set before the session, so an exception thrown below leaves PartialSupport, which
            // also stops onlyMissing calls from repeating this read.
            BackupRestoreSupport = BackupRestoreSupport.PartialSupport;
            using (Communication.UsePlc())
            {
                // Read Controller List
                CreateBackupAndRestoreList();

                // Check if controller supports reading FDS information
                SupportsPlcMultipleDirectory = SupportsPlcFileTransfer && Communication.CheckPlcMultipleDirectorySupport();

                // The "?" command lists the browser commands; a line starting with "backup " means
                // the controller offers the backup command.
                var response = Communication.ExecutePlcBrowserCommand("?");
                string[] lines = Lines(response);

                BackupRestoreSupport = lines.Any(x => x.StartsWith("backup ")) ? BackupRestoreSupport.FullSupport : 
                                       BackupRestoreSupport.PartialSupport;

                // Over a serial link without multiple-directory support, this overrides both
                // earlier results with NoSupport.
                if (Communication.Type == ControllerConnectionType.Serial && !SupportsPlcMultipleDirectory)
                {
                    BackupRestoreSupport = BackupRestoreSupport.NoSupport;
                }

                // V3-runtime controllers skip the login and keep the admin state. Others log in
                // with the stored standard credentials, and when none are stored the state also
                // stays BROWSER_ADMIN.
                var loginState = LoginState.BROWSER_ADMIN;
                if (Identification == null || !Identification.IsV3RuntimeActive)
                {
                    var credentials = Communication.CommunicationSettings.LoginHandler.GetCredentials(CredentialType.Standard, Communication.Address, LoginType.Plc);
                    if (credentials != null)
                    {
                        loginState = Communication.Login(credentials.User, credentials.Password);
                    }
                }
                
                // Any other login result leaves SdCard Unknown and returns before fds is sent; the
                // backup level decided above is kept.
                if (loginState != LoginState.BROWSER_GUEST && loginState != LoginState.BROWSER_ADMIN)
                {
                    SdCard = SdCard.Unknown;
                    return;
                }

                if (SupportsPlcMultipleDirectory)
                {
                    SupportsExtendedFds = true;
                }

                response = Communication.ExecutePlcBrowserCommand("fds");
                lines = Lines(response);

                try
                {
                    // Zero lines give Unknown, a single line falls back to the device list by
                    // order number, and two or more lines are searched for an SD card entry.
                    if (lines.Length == 0)
                    {
                        SdCard = SdCard.Unknown;
                    }
                    else if (lines.Length == 1)
                    {
                        SdCard = GetFallbackSdCardState();
                    }
                    else if (lines.Length >= 2)
                    {
                        // Example: "S: 1024 kBytes" ends in "ytes" and gives Available, "SD card
                        // not available" gives NotAvailable, and "S: read failure" gives Error.
                        // "not supported" is tested before "not available".
                        string sdCardLine = lines.FirstOrDefault(x => x.StartsWith("S:") | x.StartsWith("SD card"));
                        if (string.IsNullOrEmpty(sdCardLine))
                        {
                            SdCard = SdCard.Unknown;
                        }
                        else
                        {
                            SupportsExtendedFds = true;
                            if (sdCardLine.Contains("not supported"))
                            {
                                SdCard = SdCard.NotSupported;
                            }
                            else if (sdCardLine.Contains("not available"))
                            {
                                SdCard = SdCard.NotAvailable;
                            }
                            else if (sdCardLine.EndsWith("ytes"))
                            {
                                SdCard = SdCard.Available;
                            }
                            else
                            {
                                SdCard = SdCard.Error;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // This also catches failures from GetFallbackSdCardState, for example when no
                    // device list was loaded, and turns them into Error.
                    SdCard = SdCard.Error;
                }
            }
        }

        /// <summary>
        /// The card counts as present when the directory "/S:/" exists in an FTP session. Its
        /// absence gives NotSupported, not NotAvailable.
        /// </summary>
        private void ReadSdSftpDrives()
        {
            using (Communication.UseFtp())
            {
                SdCard = Communication.DirectoryExists("/S:/") ? SdCard.Available : SdCard.NotSupported;
            }
        }

        /// <summary>
        /// Looks for BackupRestoreDeviceList.xml in the current directory, in a folder under local
        /// application data and beside the executing assembly, and passes every copy that exists,
        /// in that order, to ControllerSupportList.CreateFromFiles. When none exists it returns
        /// false and leaves the list untouched.
        /// </summary>
        private bool CreateBackupAndRestoreList()
        {
            var files = new List<string>();
            const string fileName = "BackupRestoreDeviceList.xml";

            string local = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            string appData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "OBLERIO Software", "SydaRio", fileName);
            string besideAssembly = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);

            if (File.Exists(local))
            {
                files.Add(local);
            }

            if (File.Exists(appData))
            {
                files.Add(appData);
            }

            if (File.Exists(besideAssembly))
            {
                files.Add(besideAssembly);
            }

            if (!files.Any())
            {
                return false;
            }

            BackupAndRestoreSupportedList = ControllerSupportList.CreateFromFiles(files.ToArray());
            return true;
        }

        /// <summary>
        /// Returns Available when any device in the list with SupportSdCard set has a key matching
        /// Identification.OrderNumber under MainEquals. It needs both the list and Identification
        /// to be non-null and is called only inside the try in ReadPlcInformation.
        /// </summary>
        private SdCard GetFallbackSdCardState()
        {
            bool sdSupport = BackupAndRestoreSupportedList.Devices
                .Where(x => x.Value.SupportSdCard && Identification.OrderNumber.MainEquals(x.Key)).ToList().Any();
            return sdSupport ? SdCard.Available : SdCard.NotSupported;
        }

        /// <summary>
        /// Tries WBC communication first. On a ControllerCommunicationException it tries SSH and
        /// then WBM, as far as AllowSecuredPortFallbacks allows; the &gt;= comparisons mean that
        /// allowing Wbm also allows Ssh. If every allowed attempt fails, Identification keeps its
        /// previous value, and the four derived fields are recomputed from it either way.
        /// </summary>
        public void ReadIdentification()
        {
            try
            {
                Identification = Communication.SecuredPorts.ReadIdentificationWbcComm();
            }
            catch (ControllerCommunicationException)
            {
                if (Communication.CommunicationSettings.AllowSecuredPortFallbacks >= AllowSecuredPortFallback.Ssh)
                {
                    try
                    {
                        Identification = Communication.SecuredPorts.ReadIdentificationSsh();
                    }
                    catch (SecuredPortsSshException)
                    {
                        if (Communication.CommunicationSettings.AllowSecuredPortFallbacks >= AllowSecuredPortFallback.Wbm)
                        {
                            Identification = Communication.SecuredPorts.ReadIdentificationWbm();
                        }
                    }
                }
            }

            BaseSeries = Identification == null ? BaseSeries.Unknown : Identification.BaseSeries;
            RestoreIpSettingsMode = Identification == null ? RestoreIpSettingsMode.None : Identification.RestoreIpSettingsMode;
            // The | operator evaluates both comparisons, which gives the same result as || here.
            SupportsSftp = Identification != null && ((BaseSeries == BaseSeries.Pfc) | (RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile));
            BackupLocation = Identification == null ? BackupLocation.UseXml : Identification.BackupLocation;
        }

        /// <summary>
        /// Unknown is the value that onlyMissing calls treat as not yet read.
        /// </summary>
        public BackupRestoreSupport BackupRestoreSupport { get; private set; }
        /// <summary>
        /// Stays Unknown until ReadPlcInformation or ReadSdSftpDrives decides; ReadInformation
        /// searches over SFTP only while it is Unknown.
        /// </summary>
        public SdCard SdCard { get; private set; }

        /// <summary>
        /// Example: FullSupport on a Standard750 with SdCard NotAvailable and BackupLocation UseXml
        /// gives false; the same with SdCard NotSupported gives true, and any Pfc with FullSupport
        /// gives true.
        /// </summary>
        public bool CanDoFullBackup
        {
            get
            {
                return (
                    // Full Backup is supported on the device
                    BackupRestoreSupport == SydaRio.Communication.BackupRestoreSupport.FullSupport
                ) && (
                    // Backup device is supported
                    (BaseSeries == BaseSeries.Pfc) || (SdCard == SdCard.NotSupported || 
                                                       SdCard == SdCard.Available || 
                                                       BackupLocation == BackupLocation.DriveA));
            }
        }

        /// <summary>
        /// Seeds an identification only when none exists, without a notification and without
        /// updating BaseSeries or the other copied fields. ReadInformation with onlyMissing still
        /// re-reads when the seeded object's Type is null or empty.
        /// </summary>
        public void SetMacAddress(string MacAddress)
        {
            if (_identification == null)
            {
                _identification = new WbcControllerIdentification(MacAddress);
            }
        }

        /// <summary>
        /// Returns an empty string without an identification. Otherwise it builds one "label:
        /// value" line per identification string, with the label taken from the resource
        /// WbcComm_Identification plus the string's index (index 0 uses WbcComm_Identification0),
        /// followed by three runtime lines joined with newlines.
        /// </summary>
        public string GetControllerIdentificationWithDescription()
        {
            if (Identification == null)
            {
                return "";
            }

            // NotSupported unless the Supports flag is set; Active when the matching active flag
            // is also set, otherwise Supported.
            string runtimeCodesys2 = Identification.RuntimeSupport.HasFlag(RuntimeSupport.SupportsCodesys2)
                                        ? Identification.RuntimeSupport.HasFlag(RuntimeSupport.Codesys2Active)
                                            ? Properties.Resources.WbcComm_Identification_Runtime_Active
                                            : Properties.Resources.WbcComm_Identification_Runtime_Supported
                                        : Properties.Resources.WbcComm_Identification_Runtime_NotSupported;

            string runtimeCodesys3 = Identification.RuntimeSupport.HasFlag(RuntimeSupport.SupportsCodesys3)
                                        ? Identification.RuntimeSupport.HasFlag(RuntimeSupport.Codesys3Active)
                                            ? Properties.Resources.WbcComm_Identification_Runtime_Active
                                            : Properties.Resources.WbcComm_Identification_Runtime_Supported
                                        : Properties.Resources.WbcComm_Identification_Runtime_NotSupported;

            string runtimeEruntime = Identification.RuntimeSupport.HasFlag(RuntimeSupport.SupportsEruntime)
                                         ? Identification.RuntimeSupport.HasFlag(RuntimeSupport.EruntimeActive)
                                            ? Properties.Resources.WbcComm_Identification_Runtime_Active
                                            : Properties.Resources.WbcComm_Identification_Runtime_Supported
                                        : Properties.Resources.WbcComm_Identification_Runtime_NotSupported;

            return string.Join(Environment.NewLine, 
                Identification.Strings.Select((s, i) => 
                    string.Format("{1}: {0}", s, Properties.Resources.ResourceManager.GetString(string.Format("WbcComm_Identification{0}", i), Properties.Resources.Culture)))
                .Concat(new []{
                    string.Format("{0}: {1}", Properties.Resources.WbcComm_Identification_RuntimeCodesys2, runtimeCodesys2),
                    string.Format("{0}: {1}", Properties.Resources.WbcComm_Identification_RuntimeEruntime, runtimeEruntime),
                    string.Format("{0}: {1}", Properties.Resources.WbcComm_Identification_RuntimeCodesys3, runtimeCodesys3)
                }));
        }

        /// <summary>
        /// Only ReadIdentification assigns through the setter, and each assignment raises
        /// PropertyChanged.
        /// </summary>
        public WbcControllerIdentification Identification
        {
            get { return _identification; }

            private set
            {
                _identification = value;
                OnPropertyChanged("Identification");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Splits on CR and LF and drops empty entries, so "a\r\nb\r\n" gives ["a", "b"]; a null or
        /// empty reply gives an empty array.
        /// </summary>
        private string[] Lines(string s)
        {
            return string.IsNullOrEmpty(s) ? new string[0] : s.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns the three paths for a Pfc and null, not an empty array, for every other series.
        /// </summary>
        public string[] BlacklistedPaths
        {
            get
            {
                if (BaseSeries == BaseSeries.Pfc)
                {
                    return new[] { "/proc", "/dev", "/sys" };
                }

                return null;
            }
        }
    }
}
