namespace SydaRio.Communication
{
	/// <summary>
	/// Selects how IP settings are handled when a controller is restored.
	/// </summary>
	public enum RestoreIpSettingsMode
	{
		Default,
		RestoreCfgFile,
		// The names the callers use for Default: the IP settings are kept by the restore itself.
		None = Default,
		ScriptDownload = Default,
		FromPlc = Default,
		Old = Default
	}
}
