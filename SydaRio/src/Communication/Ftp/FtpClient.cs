/*
 * Wraps one SecureFTPConnection to reach a single host over FTP or SFTP: log in, list directories,
 * move files up and down, create and delete remote items, and run SSH commands. Connect loops over
 * credentials from the login handler and asks the security manager about host keys. Each change of
 * ConnectionStatus raises ConnectionChanged. Most directory work goes through TrySetDirectory,
 * which normalizes the path and skips the server call when it equals the last path set. Connect
 * resets that remembered path and the directory-existence cache, because a new session starts
 * elsewhere on the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using SydaRio.ViewModels.Dialogs;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Data;
using SydaRio.Properties;

namespace SydaRio.Communication.Ftp
{
    public class FtpClient: IDisposable, IFtpClient
    {
        /// <summary>
        /// Connect sets Connection.Timeout to the FTP value on every attempt. The SSH value applies
        /// only during one ExecuteSecureShellCommand call that passes no timeout.
        /// </summary>
        public const int DefaultFtpTimeoutMs = 60000; // 60 s
        public const int DefaultSshTimeoutMs = 30000; // 30 s

        private bool _isDisposed;

        private FtpConnectionStatus _connectionStatus;
        /// <summary>
        /// Keys are paths exactly as callers pass them, so "a/b" and "/a/b" are separate entries.
        /// DirectoryExists fills it, CreateNewDirectory sets true, DeleteDirectory sets false, and
        /// Connect clears it.
        /// </summary>
        private readonly Dictionary<string, Boolean> _existingDirectoryCache = new Dictionary<string, bool>();
        /// <summary>
        /// The normalized path TrySetDirectory last changed to successfully. It is empty after
        /// Connect, so the first change always reaches the server.
        /// </summary>
        private string oldDir = "";
        
        public FtpClient(Uri uri, CommunicationSettings settings)
		{
	        Uri = uri;
		    CommunicationSettings = settings;
		}

	    private FtpSettings FtpSettings => CommunicationSettings.FtpSettings;

	    private CommunicationSettings CommunicationSettings { get; set; }

        private ILoginHandler LoginHandler => CommunicationSettings.LoginHandler;

        public Uri Uri { get; protected set; }
	    /// <summary>
	    /// Raised from the connection's ValidatingServer callback during Connect, carrying the
	    /// credentials of that attempt. Setting Accept on the args writes through to the library's
	    /// validation result.
	    /// </summary>
	    public event EventHandler<SecureServerValidationEventArgs> ValidatingServer;

		protected void OnValidatingServer(SecureServerValidationEventArgs e)
		{
		    ValidatingServer?.Invoke(this, e);
		}

	    public SecureFTPConnection Connection { get; private set; }
        
        /// <summary>
        /// Only usable after Connect has created Connection; before that Connection is null.
        /// </summary>
        public bool IsSftp => Connection.Protocol == FileTransferProtocol.SFTP;

        private readonly object _getDirectoryLock = new object();

        /// <summary>
        /// The setter notifies only when the value differs, so setting Error twice in a row raises
        /// ConnectionChanged once.
        /// </summary>
        public FtpConnectionStatus ConnectionStatus
        {
            get => _connectionStatus;
            private set
            {
                if (_connectionStatus != value)
                {
                    _connectionStatus = value;
                    OnConnectionChanged();
                }
            }
        }

        public FtpNotConnectedReason NotConnectedReason { get; private set; }

        public bool IsActiveFtp { get; private set; }

        /// <summary>
        /// Returns false at once while connecting or connected, before the disposed check. Each
        /// loop pass tries one credential set. An authentication failure fetches new credentials, a
        /// host-key decision can retry with the same ones, and any other exception ends with
        /// CannotConnect. The loop exits with NotConnected when no credentials remain. pfc selects
        /// the Pfc credential type.
        /// </summary>
        public bool Connect(bool sftp = false, bool pfc = false)
        {
            if ( ConnectionStatus == FtpConnectionStatus.Connecting || ConnectionStatus == FtpConnectionStatus.Connected)
                return false;

            if (_isDisposed)
                throw new ObjectDisposedException("FtpClient");

            NotConnectedReason = FtpNotConnectedReason.Unknown;
            ConnectionStatus = FtpConnectionStatus.Connecting;

            // Created once and reused across reconnects. The extreme-log flag only takes effect on
            // that first creation.
            if (Connection == null)
            {
                Connection = new SecureFTPConnection
                {
                    LicenseOwner = "ExampleLicenseOwner",
                    LicenseKey = "LICENSE-KEY-PLACEHOLDER"
                };

                if(Environment.GetCommandLineArgs().Contains("/extremelog") || Environment.GetCommandLineArgs().Contains("--extremelog"))
                {
                    FTPConnection.LogLevel = EnterpriseDT.Util.Debug.LogLevel.Extreme;
                    FTPConnection.LogFile = Path.Combine(Path.GetTempPath(), "SydaRio.SecureFTPConnection.log");
                }
            }

            _existingDirectoryCache.Clear();
            oldDir = "";

            var credentialType = pfc ? CredentialType.Pfc : CredentialType.Standard;

            Credentials credentials;
            var info = CommunicationSettings.Security.GetInfo(Uri.Host);
            // A host configured as NotAccepted gets no credentials, so the loop is skipped and
            // Connect returns false with reason Unknown.
            var blocked = info != null && info.ConfiguredState == SecurityManager.SecurityState.NotAccepted;
            if (!blocked)
                credentials = LoginHandler.GetCredentials(credentialType, Uri.Host, LoginType.Ftp);
            else
                credentials = null;

            if (credentials == null && !blocked)
                CommunicationSettings.Security.Reset(Uri.Host);

            while (credentials != null)
            {
                // A retry must close the previous session before the connection is reconfigured.
                if (Connection.IsConnected)
                    Connection.Close();

                Connection.ServerAddress = Uri.Host;
                Connection.Protocol = (sftp ? FileTransferProtocol.SFTP : FileTransferProtocol.FTP);
                Connection.Timeout = DefaultFtpTimeoutMs;
                Connection.Password = credentials.Password;
                Connection.UserName = credentials.User;
                // The URI's port is ignored: SFTP uses SshPort or 22, and FTP always uses 21.
                Connection.ServerPort = sftp ? CommunicationSettings.FtpSettings.SshPort ?? 22 : 21;

                IsActiveFtp = FtpSettings.IsActiveFtpModeSelected;
                Connection.ConnectMode = IsActiveFtp ? FTPConnectMode.ACTIVE : FTPConnectMode.PASV;

                // For example, "5000" and "5010" give local ports 5000–5010. This runs before the
                // try block, so non-numeric text makes Convert.ToInt32 throw FormatException out
                // of Connect.
                if ( FtpSettings.IsActiveFtpModeSelected && FtpSettings.IsLimitationOptionForLocalPortsSelected) 
                {
                    Connection.ActivePortRange.HighPort = Convert.ToInt32(FtpSettings.HighestFtpPort);
                    Connection.ActivePortRange.LowPort = Convert.ToInt32(FtpSettings.LowerFtpPort);
                }

                Connection.AutoLogin = true;

                // The lambda captures this attempt's credentials. The finally block unsubscribes
                // it, so handlers don't pile up across retries, including passes ended by
                // continue.
                ServerValidationHandler validateServer = 
                    (s, e) => OnValidatingServer(new SecureServerValidationEventArgs(this, e, credentials));

                Connection.ValidatingServer += validateServer;
                Connection.ServerValidation = SecureFTPServerValidationType.NoValidationAndNoWarning;

                CommunicationSettings.Security.RegisterAuthentication(this);

                try
                {
                    // AutoLogin makes Connect also log in. On success the credentials are stored
                    // as known good for this host.
                    Connection.Connect();
                    NotConnectedReason = FtpNotConnectedReason.Unknown;
                    ConnectionStatus = FtpConnectionStatus.Connected;
                    CommunicationSettings.Security.SetLoginState(Connection.ServerAddress, true);
                    LoginHandler.SetKnownGood(credentialType, Connection.ServerAddress, credentials);
                    
                    OnLoginEventOccurred(true, Connection.ServerAddress, credentials.User);

                    return true;
                }
                catch (FTPAuthenticationException)
                {
                    // FTP login rejected: drop the stored credentials and ask again. If the
                    // handler returns null, the loop ends.
                    NotConnectedReason = FtpNotConnectedReason.NotAuthenticated;
                    OnLoginEventOccurred(false, Connection.ServerAddress, credentials.User);
                    Debug.WriteLine($"Login using \"{credentials.User}\" on host \"{Connection.ServerAddress}\" failed!");
                    LoginHandler.Invalidate(credentialType);
                    LoginHandler.SetKnownGood(credentialType, Connection.ServerAddress, null);
                    credentials = LoginHandler.GetCredentials(credentialType, Connection.ServerAddress, LoginType.Ftp);
                }
                catch (SFTPAuthenticationException)
                {
                    // An SFTP authentication failure can also mean a rejected host key, so the
                    // security info is checked before new credentials are requested.
                    NotConnectedReason = FtpNotConnectedReason.NotAuthenticated;
                    bool fail = false;

                    info = CommunicationSettings.Security.GetInfo(Uri.Host);
                    if (info != null)
                    {
                        if (!info.IsLoginSuccessful)
                        {
                            if (info.NonDefaultLoginNotAccepted || info.CurrentState == SecurityManager.SecurityState.KeyMismatch)
                            {
                                AcceptHostKeyChoice choice;
                                var handled = CommunicationSettings.Security.Handle(info, out choice);
                                if (!handled)
                                    choice = LoginHandler.QueryAcceptHostKey(Uri.Host);

                                // Accepted keys are stored, persistently only for
                                // AcceptPermanently, and the same credentials are retried.
                                // DisableSecurity retries without storing anything. Any other
                                // choice fails.
                                if (choice == AcceptHostKeyChoice.AcceptTemporarily || choice == AcceptHostKeyChoice.AcceptPermanently || choice == AcceptHostKeyChoice.AcceptAll)
                                {
                                    CommunicationSettings.Security.Accept(Uri.Host, info.Key, choice == AcceptHostKeyChoice.AcceptPermanently);
                                    continue;
                                }

                                if (choice == AcceptHostKeyChoice.DisableSecurity)
                                    continue;

                                fail = true;
                            }
                        }
                        // A host configured as NotAccepted fails whatever the earlier checks
                        // decided.
                        if (info.ConfiguredState == SecurityManager.SecurityState.NotAccepted)
                            fail = true;
                    }
                    LoginHandler.Invalidate(credentialType);
                    LoginHandler.SetKnownGood(credentialType, Connection.ServerAddress, null);
                    
                    // fail ends the loop as HostNotValidated. Otherwise new credentials are
                    // requested, and if none come the host's login state is cleared.
                    if (fail)
                    {
                        NotConnectedReason = FtpNotConnectedReason.HostNotValidated;
                        credentials = null;
                    }
                    else
                    {
                        OnLoginEventOccurred(false, Connection.ServerAddress, credentials.User);
                        credentials = LoginHandler.GetCredentials(credentialType, Connection.ServerAddress, LoginType.Ftp);
                        if (credentials == null)
                        {
                            CommunicationSettings.Security.SetLoginState(Uri.Host, false);
                            CommunicationSettings.Security.Reset(Uri.Host);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Network or timeout errors do not retry; they return false straight away.
                    Debug.WriteLine($"Login/Connection to \"{Connection.ServerAddress}\" failed: {ex.Message} [{ex.GetType()}]");
                    NotConnectedReason = FtpNotConnectedReason.CannotConnect;
                    ConnectionStatus = FtpConnectionStatus.NotConnected;
                    return false;
                }
                finally
                {
                    Connection.ValidatingServer -= validateServer;
                }
            }

            // Reached when credentials run out or the host is blocked.
            CommunicationSettings.Security.SetLoginState(Uri.Host, false);

            ConnectionStatus = FtpConnectionStatus.NotConnected;
            return false;
        }

		/// <summary>
		/// After Dispose, Connect throws only if the status is not Connecting or Connected, since
		/// Dispose leaves ConnectionStatus unchanged. Connection is null if Connect never ran.
		/// </summary>
		public void Dispose()
		{
			_isDisposed = true;
			Connection?.Close(Connection.Protocol == FileTransferProtocol.SFTP);
			Connection?.Dispose();
		}

        public IEnumerable<RemoteDeviceDirEntry> GetDirectoryContents(string dir)
        {
	        // Removes the current and parent directory entries that servers include in listings.
	        return GetDirectoryContentsInternal(dir).Where(x => x.Name != "." && x.Name != "..");
        }

        /// <summary>
        /// An iterator, so nothing runs until enumeration. The lock is held across yields, so an
        /// enumeration left open blocks other listings. A missing or disconnected connection yields
        /// nothing.
        /// </summary>
        protected IEnumerable<RemoteDeviceDirEntry> GetDirectoryContentsInternal(string dir)
	    {
	        if (Connection != null)
	        {
	            if (!Connection.IsConnected)
	                yield break;

		        lock (_getDirectoryLock)
		        {
			        try
			        {
						SetDirectory(dir);
			        }
			        catch
			        {
						// If the directory change failed but the path exists on the server, it is
						// treated as a file and PathIsAFile is thrown. Otherwise the client is
						// marked Error and the listing is empty.
						if (Connection.Exists(dir))
							throw new FtpException(FtpErrorCode.PathIsAFile);
				        
				        ConnectionStatus = FtpConnectionStatus.Error;
						yield break;
			        }

			        EnterpriseDT.Net.Ftp.FTPFile[] files;
					try
					{
						files = Connection.GetFileInfos();
					}
					catch
					{
						ConnectionStatus = FtpConnectionStatus.Error;
						yield break;
					}

			        // Nameless entries are skipped. A link counts as a directory when its target
			        // is one, which costs one extra server call per link.
			        if (files != null)
			        {
				        foreach (var current in
					        files.Where(x => !string.IsNullOrEmpty(x.Name)))
				        {
					        var switchDirIfLink = current.Link
						        ? Connection.DirectoryExists(current.LinkedName)
						        : current.Dir;

					        yield return new RemoteDeviceDirEntry(current.Name, current.LastModified)
					        {
						        IsDirectory = switchDirIfLink
					        };
				        }
			        }
		        }
	        }
        }

        /// <summary>
        /// SourceFileName is resolved against the server's current directory, since no directory is
        /// set here. DestinationFileName is the local path. Reply 550 leaves an empty local file
        /// and still returns Ok.
        /// </summary>
        public FtpResult DownloadFile(FTPFile file)
        {
            try
            {
                Connection.DownloadFile(file.DestinationFileName, file.SourceFileName);

	            // sometimes, the first download after login fails and downloads a 0 byte file
	            // --> fix by trying one more time
	            try
	            {
		            // Example: a local file of 0 bytes with a remote size of 120 throws a
		            // synthetic 426, which triggers one more download. If that attempt yields 100
		            // bytes, it throws "Expected 120 bytes, but got 100 bytes".
		            var length = new FileInfo(file.DestinationFileName).Length;
					if (length == 0 && Connection.GetSize(file.SourceFileName) > 0 ) 
			            throw new FTPException("Download error",-1, 426);
	            }
	            catch (FTPException fex) when (fex.ReplyCode == 426)
	            {
					// retry to download file, maybe before the download was delayed
					Debug.WriteLine($"Received data is not valid/empty. Trying to download again \"{file.SourceFileName}\"");
		            Connection.DownloadFile(file.DestinationFileName, file.SourceFileName);

		            var fileLength = new FileInfo(file.DestinationFileName).Length;
		            var sourceFileLength = Connection.GetSize(file.SourceFileName);
		            if (fileLength != sourceFileLength)
				        throw new FTPException(
					        $"Received data is damaged. Expected {sourceFileLength} bytes, but got {fileLength} bytes");
	            }
            }
            catch (FTPException fex)
            {
                // directory does not exist, create it and return empty file
                if(fex.ReplyCode == 550)
                {
                    using (new FileStream(file.DestinationFileName, FileMode.Create))
                    {
                        
                    }
                }
                else 
                    throw;
            }

            return FtpResult.Ok;
        }

        public FtpResult UploadFile(FTPFile file, string targetDirectoryPath)
        {
            return UploadFile(file, targetDirectoryPath, CancellationToken.None);
        }

        /// <summary>
        /// Changes to the target directory first, so DestinationFileName is relative to it. A
        /// stream source takes precedence over a file name.
        /// </summary>
        public FtpResult UploadFile(FTPFile file, string targetDirectoryPath, CancellationToken cancellationToken)
        {
            bool zero = false;

            if (!TrySetDirectory(targetDirectoryPath))
            {
                ConnectionStatus = FtpConnectionStatus.Error;
                return FtpResult.Error;
            }

            try
            {
                // A missing local file makes FileInfo.Length throw, and that exception is rethrown
                // before any transfer starts.
                if (file.SourceStream != null)
                    zero = file.SourceStream.Length == 0;
                else
                    zero = new FileInfo(file.SourceFileName).Length == 0;
            }
            catch (Exception)
            {
                zero = false;
                throw;
            }

            try
            {
                // Only this path sets keep-alive and retry count, and those settings stay on the
                // connection for later transfers.
                if (cancellationToken != CancellationToken.None)
                {
                    FTPTask task = null;

                    Connection.KeepAliveTransfer = true;
                    Connection.KeepAlivePeriodSecs = 10;
                    Connection.RetryCount = 3;

                    if (file.SourceStream != null)
                        task =
                            (FTPTask)Connection.BeginUploadStream(file.SourceStream, file.DestinationFileName, r => {}, this);
                    else
                        task =
                            (FTPTask)Connection.BeginUploadFile(file.SourceFileName, file.DestinationFileName, r => {}, this);

                    // Polls every 500 ms, so a cancellation is noticed within about half a second.
                    // The task is cancelled and then OperationCanceledException is thrown.
                    while (!task.AsyncWaitHandle.WaitOne(500))
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            Connection.CancelTask(task);
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                    }

                    if (file.SourceStream != null)
                        Connection.EndUploadStream(task);
                    else
                        Connection.EndUploadFile(task);
                }
                else // no cancellation support required
                {
                    if (file.SourceStream != null)
                        Connection.UploadStream(file.SourceStream, file.DestinationFileName);
                    else
                        Connection.UploadFile(file.SourceFileName, file.DestinationFileName);
                }
            }
            catch (Exception)
            {
                // exception can occour if file is empty
                if (zero)
                {
                    // if file is empty and upload is already in it, nevermind :)
                    var contents = GetDirectoryContents(targetDirectoryPath);

                    if (contents != null && (contents.FirstOrDefault(x => x.Name.ToUpper().Equals(file.DestinationFileName.ToUpper())) != null))
                        return FtpResult.Ok;
                }

                throw;
            }
            return FtpResult.Ok;
        }

        /// <summary>
        /// Examples: "S:" or "S:\\" becomes "S:/", "logs" becomes "/logs", and "A:\\x" stays
        /// unchanged. If "/logs" fails and "/LOGS" succeeds, oldDir stores "/logs", and the next
        /// "logs" call returns true without contacting the server. FTP and SFTP exceptions give
        /// false; other exceptions propagate.
        /// </summary>
        public bool TrySetDirectory(string targetDirectoryPath)
        {
	        targetDirectoryPath = targetDirectoryPath.Equals("S:") ||
	                              targetDirectoryPath.Equals("S:\\")
		        ? "S:/"
		        : targetDirectoryPath.Equals("A:") ||
		          targetDirectoryPath.Equals("A:\\")
			        ? "A:/"
			        : targetDirectoryPath;

	        if (!targetDirectoryPath.StartsWith("S:") && !targetDirectoryPath.StartsWith("A:") && !targetDirectoryPath.StartsWith("/"))
		        targetDirectoryPath = "/" + targetDirectoryPath;

			if(!targetDirectoryPath.Equals(oldDir))
			{
				try
				{
					if (!Connection.ChangeWorkingDirectory(targetDirectoryPath) &&
					    !Connection.ChangeWorkingDirectory(targetDirectoryPath.ToUpper()))
						return false;
					oldDir = targetDirectoryPath;
				}
				catch (FTPException ex)
				{
					Debug.WriteLine($"FTP Exception in TrySetDirectory: \"{ex.Message}\" for path \"{targetDirectoryPath}\"");
					return false;
				}
				catch (SFTPException ex)
				{
					Debug.WriteLine($"SFTP Exception in TrySetDirectory: \"{ex.Message}\" for path \"{targetDirectoryPath}\"");
					return false;
				}
			}

            return true;
        }

        /// <summary>
        /// The error message shows the path as passed, before normalization.
        /// </summary>
        public void SetDirectory(string targetDirectoryPath)
        {
			if(!TrySetDirectory(targetDirectoryPath))
				throw new DirectoryNotFoundException(String.Format(Resources.Ftp_CannotChangeDirectory, targetDirectoryPath));
        }

        /// <summary>
        /// Returns false without touching the status when disconnected. A failed directory change
        /// or delete sets Error. Exceptions from Connection.DeleteFile propagate.
        /// </summary>
        public bool DeleteFile(string fileName, string targetDirectoryPath)
        {
            if (Connection == null || !Connection.IsConnected)
                return false;

            if (!TrySetDirectory(targetDirectoryPath))
            {
                ConnectionStatus = FtpConnectionStatus.Error;
                return false;
            }

            if (!Connection.DeleteFile(fileName))
            {
                ConnectionStatus = FtpConnectionStatus.Error;
                return false;
            }

            return true;
        }

		/// <summary>
		/// Remembers one answer per exact string until the next Connect. There is no connection
		/// check, so Connection must already exist.
		/// </summary>
		public bool DirectoryExists(string targetDirectory)
		{
			if(_existingDirectoryCache.ContainsKey(targetDirectory))
				return _existingDirectoryCache[targetDirectory];

			bool result = Connection.DirectoryExists(targetDirectory);
			_existingDirectoryCache[targetDirectory] = result;
			return result;
		}

		/// <summary>
		/// With checkExisting false the create is always sent. If the server rejects it, for
		/// example because the directory exists, this returns false and sets Error.
		/// </summary>
		public bool CreateNewDirectory(string targetDirectory, bool checkExisting)
        {
            if (Connection == null || !Connection.IsConnected)
                return false;

            try
            {
				if (!checkExisting || !Connection.DirectoryExists(targetDirectory))
					Connection.CreateDirectory(targetDirectory);
            }
            catch
            {
                ConnectionStatus = FtpConnectionStatus.Error;
                return false;
            }

			_existingDirectoryCache[targetDirectory] = true;
            return true;
        }

        /// <summary>
        /// directoryName is relative to targetDirectoryPath. The cache key is built by
        /// RemoteFilePath, so it only matches DirectoryExists lookups when callers use that same
        /// path form.
        /// </summary>
        public bool DeleteDirectory(string directoryName, string targetDirectoryPath)
        {
            if (Connection == null || !Connection.IsConnected)
                return false;

            if (!TrySetDirectory(targetDirectoryPath))
            {
                ConnectionStatus = FtpConnectionStatus.Error;
                return false;
            }

            try
            {
                Connection.DeleteDirectory(directoryName);
            }
            catch
            {
                ConnectionStatus = FtpConnectionStatus.Error;
                return false;
            }

            _existingDirectoryCache[new RemoteFilePath(targetDirectoryPath).Append(directoryName).Path] = false;
			return true;
        }

        /// <summary>
        /// Example: timeoutMs null sets 30000 for this command. The finally block then restores the
        /// previous value, 60000 after Connect, even when the command throws.
        /// </summary>
        public string ExecuteSecureShellCommand(string command, int? timeoutMs = null)
        {
            int timeoutBefore = Connection.Timeout;
	        Connection.Timeout = timeoutMs ?? DefaultSshTimeoutMs;
            try
            {
                return Connection.InvokeCommandSSH(command);
            }
            finally
            {
                Connection.Timeout = timeoutBefore;
            }
        }	    

		public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

	    public event EventHandler<LoginEventArgs> LoginEventOccurred;

		/// <summary>
		/// Runs synchronously on whichever thread changed the status, possibly while
		/// _getDirectoryLock is held.
		/// </summary>
		protected virtual void OnConnectionChanged()
	    {
			ConnectionChangedEventArgs args = new ConnectionChangedEventArgs
			{
				ConnectionStatus = ConnectionStatus
			};

		    ConnectionChanged?.Invoke(this, args);
	    }

	    protected static DateTime FiletimeToDateTime(FILETIME fileTime)
	    {
		    // The low half is cast to uint so a negative int isn't sign-extended. For example,
		    // high 1 and low -1 give 4294967296 + 4294967295 = 8589934591. DateTime.FromFileTime
		    // returns local time.
		    long ft = (((long)fileTime.dwHighDateTime) << 32) + (uint)fileTime.dwLowDateTime;
		    return DateTime.FromFileTime(ft);
		}

	    protected virtual void OnLoginEventOccurred(bool success, string address, string user)
	    {
	        LoginEventOccurred?.Invoke(this, new LoginEventArgs(success, address, user));
	    }
	}

	/// <summary>
	/// Event data through which a handler supplies Credentials or sets Cancel.
	/// </summary>
	public class CredentialsRequiredEventArgs : EventArgs
	{
		public Credentials Credentials { get; set; }

		public bool Cancel { get; set; }
	}

	public class ConnectionChangedEventArgs : EventArgs
	{
		public FtpConnectionStatus ConnectionStatus { get; set; }
	}

	/// <summary>
	/// Exactly one source is set by each constructor. For downloads, SourceFileName is the remote
	/// name and DestinationFileName the local path. For uploads, DestinationFileName is the remote
	/// name.
	/// </summary>
	public class FTPFile
	{
		public FTPFile(Stream source, string destinationFileName)
		{
			SourceStream = source;
			DestinationFileName = destinationFileName;
		}

		public FTPFile(String sourceFileName, String destinationFileName)
		{
			SourceFileName = sourceFileName;
			DestinationFileName = destinationFileName;
		}

		public string SourceFileName { get; set; }
		public Stream SourceStream { get; set; }
		public string DestinationFileName { get; set; }
	}

    /// <summary>
    /// The two port strings are parsed with Convert.ToInt32 in Connect only when active mode and
    /// the port limit are both selected. A null SshPort means 22.
    /// </summary>
    public class FtpSettings
    {
        public bool IsActiveFtpModeSelected { get; set; }

        public bool IsLimitationOptionForLocalPortsSelected { get; set; }

        public string HighestFtpPort { get; set; }

        public string LowerFtpPort { get; set; }

        public bool UseSftpIfSupported { set; get; }

		public int? SshPort { set; get; }
    }


	/// <summary>
	/// Wraps the library's validation args. Accept reads and writes the wrapped IsValid directly,
	/// so a handler's choice reaches the connection.
	/// </summary>
	public class SecureServerValidationEventArgs : EventArgs
	{
		private readonly ServerValidationEventArgs _original;
		internal SecureServerValidationEventArgs(IFtpClient client, ServerValidationEventArgs original, Credentials credentials)
		{
			Client = client;
			_original = original;
			Credentials = credentials;
		}

		public IFtpClient Client { get; private set; }

		public Credentials Credentials { get; private set; }

		public PublicKey PublicKey => _original.SSHPublicKey;

		public bool Accept
		{
			set { _original.IsValid = value; }
			get { return _original.IsValid; }
		}
	}

	/// <summary>
	/// Carries an FtpErrorCode instead of a message. Directory listing throws it with PathIsAFile.
	/// </summary>
	public class FtpException : Exception
	{
		public FtpException(FtpErrorCode errorCode)
		{
			ErrorCode = errorCode;
		}

		public FtpErrorCode ErrorCode { get; private set; }
	}
}
