/*
 * Two credential kinds; Standard is value 0 and so the default.
 */
namespace SydaRio.Data
{
	public enum CredentialType
	{
		Standard,
		Pfc
	}
}
