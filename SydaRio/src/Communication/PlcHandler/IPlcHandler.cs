/*
 * Disposable contract for a PLC connection: connect with settings, query status and application
 * state, log in and out, run browser commands, and manage remote files and directories. Most
 * operations report through a PlcHandlerNet Error value. DirectoryExists and IsApplicationRunning
 * return bool, and ExecuteLogin returns a LoginState.
 */
namespace SydaRio.Communication.PlcHandler
{
	using System;
	using System.Collections.Generic;

	using PlcHandlerNet;

	public interface IPlcHandler : IDisposable
	{
		Version Version { get; }
		bool IsConnected { get; }
		bool IsApplicationRunning();
		bool HasPossiblePortAuthenticationError { get; }

		Error Connect(CommunicationSettings settings);

		Error GetStatus();
		/// <summary>
		/// Three forms of one call: the response as the return value, no response, or the response
		/// through an out parameter beside the Error.
		/// </summary>
		string ExecuteBrowserCommand(string command);
		Error ExecuteBrowserCommandNoResponse(string command);
		Error ExecuteBrowserCommand(string command, out string response);
		LoginState ExecuteLogin(string user, string password);
		Error ExecuteLogout();

		Error SendCommand(PlcCommand command);
		Error UploadFile(string sourceFilePath, string targetFileName);
		Error DownloadFile(string sourceFilePath, string targetFileName);
		Error DeleteFile(string filename);

		bool DirectoryExists(string targetDirectory);
		Error CreateDirectory(string newDirectoryName);
		Error DeleteDirectory(string targetDirectoryPath);
		IEnumerable<RemoteDeviceDirEntry> GetDirectoryContents(string dir);
	}
}
