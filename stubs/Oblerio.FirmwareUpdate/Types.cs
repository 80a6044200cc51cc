// Stands for the data types of the maker's firmware-update library (Oblerio.FirmwareUpdate.Series750):
// the states, errors and progress the update reports, its timings and the diagnostics results.
// Called members only; the values are those of the update tool this library drives (see ConfigTool.cs).
using System;
using System.Threading;
using Oblerio.FirmwareUpdate.Series750.Interfaces;

namespace Oblerio.FirmwareUpdate.Series750
{
    /// <summary>Exit codes of the controller's update tool.</summary>
    public enum ConfigToolError
    {
        /// <summary>The answer held no exit code (no answer, or the connection broke).</summary>
        NoAnswer = -1,
        Success = 0,
        MissingParameter = 1,
        InvalidParameter = 2,
        FileNotFound = 3,
        NotAllowedInCurrentState = 4,
        CommandNotFound = 127,
    }

    /// <summary>The update state the controller reports.</summary>
    public enum FirmwareUpdateDeviceState
    {
        Unknown,
        /// <summary>The default state: no update in progress.</summary>
        Inactive,
        /// <summary>Update mode is active; the controller waits for the package.</summary>
        Prepared,
        Updating,
        /// <summary>The new firmware runs and waits for confirmation.</summary>
        Unconfirmed,
        Finished,
        Error,
    }

    /// <summary>Why the controller failed an update (its error code).</summary>
    public enum UpdateError
    {
        None = 0,
        InvalidPackage = 1,
        PackageNotForDevice = 2,
        UploadTimeout = 3,
        InstallationFailed = 4,
    }

    public enum SequenceError
    {
        NoError,
        QueryStatusFailed,
        CannotClearUpdateStatus,
        CannotStartUpdateBecauseOfControllerStatus,
        CannotActivateUpdateMode,
        UnexpectedStatusWhileActivatingUpdateMode,
        ActivationTimeout,
        CouldNotStartUpdate,
        UpdateFailed,
        CouldNotConfirm,
        UpdateCompleteButWrongStatus,
        UpdateTimeout,
        UnexpectedStatus,
        CannotSetTimeout,
    }

    public enum SequenceState
    {
        QueryingStatus,
        ClearingStatus,
        SettingTimeout,
        ActivatingUpdateMode,
        WaitingForActivation,
        UpdateModeActive,
        DownloadingFirmware,
        FirmwareDownloaded,
        StartingUpdate,
        Updating,
        WaitingForReboot,
        Confirming,
        UpdateComplete,
    }

    public enum ProgressType
    {
        Info,
        Error,
    }

    public class SequenceStateInfo
    {
        public SequenceState State { get; set; }
        public bool HasPercentage { get; set; }
        public int Percentage { get; set; }
    }

    public class SequenceErrorInfo
    {
        public SequenceError SequenceError { get; set; }
        public ConfigToolError ConfigToolError { get; set; }
        public FirmwareUpdateDeviceState DeviceState { get; set; }
        public string AdditionalInfo { get; set; }
        public UpdateError UpdateError { get; set; }
        public int UpdateErrorCode { get; set; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressType InfoType { get; set; }
        public SequenceStateInfo StateInfo { get; set; }
        public SequenceErrorInfo ErrorInfo { get; set; }
    }

    /// <summary>
    /// How long each step of the update may take; a null value takes the default.
    /// </summary>
    public class FirmwareUpdateTiming
    {
        public FirmwareUpdateTiming(TimeSpan? minimumPollInterval, TimeSpan? rebootTimeout, TimeSpan? activationTimeout, TimeSpan updateTimeout,
            TimeSpan? confirmTimeout, TimeSpan? errorTimeout, TimeSpan? statusTimeout)
        {
            MinimumPollInterval = minimumPollInterval ?? TimeSpan.FromSeconds(1);
            RebootTimeout = rebootTimeout ?? TimeSpan.FromMinutes(5);
            ActivationTimeout = activationTimeout ?? TimeSpan.FromMinutes(1);
            UpdateTimeout = updateTimeout;
            ConfirmTimeout = confirmTimeout ?? TimeSpan.FromMinutes(1);
            ErrorTimeout = errorTimeout ?? TimeSpan.FromSeconds(30);
            StatusTimeout = statusTimeout ?? TimeSpan.FromSeconds(10);
        }

        /// <summary>Pause between two status queries.</summary>
        public TimeSpan MinimumPollInterval { get; }
        /// <summary>How long the controller may stay unreachable while it restarts.</summary>
        public TimeSpan RebootTimeout { get; }
        /// <summary>How long the controller may take to enter update mode.</summary>
        public TimeSpan ActivationTimeout { get; }
        /// <summary>How long the update may take from its start until the new firmware runs.</summary>
        public TimeSpan UpdateTimeout { get; }
        /// <summary>How long the confirmation may take.</summary>
        public TimeSpan ConfirmTimeout { get; }
        /// <summary>How long status queries may keep failing while the controller is reachable.</summary>
        public TimeSpan ErrorTimeout { get; }
        /// <summary>Time limit of one command on the controller.</summary>
        public TimeSpan StatusTimeout { get; }
        /// <summary>How long the controller waits in update mode for the package; null leaves its own setting.</summary>
        public TimeSpan? DeviceUploadTimeout { get; set; }
    }

    public enum FirmwareUpdateDiagnosticsState
    {
        NotSupported,
        /// <summary>No update is pending and nothing is left over.</summary>
        Good,
        /// <summary>An update state is left over (finished, or update mode still active); it can be reset.</summary>
        GoodResetIsPossible,
        /// <summary>An update is running; its state can't be judged now.</summary>
        NotAvailable,
        /// <summary>The last update failed; the state should be reset.</summary>
        Bad,
    }

    public class DeviceDiagnosticsInfo
    {
        public FirmwareUpdateDiagnosticsState DiagnosticsState { get; set; }
        public FirmwareUpdateDeviceState DeviceState { get; set; }
    }

    public class FirmwareRelatedDeviceInfo
    {
        public string FirmwareVersion { get; set; }
    }

    /// <summary>The update tool on the controller answered with an error.</summary>
    public class ConfigToolQueryException : Exception
    {
        public ConfigToolQueryException(string exitCode)
            : base("The controller's update tool failed with exit code " + exitCode + ".")
        {
            ExitCode = exitCode;
        }

        /// <summary>The exit code as the controller printed it (not always a number).</summary>
        public string ExitCode { get; }
    }

    /// <summary>Base of an update run against one controller.</summary>
    public class FwUpdate
    {
        protected FwUpdate(IController controller, CancellationToken cancel, TimeSpan pokeTimeout, TimeSpan pokeInterval)
        {
            Controller = controller;
            Cancel = cancel;
            PokeTimeout = pokeTimeout;
            PokeInterval = pokeInterval;
        }

        protected IController Controller { get; }
        protected CancellationToken Cancel { get; }
        protected TimeSpan PokeTimeout { get; }
        protected TimeSpan PokeInterval { get; }
    }
}
