// Stands for the update sequence of the maker's firmware-update library (Oblerio.FirmwareUpdate.Series750).
// Called members only. It works through IController: prepares the controller (status, clear, timeout,
// update mode), uploads the package's files, starts the update with the update tool (ConfigTool.cs),
// follows the controller's state through its restart until the update is confirmed, and reports each
// step through Progress.
using System;
using System.IO;
using System.Threading;
using Oblerio.FirmwareUpdate.Series750.Interfaces;

namespace Oblerio.FirmwareUpdate.Series750
{
    public class FirmwareUpdateSequence
    {
        /// <summary>Where the package's files go on the controller.</summary>
        internal const string UploadDirectory = "/tmp/fwupdate/";

        private readonly IController _controller;
        private readonly FirmwareUpdateTiming _timing;
        private SequenceState? _lastState;
        private int _lastPercentage = -1;

        public FirmwareUpdateSequence(IController controller, FirmwareUpdateTiming timing)
        {
            _controller = controller;
            _timing = timing;
        }

        public event EventHandler<ProgressEventArgs> Progress;

        /// <summary>Brings the controller from its default state into update mode.</summary>
        public bool PrepareUpdate(bool keepApplication, CancellationToken cancel, CancellationToken waitCancel)
        {
            using (_controller.UseConnection())
            {
                ReportState(SequenceState.QueryingStatus, 2);
                var status = ConfigTool.QueryStatus(_controller, _timing.StatusTimeout, out ConfigToolResult result);
                if (status == null)
                    return ReportError(SequenceError.QueryStatusFailed, result.Error);

                if (status.State == FirmwareUpdateDeviceState.Finished || status.State == FirmwareUpdateDeviceState.Error)
                {
                    cancel.ThrowIfCancellationRequested();
                    ReportState(SequenceState.ClearingStatus, 4);
                    result = ConfigTool.Run(_controller, "clear", _timing.StatusTimeout);
                    if (!result.Success)
                        return ReportError(SequenceError.CannotClearUpdateStatus, result.Error);
                    status = ConfigTool.QueryStatus(_controller, _timing.StatusTimeout, out result);
                    if (status == null)
                        return ReportError(SequenceError.QueryStatusFailed, result.Error);
                }
                if (status.State != FirmwareUpdateDeviceState.Inactive)
                    return ReportError(new SequenceErrorInfo { SequenceError = SequenceError.CannotStartUpdateBecauseOfControllerStatus, DeviceState = status.State });

                cancel.ThrowIfCancellationRequested();
                if (_timing.DeviceUploadTimeout.HasValue)
                {
                    ReportState(SequenceState.SettingTimeout, 5);
                    result = ConfigTool.Run(_controller, "set-timeout seconds=" + (int)_timing.DeviceUploadTimeout.Value.TotalSeconds, _timing.StatusTimeout);
                    if (!result.Success)
                        return ReportError(SequenceError.CannotSetTimeout, result.Error);
                }

                ReportState(SequenceState.ActivatingUpdateMode, 6);
                result = ConfigTool.Run(_controller, "activate keep-application=" + (keepApplication ? 1 : 0), _timing.StatusTimeout);
                if (!result.Success)
                    return ReportError(SequenceError.CannotActivateUpdateMode, result.Error);

                ReportState(SequenceState.WaitingForActivation, 8);
                var deadline = DateTime.UtcNow + _timing.ActivationTimeout;
                while (true)
                {
                    status = ConfigTool.QueryStatus(_controller, _timing.StatusTimeout, out result);
                    if (status == null)
                        return ReportError(SequenceError.QueryStatusFailed, result.Error);
                    if (status.State == FirmwareUpdateDeviceState.Prepared)
                        break;
                    if (status.State != FirmwareUpdateDeviceState.Inactive)
                        return ReportError(new SequenceErrorInfo { SequenceError = SequenceError.UnexpectedStatusWhileActivatingUpdateMode, DeviceState = status.State });
                    if (DateTime.UtcNow >= deadline)
                        return ReportError(new SequenceErrorInfo { SequenceError = SequenceError.ActivationTimeout });
                    Wait(cancel, waitCancel);
                }
                ReportState(SequenceState.UpdateModeActive, 10);
                return true;
            }
        }

        /// <summary>Uploads the package's files to the controller.</summary>
        public bool DownloadFirmware(UpdatePackage.UpdatePackage file, CancellationToken cancel, CancellationToken waitCancel)
        {
            using (_controller.UseConnection())
            {
                ReportState(SequenceState.DownloadingFirmware, null);
                foreach (var entry in file.GetFiles())
                {
                    cancel.ThrowIfCancellationRequested();
                    using (var stream = new MemoryStream(entry.Value, false))
                    {
                        if (!_controller.UploadFile(stream, UploadDirectory + entry.Key, cancel))
                            return false;
                    }
                }
                ReportState(SequenceState.FirmwareDownloaded, null);
                return true;
            }
        }

