/*
 * Exposes PLC and FTP user names and passwords as plain strings, run-mode flags, configuration
 * credentials keyed by string, and the security manager.
 */
using System.Collections.Generic;

using SydaRio.Data;

namespace SydaRio.Communication
{
	public interface ILoginHandlerWorkflow
	{
		string PlcLoginUsername { get; }
		string PlcLoginPassword { get; }
		string FtpUsername { get; }
		string FtpPassword { get; }
		bool RunAutomatically { get; }
		bool ParallelUpload { get; }
		bool SequenceActive { get; }
		Dictionary<string, Credentials> GetConfigurationCredentials();
		SecurityManager SecurityManager { get; }
	}
}
