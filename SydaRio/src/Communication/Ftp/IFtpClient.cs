/*
 * Declares the connection states, not-connected reasons, results and error codes of a
 * file-transfer session, and the client contract built on an EnterpriseDT SecureFTPConnection. The
 * client contract covers connecting, changing, creating and deleting directories, listing,
 * transferring and deleting files, and running shell commands. Connection changes, logins and
 * server validation are reported through events.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using EnterpriseDT.Net.Ftp;

namespace SydaRio.Communication.Ftp
{
	/// <summary>
	/// NotConnected is value 0, so an unset status field reads as NotConnected.
	/// </summary>
	public enum FtpConnectionStatus
	{
		NotConnected,
		Connected,
		Connecting,
		Error,
	}

	public enum FtpNotConnectedReason
	{
		Unknown,
		NotAuthenticated,
		HostNotValidated,
		CannotConnect
	}

	public enum FtpResult
	{
		Ok,
		Error
	}

	public enum FtpErrorCode
	{
		PathIsAFile
	}

	public interface IFtpClient
	{
		Uri Uri { get; }
		SecureFTPConnection Connection { get; }
		FtpNotConnectedReason NotConnectedReason { get; }
		event EventHandler<SecureServerValidationEventArgs> ValidatingServer;
		FtpConnectionStatus ConnectionStatus { get; }
		bool IsActiveFtp { get; }
		bool IsSftp { get; }
		/// <summary>
		/// The defaults are fixed at each call site, so Connect() passes false for both sftp and
		/// pfc.
		/// </summary>
		bool Connect(bool sftp = false, bool pfc = false);
		/// <summary>
		/// The interface does not derive from IDisposable, so Dispose must be called directly, and
		/// a using statement on an IFtpClient variable will not compile.
		/// </summary>
		void Dispose();

		IEnumerable<RemoteDeviceDirEntry> GetDirectoryContents(string dir);

		FtpResult DownloadFile(FTPFile file);

		FtpResult UploadFile(FTPFile file, string targetDirectoryPath);
		FtpResult UploadFile(FTPFile file, string targetDirectoryPath, CancellationToken cancellationToken);
		bool TrySetDirectory(string targetDirectoryPath);
		void SetDirectory(string targetDirectoryPath);

		bool DeleteFile(string fileName, string targetDirectoryPath);

		bool DirectoryExists(string targetDirectory);
		bool CreateNewDirectory(string targetDirectory, bool checkExisting);
		bool DeleteDirectory(string directoryName, string targetDirectoryPath);

		string ExecuteSecureShellCommand(string command, int? timeoutMs = null);
		event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;
		event EventHandler<LoginEventArgs> LoginEventOccurred;
	}
}