        /// <summary>Starts the update and follows it until the controller runs the confirmed new firmware.</summary>
        public bool Update(CancellationToken cancel, CancellationToken waitCancel)
        {
            ConfigToolResult result;
            using (_controller.UseConnection())
            {
                cancel.ThrowIfCancellationRequested();
                ReportState(SequenceState.StartingUpdate, 20);
                result = ConfigTool.Run(_controller, "start path=" + UploadDirectory, _timing.StatusTimeout);
                if (!result.Success)
                    return ReportError(SequenceError.CouldNotStartUpdate, result.Error);
            }

            // From here on the update runs on the controller and can't be called off: only the
            // wait for it can.
            var updateDeadline = DateTime.UtcNow + _timing.UpdateTimeout;
            DateTime? unreachableSince = null, failingSince = null;
            while (true)
            {
                Wait(waitCancel, waitCancel);
                DeviceStatus status;
                try
                {
                    using (_controller.UseConnection())
                        status = ConfigTool.QueryStatus(_controller, _timing.StatusTimeout, out result);
                    unreachableSince = null;
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    // The controller restarts into its new firmware.
                    unreachableSince = unreachableSince ?? DateTime.UtcNow;
                    ReportState(SequenceState.WaitingForReboot, 85);
                    if (DateTime.UtcNow - unreachableSince.Value > _timing.RebootTimeout)
                        return ReportError(new SequenceErrorInfo { SequenceError = SequenceError.UpdateTimeout, AdditionalInfo = e.Message });
                    continue;
                }

                if (status == null)
                {
                    failingSince = failingSince ?? DateTime.UtcNow;
                    if (DateTime.UtcNow - failingSince.Value > _timing.ErrorTimeout)
                        return ReportError(SequenceError.QueryStatusFailed, result.Error);
                    continue;
                }
                failingSince = null;

                switch (status.State)
                {
                    case FirmwareUpdateDeviceState.Updating:
                        ReportState(SequenceState.Updating, 20 + status.Progress * 60 / 100);
                        break;
                    case FirmwareUpdateDeviceState.Error:
                        return ReportError(new SequenceErrorInfo
                        {
                            SequenceError = SequenceError.UpdateFailed,
                            DeviceState = status.State,
                            AdditionalInfo = status.ErrorText,
                            UpdateError = (UpdateError)status.ErrorCode,
                            UpdateErrorCode = status.ErrorCode,
                        });
                    case FirmwareUpdateDeviceState.Unconfirmed:
                        return Confirm(waitCancel);
                    case FirmwareUpdateDeviceState.Finished:
                        ReportState(SequenceState.UpdateComplete, 100);
                        return true;
                    default:
                        return ReportError(new SequenceErrorInfo { SequenceError = SequenceError.UnexpectedStatus, DeviceState = status.State });
                }
                if (DateTime.UtcNow >= updateDeadline)
                    return ReportError(new SequenceErrorInfo { SequenceError = SequenceError.UpdateTimeout, DeviceState = status.State });
            }
        }

        private bool Confirm(CancellationToken waitCancel)
        {
            using (_controller.UseConnection())
            {
                ReportState(SequenceState.Confirming, 95);
                var result = ConfigTool.Run(_controller, "confirm", _timing.ConfirmTimeout);
                if (!result.Success)
                    return ReportError(SequenceError.CouldNotConfirm, result.Error);

                var deadline = DateTime.UtcNow + _timing.ConfirmTimeout;
                while (true)
                {
                    var status = ConfigTool.QueryStatus(_controller, _timing.StatusTimeout, out result);
                    if (status != null && status.State == FirmwareUpdateDeviceState.Finished)
                    {
                        ReportState(SequenceState.UpdateComplete, 100);
                        return true;
                    }
                    if (DateTime.UtcNow >= deadline)
                        return ReportError(new SequenceErrorInfo
                        {
                            SequenceError = SequenceError.UpdateCompleteButWrongStatus,
                            DeviceState = status?.State ?? FirmwareUpdateDeviceState.Unknown,
                            AdditionalInfo = status?.ErrorText ?? result.ExitCode,
                        });
                    Wait(waitCancel, waitCancel);
                }
            }
        }

        private void Wait(CancellationToken cancel, CancellationToken waitCancel)
        {
            WaitHandle.WaitAny(new[] { cancel.WaitHandle, waitCancel.WaitHandle }, _timing.MinimumPollInterval);
            cancel.ThrowIfCancellationRequested();
            waitCancel.ThrowIfCancellationRequested();
        }

        /// <summary>Reports a step once, and again only when its percentage changes.</summary>
        private void ReportState(SequenceState state, int? percentage)
        {
            if (_lastState == state && _lastPercentage == (percentage ?? -1))
                return;
            _lastState = state;
            _lastPercentage = percentage ?? -1;
            Progress?.Invoke(this, new ProgressEventArgs
            {
                InfoType = ProgressType.Info,
                StateInfo = new SequenceStateInfo { State = state, HasPercentage = percentage.HasValue, Percentage = percentage ?? 0 },
            });
        }

        private bool ReportError(SequenceError error, ConfigToolError configToolError)
        {
            return ReportError(new SequenceErrorInfo { SequenceError = error, ConfigToolError = configToolError });
        }

        private bool ReportError(SequenceErrorInfo error)
        {
            Progress?.Invoke(this, new ProgressEventArgs { InfoType = ProgressType.Error, ErrorInfo = error });
            return false;
        }
    }
}
