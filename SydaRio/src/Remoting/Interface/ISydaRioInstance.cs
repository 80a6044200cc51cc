/*
 * Declares what a remote client can do with a running instance: read or set its progress, log file
 * path, result text and state, read or add log entries, and show, hide, cancel or close it.
 */
using System;

namespace SydaRio.Remoting.Interface
{
	/// <summary>
	/// What a client reaches over IPC at ipc://SydaRio.Remoting.&lt;id&gt;/RemotingInstance.
	/// </summary>
	public interface ISydaRioInstance
	{
		string Identifier { get; set; }
		Version Version { get; }
		int Progress { get; set; }
		string LogFilePath { get; set; }
		int LogEntryCount { get; }
		string ResultText { get; set; }
		State State { get; set; }

		bool Show();
		bool Hide();
		bool Cancel();
		bool Close();
		string GetLogEntry(int index);
		void AddLogEntry(string entry);
	}
}
