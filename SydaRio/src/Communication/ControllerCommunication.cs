/*
 * Routes file transfers, directory operations, login, status and shell commands to a controller
 * over a PLC handler link, an FTP or SFTP client, or a separate SSH client. Each operation wraps
 * its work in UsePlc, UseFtp or UseSsh. These return opener objects that open the link on entry
 * when it is not open yet and close it on disposal only if they opened it, so nested scopes share
 * one connection. PLC scopes are also serialized per address through a static lock table, while
 * FTP scopes share a reference count. On Ethernet, file transfers go by FTP only when the
 * controller lacks PLC multiple-directory support and FTP is called for; otherwise the PLC handler
 * is used. The fields _openPlc, _openFtp, _openSsh and _lastChangedTo, together with the lazily
 * built SecuredPorts handler, hold the state all these paths share.
 */
using PlcHandlerNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SydaRio.Communication.Ftp;
using SydaRio.Communication.PlcHandler;
using SydaRio.ViewModels.FileSystem;

namespace SydaRio.Communication
{
    /// <summary>
    /// Every public member gets its connection through one of the opener scopes at the end of the
    /// class, so a method can call another method without reopening a link that is already open.
    /// </summary>
    class ControllerCommunication : IControllerCommunication
    {
        /// <summary>
        /// Builds a ControllerInformation that is handed this instance, so capability lookups can
        /// use this object's connections.
        /// </summary>
        public ControllerCommunication(CommunicationSettings settings)
        {
            CommunicationSettings = settings;
            Information = new ControllerInformation(this);
        }

        /// <summary>
        /// Takes a ready information object; unlike the other constructor, no back reference to
        /// this instance is created here.
        /// </summary>
        public ControllerCommunication(CommunicationSettings settings, IControllerInformation information)
        {
            CommunicationSettings = settings;
            Information = information;
        }

        #region IControllerCommunication Member

        public string Address { get; set; }
        /// <summary>
        /// Only Ethernet allows FTP and SSH; OpenFtp and OpenSsh throw for any other type, and WBC
        /// calls use "RS232" instead of "TCPIP".
        /// </summary>
        public ControllerConnectionType Type { get; set; }
        public FtpSettings FtpSettings => CommunicationSettings.FtpSettings;

        public CommunicationSettings CommunicationSettings { get; private set; }

        /// <summary>
        /// Created on first access, for example from OpenSsh or the unlock helpers. Its log and
        /// communication events are forwarded to this object's own events.
        /// </summary>
        private SecuredPortsHandler _securedPorts = null;
        public SecuredPortsHandler SecuredPorts
        {
            get
            {
                if (_securedPorts == null)
                {
                    _securedPorts = new SecuredPortsHandler(CommunicationSettings.LoginHandler, this);
                    _securedPorts.LogMessageReceived += (s, e) => LogMessage(e.Message);
                    _securedPorts.CommunicationEventOccured += (s, e) => OnCommunicationEventOccured(e.Type);
                }
                return _securedPorts;
            }
        }

        public IControllerInformation Information { get; private set; }

        /// <summary>
        /// When true, Ethernet transfers on controllers without multiple-directory support always
        /// go by FTP, even for paths inside the PLC directory.
        /// </summary>
        public bool UseActiveFtp => FtpSettings.IsActiveFtpModeSelected;

        /// <summary>
        /// Same as the cancellable overload, with CancellationToken.None.
        /// </summary>
        public bool UploadFile(Stream stream, string targetFileName, string targetDirectory)
        {
            return UploadFile(stream, targetFileName, targetDirectory, CancellationToken.None);
        }

        /// <summary>
        /// Example of the routing: Ethernet, no multiple-directory support, active FTP off, target
        /// inside the PLC directory and PLC file transfer supported. All three FTP conditions are
        /// then false, so control falls through to the PLC handler.
        /// </summary>
        public bool UploadFile(Stream stream, string targetFileName, string targetDirectory, CancellationToken cancellationToken)
        {
            // The joined path is used only to decide the route; the FTP branch still passes the
            // directory and file name separately.
            RemoteFilePath targetFile = new RemoteFilePath(targetDirectory).Append(targetFileName) as RemoteFilePath;

            // 1) Supports Multiple Directory: 
            // -> Do not use FTP, PLC handler must support multiple dir
            if (Type == ControllerConnectionType.Ethernet && Information.SupportsPlcMultipleDirectory == false)
            {
                // 2) Controller does not support PLC Handler File Transfer: 
                // -> Always use FTP
                // Controller support PLC Handler File Transfer:
                // 2.1) user disables File Transfer: 
                // -> Always use FTP
                // 2.2) File is in PLC Filesystem and user enables File Transfer: 
                // -> Use PLC Handler
                // 2.3) File is not in PLC Filesystem and user enables File Transfer: 
                // -> Use FTP
                if (UseActiveFtp || !targetFile.IsInPlcDirectory || !Information.SupportsPlcFileTransfer)
                {
                    // ChangeToFileDrive opens a nested FTP scope inside this one; the open count
                    // keeps that from closing the connection early.
                    using (UseFtp())
                    {
                        // Switches the session to the S: or A: drive, or to the root, according to
                        // the directory prefix before the upload.
                        ChangeToFileDrive(targetDirectory);

                        // Any FtpResult other than Ok is reported as false.
                        return _openFtp.UploadFile(new FTPFile(stream, targetFileName), targetDirectory, cancellationToken) == FtpResult.Ok;
                    }
                }
            }

            // Use PLC Handler           
            using (UsePlc())
            {
                // The PLC handler uploads from a file name, so the stream is first copied to a
                // temporary file, which the finally block deletes whether or not the upload
                // succeeds.
                string tempFileName = Path.GetTempFileName();
                try
                {
                    using (FileStream fileStream = File.Create(tempFileName))
                    {
                        // Stream.CopyTo reads from the stream's current position, so the caller
                        // must rewind it if needed.
                        stream.CopyTo(fileStream);
                    }

                    // With multiple-directory support the handler gets the full remote path;
                    // without it, only the bare file name passed in.
                    if (Information != null && Information.SupportsPlcMultipleDirectory)
                    {
                        targetFileName = new RemoteFilePath(targetDirectory).Append(targetFileName).ToRemoteString();
                    }

                    return _openPlc.UploadFile(tempFileName, targetFileName) == PlcHandlerNet.Error.ErrOk;
                }
                finally
                {
                    File.Delete(tempFileName);
                }
            }
        }

