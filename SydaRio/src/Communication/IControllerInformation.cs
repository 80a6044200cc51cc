/*
 * Defines status values for IP assignment, parameter saving and restart, along with SD card and
 * PLC port authentication states. It also declares the contract that reports a controller's
 * capabilities, backup support and identification. ReadInformation takes separate flags for
 * reading only missing values and for requiring PLC and security data, while ReadPlcInformation
 * and ReadIdentification read narrower parts.
 */
namespace SydaRio.Communication
{
	using SydaRio.Communication.Ftp;
	using SydaRio.Communication.PlcHandler;
	using SydaRio.Data;
	using SydaRio.Properties;

	/// <summary>
	/// ConnectionError is value 0, so default(Status) reads as a connection error rather than Ok,
	/// which is value 7.
	/// </summary>
	public enum Status
	{
		ConnectionError,
		ConnectionOk,
		CannotAssignIpAddressViaBootP,
		CannotWriteIpAddress,
		CannotSaveParameter,
		CannotUseIpFromStaticConfig,
		CannotRestartController,
		Ok,
		WaitingForBootpRequest,
		WritingIpAddressToController,
		SavingControllerParameters,
		SettingIpAddressToStaticConfig,
		RestartingController,
		ReconnectingToController,
		RestartRequired,
		Error
	}

	public enum SdCard
	{
		Unknown,
		NotSupported,
		NotAvailable,
		Error,
		Available
	}

	public enum PlcPortAuthenticationState
	{
		Unknown,
		Disabled,
		ProbablyEnabled,
		Enabled
	}

	public interface IControllerInformation
	{
		IControllerCommunication Communication { get; }
		BaseSeries BaseSeries { get; }
		BackupRestoreSupport BackupRestoreSupport { get; }
		RestoreIpSettingsMode RestoreIpSettingsMode { get; }
		bool SupportsSftp { get; }
		BackupLocation BackupLocation { get; }
		bool SupportsPlcMultipleDirectory { get; }
		bool SupportsPlcFileTransfer { get; }
		bool SupportsSecureShell { get; }
		bool SupportsExtendedFds { get; }
		SdCard SdCard { get; }
		bool CanDoFullBackup { get; }
		/// <summary>
		/// Unlike the read-only capability properties, this one and the next have setters, so
		/// callers can record the PLC state they observe.
		/// </summary>
		ConnectionState PlcConnectionState { get; set; }
		PlcPortAuthenticationState PlcPortAuthenticationState { get; set; }
		WbcControllerIdentification Identification { get; }

		void ReadInformation(bool onlyMissing, bool requirePlc, bool requireSecurity);
		void ReadPlcInformation();
		void ReadIdentification();

		void SetMacAddress(string MacAddress);
		string GetControllerIdentificationWithDescription();
		string[] BlacklistedPaths { get; }
	}
}
