namespace SydaRio.Communication
{
	/// <summary>
	/// Selects how IP settings are handled when a controller is restored.
	/// </summary>
	public enum RestoreIpSettingsMode
	{
		Default,
		RestoreCfgFile
	}
}