        /// <summary>
        /// Same as the cancellable overload, with CancellationToken.None.
        /// </summary>
        public bool UploadFile(string sourceFileName, string targetFileName, string targetDirectory)
        {
            return UploadFile(sourceFileName, targetFileName, targetDirectory, CancellationToken.None);
        }

        /// <summary>
        /// Uses the same routing as the stream overload. It differs in that the PLC branch sends
        /// the file as is, with no temporary copy, and also builds a full path for controllers with
        /// backup/restore support.
        /// </summary>
        public bool UploadFile(string sourceFileName, string targetFileName, string targetDirectory, CancellationToken cancellationToken)
        {
            // A null directory counts as empty here, so the routing check itself does not fail on
            // null.
            RemoteFilePath targetFile = new RemoteFilePath(targetDirectory ?? "").Append(targetFileName) as RemoteFilePath;

            // 1) Supports Multiple Directory: 
            // -> Do not use FTP, PLC handler must support multiple dir
            if (Type == ControllerConnectionType.Ethernet && Information.SupportsPlcMultipleDirectory == false)
            {
               // 2) Controller does not support PLC Handler File Transfer: 
               // -> Always use FTP
               // Controller support PLC Handler File Transfer:
               // 2.1) user disables File Transfer: 
               // -> Always use FTP
               // 2.2) File is in PLC Filesystem and user enables File Transfer: 
               // -> Use PLC Handler
               // 2.3) File is not in PLC Filesystem and user enables File Transfer: 
               // -> Use FTP
               if (UseActiveFtp || !targetFile.IsInPlcDirectory || !Information.SupportsPlcFileTransfer)
               {
                    using (UseFtp())
                    {
                        ChangeToFileDrive(targetDirectory);

                        return _openFtp.UploadFile(new FTPFile(sourceFileName, targetFileName), targetDirectory, cancellationToken) == FtpResult.Ok;
                    }
                }
            }

            // Use PLC Handler
            using (UsePlc())
            {
                // A full remote path is also sent when backup/restore support is full or partial,
                // even without multiple-directory support.
                if (Information != null && 
                    (Information.SupportsPlcMultipleDirectory || Information.BackupRestoreSupport == BackupRestoreSupport.FullSupport || Information.BackupRestoreSupport == BackupRestoreSupport.PartialSupport))
                {
                    targetFileName = new RemoteFilePath(targetDirectory).Append(targetFileName).ToRemoteString();

                    // targetFileName may contain the drive/controller name. The PlcHandler does NOT support the drive here
                    if (targetFileName != null && !targetFileName.StartsWith("A:") && !targetFileName.StartsWith("S:") &&
                        !targetFileName.StartsWith("/"))
                    {
                        // For example, a joined result such as "Hard_Disk/a.txt" becomes
                        // "/Hard_Disk/a.txt", while "A:/a.txt" or "S:/a.txt" is left as is.
                        targetFileName = "/" + targetFileName;
                    }
                }

                // Success means the handler returned ErrOk.
                return _openPlc.UploadFile(sourceFileName, targetFileName) == PlcHandlerNet.Error.ErrOk;
            }
        }

