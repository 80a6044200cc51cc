/*
 * Supplies credentials per credential type, controller string and login kind. Callers can
 * invalidate credentials, push them, or mark them known good, and can ask the user about a host
 * key.
 */
using SydaRio.Data;
using SydaRio.ViewModels.Dialogs;

namespace SydaRio.Communication
{
	public enum LoginType
	{
		Ftp,
		Plc,
		Wbm
	}

	public interface ILoginHandler
	{
		Credentials GetCredentials(CredentialType type, string controllerString, LoginType loginType);
		void Invalidate(CredentialType type);
		void PushCredentials(CredentialType type, Credentials credentials, string controllerString);
		void InitDefaultCredentials();
		bool CanQueryUser { get; }
		void SetKnownGood(CredentialType type, string controllerString, Credentials credentials);
		AcceptHostKeyChoice QueryAcceptHostKey(string address);
	}
}
