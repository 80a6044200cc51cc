/*
 * Gives security information per address, checks a public key against the default key, and decides
 * on a host key, returning the choice through an out parameter.
 */
using System;

using EnterpriseDT.Net.Ssh.Routrek.PKI;

using SydaRio.ViewModels.Dialogs;

namespace SydaRio.Communication
{
	public interface ISecurityManager
	{
		event EventHandler<HandleSecurityEventArgs> HandleSecurity;
		SecurityManager.SecurityInfo GetInfo(string address);
		bool IsDefaultOblerioKey(PublicKey key);
		bool Handle(SecurityManager.SecurityInfo security, out AcceptHostKeyChoice acceptance);
		bool IsInExecution { get; set; }
	}

	public enum SecurityError
	{
		KeyNotMatching
	}
}