        /// <summary>
        /// Uses the same FTP or PLC routing as the uploads, driven by whether the source path lies
        /// in the PLC directory.
        /// </summary>
        public bool DownloadFile(string sourceFileName, string targetFileName)
        {
            RemoteFilePath sourceFile = new RemoteFilePath(sourceFileName);

            // 1) Supports Multiple Directory: 
            // -> Do not use FTP, PLC handler must support multiple dir
            if (Type == ControllerConnectionType.Ethernet && Information.SupportsPlcMultipleDirectory == false)
            {
                // 2) Controller does not support PLC Handler File Transfer: 
                // -> Always use FTP
                // Controller support PLC Handler File Transfer:
                // 2.1) user disables File Transfer: 
                // -> Always use FTP
                // 2.2) File is in PLC Filesystem (/ and /Hard_Disk) and user enables File Transfer: 
                // -> Use PLC Handler
                // 2.3) File is not in PLC Filesystem (/ and /Hard_Disk) and user enables File Transfer: 
                // -> Use FTP
                if (UseActiveFtp || !sourceFile.IsInPlcDirectory || !Information.SupportsPlcFileTransfer)
                {
                    using (UseFtp())
                    {
                        // The drive is chosen from the source path, since that is the remote side
                        // of a download.
                        ChangeToFileDrive(sourceFileName);

                        // Use always SFTP for A:/ drive when possible (Firmware >= 2)
                        // Otherwise the backup/restore cfg file download will not work.
                        string ftpSourceFileName =
                            FtpSettings.UseSftpIfSupported &&
                            Information.SupportsSftp &&
                            Information.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile &&
                            sourceFile.IsOnDriveA
                                ? sourceFile.WithoutDrive.ToString().TrimStart('/')
                                : sourceFileName;

                        // ftpSourceFileName has the drive prefix removed and no leading slash only
                        // when SFTP is preferred and supported, the controller restores IP
                        // settings through a cfg file, and the file is on drive A. Otherwise it is
                        // the name exactly as given.
                        return _openFtp.DownloadFile(new FTPFile(ftpSourceFileName, targetFileName)) == FtpResult.Ok;
                    }
                }
            }

            // Use PLC Handler
            using (UsePlc())
            {
                // Without multiple-directory support only the last path segment is sent.
                if (Information.SupportsPlcMultipleDirectory)
                {
                    return _openPlc.DownloadFile(sourceFileName, targetFileName) == PlcHandlerNet.Error.ErrOk;
                }
                else
                {
                    // For Plc multiple dir not supported get only file name, otherwise plc handler fails
                    return _openPlc.DownloadFile(sourceFile.GetFileName(), targetFileName) == PlcHandlerNet.Error.ErrOk;
                }
            }
        }

        /// <summary>
        /// Ethernet always uses FTP here, whatever the controller's capabilities; other connection
        /// types use the PLC handler.
        /// </summary>
        public bool CreateDirectory(string targetDirectory, bool checkExisting)
        {
            RemoteFilePath targetPath = new RemoteFilePath(targetDirectory);

            if (Type == ControllerConnectionType.Ethernet)
            {
                using (UseFtp())
                {
                    ChangeToFileDrive(targetDirectory);

                    return _openFtp.CreateNewDirectory(targetDirectory, checkExisting);
                }
            }
            else
            {
                using (UsePlc())
                {
                    if (Information.SupportsPlcMultipleDirectory)
                    {
                        return _openPlc.CreateDirectory(targetDirectory) == PlcHandlerNet.Error.ErrOk;
                    }
                    else
                    {
                        // Without multiple-directory support only the final segment of the path,
                        // taken as a name, is created.
                        return _openPlc.CreateDirectory(targetPath.GetFileName()) == PlcHandlerNet.Error.ErrOk;
                    }
                }
            }
        }

