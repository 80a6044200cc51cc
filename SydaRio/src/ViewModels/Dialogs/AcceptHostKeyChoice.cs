/*
 * Answers to a host-key prompt; AcceptPermanently is value 0 and thus the default.
 */
namespace SydaRio.ViewModels.Dialogs
{
	public enum AcceptHostKeyChoice
	{
		AcceptPermanently,
		AcceptTemporarily,
		Deny,
		AcceptAll,
		DenyAll,
		DisableSecurity
	}
}
