using PlcHandlerNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SydaRio.Communication.Ftp;

namespace SydaRio.Communication
{
    public interface IControllerCommunication : IDisposable
    {
        event EventHandler<MessageEventArgs> LogMessageReceived;

        event EventHandler<CommunicationEventOccuredEventArgs> CommunicationEventOccured;

        string Address { get; set; }
        ControllerConnectionType Type { get; set; }

        /// <summary>
        /// download file in order to create a project, the download ist always from SD card
        /// </summary>
        /// <param name="stream">The source data</param>
        /// <param name="targetFileName">the target file name with path</param>
        /// <param name="targetDirectory">target directory</param>
        /// <param name="cancellationToken">a token to cancel the task</param>
        /// <returns><c>true</c> if the download was successful otherwise <c>false</c></returns>
        bool UploadFile(Stream stream, string targetFileName, string targetDirectory, CancellationToken cancellationToken);
        /// <summary>
        /// download file in order to create a project, the download ist always from SD card
        /// </summary>
        /// <param name="sourceFileName">The source file name with path</param>
        /// <param name="targetFileName">the target file name with path</param>
        /// <param name="targetDirectory">target directory</param>
        /// <param name="cancellationToken">a token to cancel the task</param>
        /// <returns><c>true</c> if the download was successful otherwise <c>false</c></returns>
        bool UploadFile(string sourceFileName, string targetFileName, string targetDirectory, CancellationToken cancellationToken);

        /// <summary>
        /// download file in order to create a project, the download ist always from SD card
        /// </summary>
        /// <param name="stream">The source data</param>
        /// <param name="targetFileName">the target file name with path</param>
        /// <param name="targetDirectory">target directory</param>
        /// <returns><c>true</c> if the download was successful otherwise <c>false</c></returns>
        bool UploadFile(Stream stream, string targetFileName, string targetDirectory);

        /// <summary>
        /// download file in order to create a project, the download ist always from SD card
        /// </summary>
        /// <param name="sourceFileName">The source file name with path</param>
        /// <param name="targetFileName">the target file name with path</param>
        /// <param name="targetDirectory">target directory</param>
        /// <returns><c>true</c> if the download was successful otherwise <c>false</c></returns>
        bool UploadFile(string sourceFileName, string targetFileName, string targetDirectory);

        /// <summary>
        /// download file from the controller in order to backup the controller
        /// </summary>
        /// <param name="sourceFileName">file name to download</param>
        /// <param name="targetFileName">target file name</param>
        /// <returns><c>true</c> if the download was successful otherwise <c>false</c></returns>
        bool DownloadFile(string sourceFileName, string targetFileName);

        /// <summary>
        /// checkExisting lets the call skip creation when the directory is already present.
        /// </summary>
        bool CreateDirectory(string targetDirectory, bool checkExisting);

        bool DirectoryExists(string targetDirectory);

        IEnumerable<RemoteDeviceDirEntry> GetDirectoryContents(string dir);

        /// <summary>
        /// Checks if the controller suppoerts directories with more than one subdirectory depth.
        /// </summary>
        /// <returns></returns>
        bool CheckPlcMultipleDirectorySupport();

        /// <summary>
        /// Deletes a file on the controller wich is located in a target directory.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="FtpNoLoginException"></exception>
        bool DeleteFile(string targetFileName);
        /// <summary>
        /// Deletes a directory with all its files
        /// </summary>
        /// <returns></returns>
        /// <exception cref="FtpNoLoginException"></exception>
        bool DeleteDirectory(string targetDirectory);
        /// <summary>
        /// Login
        /// </summary>
        /// <returns>(int)0 or -1973071821</returns>
        /// <exception cref="PlcLoginException">(PlcLoginException)-1973071819</exception>
        LoginState Login(string username, string password);
        /// <summary>
        /// Logout
        /// </summary>
        /// <returns></returns>
        /// <exception cref="PlcLoginException">(PlcLoginException)-1973071820</exception>
        bool Logout();
        /// <summary>
        /// Poke
        /// <returns></returns>
        /// </summary>
        /// <exception cref="PlcLoginException">(PlcLoginException)-1973023555</exception>
        bool Poke();

        /// <summary>
        /// Reports whether a PLC application is running on the controller.
        /// </summary>
        bool IsApplicationRunning();

        /// <summary>
        /// Sends the specified command, e.g. PlcReset
        /// </summary>
        /// <param name="command">Command code for PlcSendCmd()</param>
        /// <returns>Returns <c>true</c> if the function completed successfully and <c>false</c> if it failed.</returns>
        bool SendCommand(PlcCommand command);

        /// <summary>
        /// Open and Close pairs manage the PLC, FTP and SSH channels separately.
        /// </summary>
        void OpenPlc();