        /// <summary>
        /// Non-Ethernet controllers without multiple-directory support report false without any
        /// directory query, though a PLC scope is still opened and closed.
        /// </summary>
        public bool DirectoryExists(string targetDirectory)
        {
            if (Type == ControllerConnectionType.Ethernet)
            {
                using (UseFtp())
                {
                    return _openFtp.DirectoryExists(targetDirectory);
                }
            }
            else
            {
                using (UsePlc())
                {
                    if (Information.SupportsPlcMultipleDirectory)
                    {
                        return _openPlc.DirectoryExists(targetDirectory);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// On Ethernet the listing is tried over FTP first; a PathIsAFile error becomes a
        /// ControllerCommunicationException, and any other FtpException falls back to the PLC
        /// handler below. Other connection types go straight to the PLC handler.
        /// </summary>
        public IEnumerable<RemoteDeviceDirEntry> GetDirectoryContents(string dir)
        {
            if (Type == ControllerConnectionType.Ethernet)
            {
                using (UseFtp())
                {
                    RemoteFilePath root = new RemoteFilePath(dir);
                    // On drive A, when there is neither multiple-directory support nor full
                    // backup/restore support, the drive prefix is dropped and the path normalized
                    // through a local round trip before listing.
                    if (root.IsOnDriveA && !Information.SupportsPlcMultipleDirectory && Information.BackupRestoreSupport != Communication.BackupRestoreSupport.FullSupport)
                    {
                        root = (root.WithoutDrive.ToLocal()).ToRemote();
                        dir = root.Path;
                    }
                    try
                    {
                        IEnumerable<RemoteDeviceDirEntry> dirEntries;
                        // A "*" in the last segment lists the parent and filters it by name; root
                        // is reset to the parent so the blacklist paths below are built from the
                        // right directory.
                        if (dir.Contains("*"))
                        {
                            FilePath parent = root.GetDirectory();
                            string search = root.GetFileName();
                            root = parent.ToRemote();
                            var parentEntries = _openFtp.GetDirectoryContents(parent.ToString()).ToList();
                            // Regex.Escape turns "*" into "\*", which is then replaced by ".+", so
                            // each star needs at least one character. For example, "*.log" gives
                            // "^.+\.log$", which matches "a.log" but not ".log"; other characters,
                            // "?" included, match literally.
                            var searchPattern = "^" + Regex.Escape(search).Replace(@"\*", ".+") + "$";
                            var searchRegex = new Regex(searchPattern);
                            dirEntries = parentEntries.Where(entry => searchRegex.IsMatch(entry.Name));
                        }
                        else
                        {
                            dirEntries = _openFtp.GetDirectoryContents(dir);
                        }
                        // Entries are sorted by name, and any entry whose full path exactly equals
                        // a blacklisted path is dropped. ToList evaluates everything while the FTP
                        // scope is still open; a null listing returns null.
                        return dirEntries?.OrderBy(x => x.Name).Where(x => Information.BlacklistedPaths == null ||
                            !Information.BlacklistedPaths.Any(black => root.Append(x.Name).Path == black)).ToList();
                    }
                    catch (FtpException ftpEx)
                    {
                        switch (ftpEx.ErrorCode)
                        {
                            case FtpErrorCode.PathIsAFile:
                                throw new ControllerCommunicationException(CommunicationErrorCode.PathIsAFile);
                        }
                        // all other errors: fall back to the PLC handler
                    }
                }
            }

            // Reached for non-Ethernet links and after an FTP failure. Results here are sorted but
            // not blacklist-filtered.
            using (UsePlc())
            {
                // use plc also for old devices (firmware < 2)
                var dirEntries = _openPlc.GetDirectoryContents(dir);

                return dirEntries?.OrderBy(x => x.Name);
            }
        }

        /// <summary>
        /// A non-null listing of the "\\" root is taken as proof that the PLC handler supports
        /// multiple directories.
        /// </summary>
        public bool CheckPlcMultipleDirectorySupport()
        {
            using (UsePlc())
            {
                return _openPlc.GetDirectoryContents("\\") != null;
            }
        }

        /// <summary>
        /// FTP receives the file name and its directory separately, with "/" used when the path has
        /// no directory; the PLC handler receives the name unsplit.
        /// </summary>
        public bool DeleteFile(string targetFileName)
        {
            // Workaround (on the files system Remote)
            RemoteFilePath targetFile = new RemoteFilePath(targetFileName);
            string directory = targetFile.GetDirectory().Path;
            if (string.IsNullOrEmpty(directory))
            {
                directory = "/";
            }

            if (Type == ControllerConnectionType.Ethernet)
            {
                using (UseFtp())
                {
                    return _openFtp.DeleteFile(targetFile.GetFileName(), directory);
                }
            }
            else
            {
                using (UsePlc())
                {
                return _openPlc.DeleteFile(targetFileName) == PlcHandlerNet.Error.ErrOk;
                }
            }
        }

        /// <summary>
        /// FTP receives the last segment and its parent path. The PLC handler only deletes when
        /// multiple directories are supported; otherwise the result is false.
        /// </summary>
        public bool DeleteDirectory(string targetDirectory)
        {
            RemoteFilePath targetPath = new RemoteFilePath(targetDirectory);

            if (Type == ControllerConnectionType.Ethernet)
            {
                using (UseFtp())
                {
                    return _openFtp.DeleteDirectory(targetPath.GetFileName(), targetPath.GetDirectory().Path);
                }
            }
            else
            {
                using (UsePlc())
                {
                    if (Information.SupportsPlcMultipleDirectory)
                    {
                        return _openPlc.DeleteDirectory(targetDirectory) == PlcHandlerNet.Error.ErrOk;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the handler's LoginState directly rather than mapping it to a bool.
        /// </summary>
        public PlcHandlerNet.LoginState Login(string username, string password)
        {
            using (UsePlc())
            {
                return _openPlc.ExecuteLogin(username, password);
            }
        }

        public bool Logout()
        {
            using (UsePlc())
            {
                return _openPlc.ExecuteLogout() == PlcHandlerNet.Error.ErrOk;
            }
        }


        /// <summary>
        /// A PLC status query that returns ErrOk serves as a reachability check.
        /// </summary>
        public bool Poke()
        {
            using (UsePlc())
            {
                return _openPlc.GetStatus() == PlcHandlerNet.Error.ErrOk;
            }
        }

        public bool IsApplicationRunning()
        {
            using (UsePlc())
            {
                return _openPlc.IsApplicationRunning();
            }
        }

        public bool SendCommand(PlcCommand command)
        {
            using (UsePlc())
            {
                return _openPlc.SendCommand(command) == PlcHandlerNet.Error.ErrOk;
            }
        }

        /// <summary>
        /// Copied from the handler after every open attempt in OpenPlc, including failed ones; it
        /// stays false when no handler could be created.
        /// </summary>
        public bool HasPossiblePortAuthenticationError { get; private set; }


        /// <summary>
        /// Does nothing if a handler is already open. Otherwise the state is set to Disconnected,
        /// then to Connected or Error depending on Connect. If Connect throws, _openPlc stays set
        /// with state Error, and PlcOpener's catch closes it again.
        /// </summary>
        public void OpenPlc()
        {

            if (_openPlc == null)
            {
                Information.PlcConnectionState = ConnectionState.Disconnected;
                try
                {
                    _openPlc = CreatePlcHandler();
                    Information.PlcConnectionState = _openPlc.Connect(CommunicationSettings) == PlcHandlerNet.Error.ErrOk
                        ? ConnectionState.Connected
                        : ConnectionState.Error;
                }
                catch
                {
                    Information.PlcConnectionState = ConnectionState.Error;
                    throw;
                }
                finally
                {
                    HasPossiblePortAuthenticationError = _openPlc != null ? _openPlc.HasPossiblePortAuthenticationError : false;
                }
            }

        }

        /// <summary>
        /// The field is cleared even when it was already null, so the next UsePlc opens a fresh
        /// handler.
        /// </summary>
        public void ClosePlc()
        {
            if (_openPlc != null)
            {
                _openPlc.Dispose();
            }
            _openPlc = null;
        }

        /// <summary>
        /// Guards _ftpOpenCount, which counts the FtpOpener scopes currently open on this instance.
        /// </summary>
        private object _ftpOpenMutex = new object();
        private int _ftpOpenCount = 0;

        /// <summary>
        /// Throws for non-Ethernet types, so UseFtp may only be used on Ethernet. _lastChangedTo is
        /// reset because a new session has not switched drives yet.
        /// </summary>
        public void OpenFtp()
        {
            if (Type != ControllerConnectionType.Ethernet)
            {
                throw new InvalidOperationException("FTP is only supported for Ethernet connections.");
            }

            if (_openFtp == null)
            {
                _lastChangedTo = null;
                _openFtp = CreateFtpClient(new Uri(string.Format("ftp://{0}", Address)));
                // The first flag asks for SFTP only when the settings prefer it and the controller
                // supports it. The second flag is true only for the Pfc or Unknown base series.
                _openFtp.Connect(FtpSettings.UseSftpIfSupported && Information.SupportsSftp, Information.BaseSeries == BaseSeries.Pfc || Information.BaseSeries == BaseSeries.Unknown);
            }
        }

        /// <summary>
        /// The last login event that was logged; ProcessLoginEvent uses it to skip repeats.
        /// </summary>
        private LoginEventArgs _lastLoginEventArgs = null;

        /// <summary>
        /// Opens a second client with SFTP forced, unless the FTP client is already SFTP. _openSsh
        /// is assigned only after Connect returns, so a throwing Connect leaves it null.
        /// </summary>
        public void OpenSsh()
        {
            if (Type != ControllerConnectionType.Ethernet)
            {
                throw new InvalidOperationException("FTP is only supported for Ethernet connections.");
            }

            // Do not open SSH if FTP connection is already SFTP
            if (_openFtp != null && _openFtp.IsSftp)
            {
                return;
            }

            if (_openSsh == null)
            {
                // SFTP ports must open for all controller, old (Firmware <= 10) and new (Firmware => 11) ones.
                IFtpClient ssh = CreateFtpClient(new Uri(string.Format("ftp://{0}", Address)));
                ssh.Connect(true, Information.BaseSeries == BaseSeries.Pfc || Information.BaseSeries == BaseSeries.Unknown);
                _openSsh = ssh;
                // now save Port22 state to port authentication handler
                if (_openSsh.ConnectionStatus == FtpConnectionStatus.Connected && !SecuredPorts.SshPort.IsTemporarilyUnlocked)
                {
                    SecuredPorts.SshPort.IsReachable = true;
                }
                else if(_openSsh.NotConnectedReason == FtpNotConnectedReason.CannotConnect)
                {
                    SecuredPorts.SshPort.IsReachable = false;
                }
            }
        }

        /// <summary>
        /// Prefers the dedicated SSH client. Without one, the FTP client counts only if it is SFTP
        /// and connected.
        /// </summary>
        public bool IsSshConnected
        {
            get
            {
                if (_openSsh != null)
                {
                    return _openSsh.ConnectionStatus == FtpConnectionStatus.Connected;
                }
                else if (_openFtp != null)
                {
                    return _openFtp.IsSftp && _openFtp.ConnectionStatus == FtpConnectionStatus.Connected;
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the same preference order as IsSshConnected; Unknown means no SSH-capable client
        /// exists.
        /// </summary>
        public FtpNotConnectedReason SshNotConnectedReason
        {
            get
            {
                if (_openSsh != null)
                {
                    return _openSsh.NotConnectedReason;
                }
                else if (_openFtp != null && _openFtp.IsSftp)
                {
                    return _openFtp.NotConnectedReason;
                }
                return FtpNotConnectedReason.Unknown;
            }
        }

        /// <summary>
        /// Used for both the FTP and the SSH client, so login events from either one go through
        /// ProcessLoginEvent. Being virtual, it can be overridden to supply a different client.
        /// </summary>
        protected virtual IFtpClient CreateFtpClient(Uri uri)
        {
            var client = new FtpClient(uri, CommunicationSettings);
            client.LoginEventOccurred += (s, e) => ProcessLoginEvent(e);
            return client;
        }

        /// <summary>
        /// After a reset, the next login event is logged even if it equals the last one.
        /// </summary>
        public void ResetLoginEvents()
        {
            _lastLoginEventArgs = null;
        }

        /// <summary>
        /// Consecutive equal events, compared with Equals, are logged once; a different event
        /// replaces the stored one.
        /// </summary>
        private void ProcessLoginEvent(LoginEventArgs e)
        {
            if (_lastLoginEventArgs == null || !_lastLoginEventArgs.Equals(e))
            {
                _lastLoginEventArgs = e;
                if (e.Success)
                {
                    LogMessage(Properties.Resources.LogViewModel_EntryText_LoginEvent_SuccessfulLogin, e.User);
                }
                else
                {
                    LogMessage(Properties.Resources.LogViewModel_EntryText_LoginEvent_FailedLogin, e.User);
                }
            }
        }

        /// <summary>
        /// Zeroes the open count as well. Any FtpOpener still open then drives it below zero on
        /// disposal, and its Dispose clamps the count back to 0.
        /// </summary>
        public void CloseFtp()
        {
            if (_openFtp != null)
            {
                _openFtp.Dispose();
            }
            _openFtp = null;
            _ftpOpenCount = 0;
        }

        public void CloseSsh()
        {
            if (_openSsh != null)
            {
                _openSsh.Dispose();
            }
            _openSsh = null;
        }

        public string ExecutePlcBrowserCommand(string command)
        {
            using (UsePlc())
            {
                return _openPlc.ExecuteBrowserCommand(command);
            }
        }

        /// <summary>
        /// Ethernet checks whether the FTP session can switch to S:. Other links run the "fds S:"
        /// browser command and count a non-empty result without "#error#" as available.
        /// </summary>
        public bool CheckSdCardAvailability()
        {
            if (Type == ControllerConnectionType.Ethernet)
            {
                using (UseFtp())
                {
                    return _openFtp.TrySetDirectory("S:");
                }
            }

            using (UsePlc())
            {
                string result = _openPlc.ExecuteBrowserCommand("fds S:");
                return !string.IsNullOrEmpty(result) && !result.Contains("#error#");
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a missing Identification lets the command run
        /// even when SupportsSecureShell is false. Non-Ethernet links and a null Information return
        /// null.
        /// </summary>
        public string ExecuteSecureShellCommand(string command, int? timeoutMs = default(int?))
        {
            if (Type != ControllerConnectionType.Ethernet || Information == null ||
                !Information.SupportsSecureShell && Information.Identification != null) return null;

            using (UseSsh())
            {
                // Uses the dedicated SSH client if one is open, otherwise the FTP client, which
                // OpenSsh leaves in place when it is already SFTP.
                return (_openSsh ?? _openFtp).ExecuteSecureShellCommand(command, timeoutMs);
            }
        }

        /// <summary>
        /// Each port-authentication call builds a short-lived handler that is disposed when the
        /// call returns.
        /// </summary>
        public bool DisablePortAuthentication(bool allowReboot)
        {
            using (var handler = new PortAuthenticationHandler(CommunicationSettings.LoginHandler, this, Information))
            {
                return handler.Disable(allowReboot);
            }
        }

        public void EnablePortAuthentication(bool allowReboot)
        {
            using (var handler = new PortAuthenticationHandler(CommunicationSettings.LoginHandler, this, Information))
            {
                handler.Enable(allowReboot);
            }
        }

        public bool CheckPortAuthentication(out bool isEnabled)
        {
            using (var handler = new PortAuthenticationHandler(CommunicationSettings.LoginHandler, this, Information))
            {
                return handler.Check(out isEnabled);
            }
        }

        public bool AutomaticallyDisablePortAuthentication { get; set; }


        /// <summary>
        /// Opens a WBC session using "TCPIP" for Ethernet and "RS232" otherwise; success means
        /// Status.Ok.
        /// </summary>
        public bool RestartControllerWbc(TimeSpan timeout)
        {
            using (var wbc = new WBCComm(Type == ControllerConnectionType.Ethernet ? "TCPIP" : "RS232", Address, false, true))
            {
                return wbc.RestartController(Address, timeout) == Status.Ok;
            }
        }


        /// <summary>
        /// Closes the PLC and FTP links; the SSH client is closed by its own scope or by CloseSsh.
        /// </summary>
        public void Dispose()
        {
            ClosePlc();
            CloseFtp();
        }

        /// <summary>
        /// When true, ChangeToFileDrive skips switching to the S: and A: drives.
        /// </summary>
        private bool CannotChangeToDrive = false;
        /// <summary>
        /// The drive last selected in the current FTP session ("S:", "A:" or "/"), kept to avoid
        /// repeating SetDirectory calls; null after OpenFtp.
        /// </summary>
        private string _lastChangedTo = null;
        private IPlcHandler _openPlc = null;
        private IFtpClient _openFtp = null;
        private IFtpClient _openSsh = null;

        /// <summary>
        /// For example, "S:/logs/x" or "/S:/logs/x" switches to S: unless it is already selected,
        /// then always sets "/"; _lastChangedTo stays "S:". "A:/..." switches to A: only on a
        /// change. Any other path sets "/" unless "/" was the last choice.
        /// </summary>
        private void ChangeToFileDrive(string filename)
        {
            using (UseFtp())
            {
                if (filename.StartsWith("S:") || filename.StartsWith("/S:"))
                {
                    if (!CannotChangeToDrive && _lastChangedTo != "S:")
                    {
                        _openFtp.SetDirectory("S:"); _lastChangedTo = "S:";
                    }
                    _openFtp.SetDirectory("/");
                }
                else if (filename.StartsWith("A:") || filename.StartsWith("/A:"))
                {
                    if (!CannotChangeToDrive && _lastChangedTo != "A:")
                    {
                        _openFtp.SetDirectory("A:"); _lastChangedTo = "A:";
                    }
                }
                else
                {
                    if (_lastChangedTo != "/")
                    {
                        _openFtp.SetDirectory("/"); _lastChangedTo = "/";
                    }
                }
            }
        }

        /// <summary>
        /// Holds a per-address Monitor from construction until Dispose, so PLC access to one
        /// address is serialized across all instances. Monitor is reentrant, so a nested UsePlc on
        /// the same thread sees _openPlc already set and neither opens nor closes it.
        /// </summary>
        private class PlcOpener : IDisposable
        {
            private static readonly Dictionary<string, object> _plcLocks = new Dictionary<string, object>();
            private readonly ControllerCommunication _com;
            private readonly bool _hasOpened;

            public PlcOpener(ControllerCommunication com)
            {
                // The lock is taken before _openPlc is checked, so checking and opening happen
                // together for each address.
                var lockHandle = GetLock(com.Address);
                System.Threading.Monitor.Enter(lockHandle);
                _com = com;
                _hasOpened = _com._openPlc == null;
                if (_hasOpened)
                {
                    try
                    {
                        _com.OpenPlc();
                    }
                    catch
                    {
                        // Nobody disposes an opener whose constructor throws.
                        Dispose();
                        throw;
                    }
                }
            }

            /// <summary>
            /// Only the scope that opened the handler closes it. The lock is looked up again by
            /// Address, so the address must be the same as when the scope was entered.
            /// </summary>
            public void Dispose()
            {
                if (_hasOpened)
                {
                    _com.ClosePlc();
                }
                var lockHandle = GetLock(_com.Address);
                System.Threading.Monitor.Exit(lockHandle);
            }

            /// <summary>
            /// The table is guarded by its own lock, and each address gets one lock object that
            /// stays in the table for the rest of the process.
            /// </summary>
            private static object GetLock(string address)
            {
                object lockHandle;
                // Identification threads of a search open PLC links at the same time.
                lock (_plcLocks)
                {
                    if (!_plcLocks.TryGetValue(address, out lockHandle))
                    {
                        _plcLocks.Add(address, lockHandle = new object());
                    }
                }
                return lockHandle;
            }
        }

        /// <summary>
        /// Reference-counted sharing of the FTP client: the first scope opens it and the last one
        /// to be disposed closes it.
        /// </summary>
        private class FtpOpener : IDisposable
        {
            private readonly ControllerCommunication _com;
            private readonly bool _hasOpened;

            public FtpOpener(ControllerCommunication com)
            {
                _com = com;
                // If OpenFtp throws, the count is not incremented and the constructor throws, so
                // no Dispose can decrement it.
                lock (_com._ftpOpenMutex)
                {
                    if (_com._ftpOpenCount == 0)
                    {
                        _com.OpenFtp();
                    }
                    _com._ftpOpenCount++;
                }
            }

            public void Dispose()
            {
                lock (_com._ftpOpenMutex)
                {
                    _com._ftpOpenCount--;
                    // "<= 0" also covers a count that CloseFtp reset while scopes were still open.
                    if (_com._ftpOpenCount <= 0)
                    {
                        _com.CloseFtp();
                        _com._ftpOpenCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the SSH client only when none exists and the FTP client is not SFTP, and closes
        /// only what it opened. It uses no lock and no count.
        /// </summary>
        private class SshOpener : IDisposable
        {
            private readonly ControllerCommunication _com;
            private readonly bool _hasOpened;

            public SshOpener(ControllerCommunication com)
            {
                _com = com;
                _hasOpened = _com._openSsh == null && (_com._openFtp == null || !_com._openFtp.IsSftp);
                if (_hasOpened)
                {
                    _com.OpenSsh();
                }
            }

            public void Dispose()
            {
                if (_hasOpened)
                {
                    _com.CloseSsh();
                }
            }
        }

        public IDisposable UsePlc()
        {
            return new PlcOpener(this);
        }

        public IDisposable UseFtp()
        {
            return new FtpOpener(this);
        }

        public IDisposable UseSsh()
        {
            return new SshOpener(this);
        }

        /// <summary>
        /// The V3 runtime flag is false whenever Information or its Identification is missing.
        /// Being virtual, the method can be overridden to supply a different handler.
        /// </summary>
        protected virtual IPlcHandler CreatePlcHandler()
        {
            return new PlcHandler.PlcHandler(Address, Type, Information != null && Information.Identification != null && Information.Identification.IsV3RuntimeActive);
        }

        /// <summary>
        /// Opens a WBC session with the same channel choice as RestartControllerWbc but a different
        /// last constructor flag.
        /// </summary>
        public WbcControllerIdentification ReadWbcIdentification()
        {
            using (var wbc = new WBCComm(Type == ControllerConnectionType.Ethernet ? "TCPIP" : "RS232", Address, false, false))
            {
                return wbc.GetControllerIdentification();
            }
        }

        /// <summary>
        /// Opens SSH port (22) with temporary unlocking if port is still locked
        /// </summary>
        /// <returns>IDisposable to lock the SSH port again when done with SSH port.</returns>
        public IDisposable UseSshWithUnlock()
        {
            // A port known to be unreachable is unlocked before SSH is opened. An unknown or
            // reachable state tries SSH first and, on CannotConnect, disposes that attempt,
            // unlocks the port and opens SSH again.
            if (SecuredPorts.SshPort.IsReachable == false)
            {
                // using port 443(HTTPS) to unlock port 22 (SSH)
                var sshUnlocked = UnlockSshIfRequired(false, true);
                // DisposableList disposes in argument order, so the SSH scope is closed before the
                // unlock handle is released.
                return new DisposableList(UseSsh(), sshUnlocked);
            }
            else
            {
                var sshOpener = UseSsh();
                if (SshNotConnectedReason == FtpNotConnectedReason.CannotConnect)
                {
                    sshOpener.Dispose();
                    // using port 443(HTTPS) to unlock port 22 (SSH)
                    var sshUnlocked = UnlockSshIfRequired(false, true);
                    return new DisposableList(UseSsh(), sshUnlocked);
                }
                return sshOpener;
            }
        }

        /// <summary>
        /// Unlocks SSH port (22) thru port 9999 (FTP) or port 443 (HTTPS) if SshPort is still locked
        /// </summary>
        /// <returns>IDisposable to lock the SSH port again when done with SSH port.</returns>
        public IDisposable UnlockSshIfRequired(bool deepCheck = false, bool forceReadState = false)
        {
            // do nothing for standard 750 controllers
            if (Information.BaseSeries == BaseSeries.Standard750) return null;

            // With deepCheck, an SSH connection attempt decides whether the port state needs
            // reading. With forceReadState, the state is read whenever reachability is not known
            // to be true. With neither, the stored state is used as is.
            if (deepCheck)
            {
                bool sshNotConnected;
                using (UseSsh())
                {
                    sshNotConnected = SshNotConnectedReason == FtpNotConnectedReason.CannotConnect;
                }
                if (sshNotConnected)
                {
                    SecuredPorts.ReadSshPortState();
                }
            }
            else if (forceReadState)
            {
                if (SecuredPorts.SshPort.IsReachable != true)
                {
                    SecuredPorts.ReadSshPortState();
                }
            }

            // An unlock handle is returned only when the port is known to be unreachable; a null
            // or true state returns null.
            if (SecuredPorts.SshPort.IsReachable == false)
            {
                return SecuredPorts.UnlockSsh();
            }
            return null;
        }

        /// <summary>
        /// Unlocks IO-Check port (12321) thru FTP port (9999) or port 443 (HTTPS) if locked
        /// </summary>
        /// <returns>IDisposable to lock the IO-Check port again when done with IO-Check port.</returns>
        public IDisposable UnlockIoCheckIfRequired()
        {
            // do nothing for standard 750 controllers
            if (Information.BaseSeries == BaseSeries.Standard750) return null;
            
            // read current policy from controller
            if (SecuredPorts.IoCheckPort.IsReachable == false)
            {
                // The state is re-read only when it is known to be unreachable, and the unlock
                // below relies on the state after that read.
                SecuredPorts.ReadIoCheckPortState();
            }

            if (SecuredPorts.IoCheckPort.IsReachable == false)
            {
                return SecuredPorts.UnlockIoCheckPort();
            }

            return null;
        }



        public event EventHandler<MessageEventArgs> LogMessageReceived;

        /// <summary>
        /// The text always goes through string.Format, even with no args, so it is parsed as a
        /// composite format string.
        /// </summary>
        protected void LogMessage(string text, params object[] args)
        {
            if (LogMessageReceived != null)
            {
                LogMessageReceived(this, new MessageEventArgs(string.Format(text, args)));
            }
        }

        /// <summary>
        /// Disposes its items in array order and skips null entries, such as the null that
        /// UnlockSshIfRequired returns when nothing needed unlocking.
        /// </summary>
        private class DisposableList : IDisposable
        {
            private readonly IDisposable[] _disposables;
            public DisposableList(params IDisposable[] disposables)
            {
                _disposables = disposables;
            }

            public void Dispose()
            {
                if (_disposables != null)
                {
                    foreach (var disposable in _disposables.Where(x=>x!=null))
                    {
                        disposable.Dispose();
                    }
                }
            }
        }

        #endregion

        public event EventHandler<CommunicationEventOccuredEventArgs> CommunicationEventOccured;
        /// <summary>
        /// Raised for events forwarded from SecuredPorts, with this instance as the Source.
        /// </summary>
        protected void OnCommunicationEventOccured(CommunicationEventType type)
        {
            if (CommunicationEventOccured != null)
            {
                CommunicationEventOccured(this, new CommunicationEventOccuredEventArgs() { Type = type, Source = this });
            }
        }
    }
}