        void ClosePlc();

        void OpenFtp();

        void CloseFtp();

        void OpenSsh();

        void CloseSsh();

        /// <summary>
        /// execute scripts on controller
        /// </summary>
        /// <param name="command">see firmware documentation for commands</param>
        /// <returns>as string</returns>
        /// <example>
        /// Example of a PfcGetControllerInfo result:
        /// <description>
        /// BESCHREIBUNG:      PFC200G2 750-8202
        /// FW_VERSION:        03.05.02(15)
        /// DATE:              2019.10.31
        /// OPC_TAG:           0.0.24-2
        /// BIOS:              R1.2.2 I
        /// HW:                07
        /// PMCWUT:            0x0 ()
        /// PFCWUT:            111767 s
        /// CURR_RETAIN:       16 KB
        /// CURR_PERSISTENT:   352 KB
        /// MAX_RETAIN:        1 MB
        /// MAX_PERSISTENT:    1 MB
        /// BOOT_STATUS:       OKAY
        ///
        /// 0
        /// </description>
        /// </example>
        string ExecutePlcBrowserCommand(string command);

        bool CheckSdCardAvailability();

        // Port authentication

        IDisposable UsePlc();
        /// <summary>
        /// Each Use method returns a scope object; dispose it to release the connection it opened.
        /// </summary>
        IDisposable UseFtp();
        IDisposable UseSsh();
        /// <summary>
        /// Caller of UnlockSsh must ensure that the device is already connected, ideally by calling RenewFtpState()
        /// </summary>
        IDisposable UseSshWithUnlock();

        /// <summary>
        /// The returned object is meant to be disposed to end the unlocked scope.
        /// </summary>
        IDisposable UnlockSshIfRequired(bool deepCheck = false, bool forceReadState = false);
        IDisposable UnlockIoCheckIfRequired();

        /// <summary>
        /// True when a failed connection may have been caused by port authentication rather than
        /// the network.
        /// </summary>
        bool HasPossiblePortAuthenticationError { get; }
        bool IsSshConnected { get; }
        FtpNotConnectedReason SshNotConnectedReason { get; }
        WbcControllerIdentification ReadWbcIdentification();

        SecuredPortsHandler SecuredPorts { get; }

        FtpSettings FtpSettings { get; }
        CommunicationSettings CommunicationSettings { get; }
        /// <summary>
        /// A null timeout leaves the timeout choice to the implementation.
        /// </summary>
        string ExecuteSecureShellCommand(string command, int? timeoutMs = null);
        /// <summary>
        /// Returns whether port authentication was disabled; allowReboot permits a controller
        /// restart if one is needed.
        /// </summary>
        bool DisablePortAuthentication(bool allowReboot);
        void EnablePortAuthentication(bool allowReboot);
        /// <summary>
        /// Returns whether the state could be read; isEnabled carries the state only when it could.
        /// </summary>
        bool CheckPortAuthentication(out bool isEnabled);
        /// <summary>
        /// When set, port authentication may be switched off without asking the user.
        /// </summary>
        bool AutomaticallyDisablePortAuthentication { get; set; }
        /// <summary>
        /// Returns whether the controller came back within the given timeout.
        /// </summary>
        bool RestartControllerWbc(TimeSpan timeout);
        void ResetLoginEvents();
    }

    public enum ConnectionState
    {
        Disconnected,
        Connected,
        Error
    }

    public enum CommunicationEventType
    {
        None,
        Identifying,
        IdentifyingViaSsh,
        IdentifyingViaWbm,
        ReadingInformation
    }

    /// <summary>
    /// Full is an alias of Wbm, so the two compare equal and cannot be told apart.
    /// </summary>
    public enum AllowSecuredPortFallback
    {
        None,
        Ssh,
        Wbm,
        Full = Wbm
    }

    /// <summary>
    /// As determined via Serie, e.g. 751 or 880
    /// </summary>
    public enum BaseSeries
    {
        Unknown,
        Standard750,    // Covers 751, 752, 753; so no communication modules, just the base controller. Uses PFC200.
        Pfc             // Covers 750-87x; Uses PFC100 or PFC200
    }

    public enum BackupLocation
    {
        Unknown,
        DriveA,
        DriveS,
        UseXml = Unknown,
        Flash = DriveA,
        MemoryCard = DriveS,
    }

    public enum BackupRestoreSupport
    {
        Unknown,
        NoSupport,                      // No PFC commands available to determine or use Backup / Restore
        PartialSupport,                 // PFCGetBackupSupport exists and is used, but != 0
        FullSupport                     // Everything (file, plcapplication, plccommands) is supported, so no extensions are required
    }
}
