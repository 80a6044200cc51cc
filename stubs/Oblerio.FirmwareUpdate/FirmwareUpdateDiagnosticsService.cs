// Stands for the diagnostics service of the maker's firmware-update library (Oblerio.FirmwareUpdate.Series750).
// Called members only. It asks the controller's update tool (ConfigTool.cs) for the update state, resets
// it to the default state, reads the update log and the firmware version. The caller holds the SSH
// connection open around each call.
using System;
using System.Collections.Generic;
using Oblerio.FirmwareUpdate.Series750.Interfaces;

namespace Oblerio.FirmwareUpdate.Series750
{
    public class FirmwareUpdateDiagnosticsService : IFirmwareUpdateDiagnosticsService
    {
        private readonly Func<IController> _controllerFactory;
        private readonly TimeSpan _statusTimeout;
        private readonly TimeSpan _resetTimeout;

        public FirmwareUpdateDiagnosticsService(Func<IController> controllerFactory, TimeSpan statusTimeout, TimeSpan resetTimeout)
        {
            _controllerFactory = controllerFactory;
            _statusTimeout = statusTimeout;
            _resetTimeout = resetTimeout;
        }

        public DeviceDiagnosticsInfo GetCurrentDiagnosticsInfo()
        {
            return GetDiagnosticsInfo(_controllerFactory());
        }

        public void ResetDeviceToDefaultState(out DeviceDiagnosticsInfo diagnosticsInfo)
        {
            var controller = _controllerFactory();
            var result = ConfigTool.Run(controller, "reset", _resetTimeout);
            if (!result.Success)
                throw new ConfigToolQueryException(result.ExitCode);
            diagnosticsInfo = GetDiagnosticsInfo(controller);
        }

        public FirmwareRelatedDeviceInfo GetFirmwareRelatedDeviceInfos()
        {
            var result = ConfigTool.Run(_controllerFactory(), "info", _statusTimeout);
            if (!result.Success)
                throw new ConfigToolQueryException(result.ExitCode);
            return new FirmwareRelatedDeviceInfo { FirmwareVersion = result.Value("firmware-version") };
        }

        public IEnumerable<string> GetLogLines()
        {
            var result = ConfigTool.Run(_controllerFactory(), "log", _statusTimeout);
            if (!result.Success)
                throw new ConfigToolQueryException(result.ExitCode);
            return result.Lines;
        }

        private DeviceDiagnosticsInfo GetDiagnosticsInfo(IController controller)
        {
            var status = ConfigTool.QueryStatus(controller, _statusTimeout, out ConfigToolResult result);
            if (status == null)
            {
                // A controller without the update tool can't be updated this way.
                if (result.Error == ConfigToolError.CommandNotFound)
                    return new DeviceDiagnosticsInfo { DiagnosticsState = FirmwareUpdateDiagnosticsState.NotSupported, DeviceState = FirmwareUpdateDeviceState.Unknown };
                throw new ConfigToolQueryException(result.ExitCode);
            }

            var info = new DeviceDiagnosticsInfo { DeviceState = status.State };
            switch (status.State)
            {
                case FirmwareUpdateDeviceState.Inactive:
                    info.DiagnosticsState = FirmwareUpdateDiagnosticsState.Good;
                    break;
                case FirmwareUpdateDeviceState.Prepared:
                case FirmwareUpdateDeviceState.Finished:
                    info.DiagnosticsState = FirmwareUpdateDiagnosticsState.GoodResetIsPossible;
                    break;
                case FirmwareUpdateDeviceState.Updating:
                case FirmwareUpdateDeviceState.Unconfirmed:
                    info.DiagnosticsState = FirmwareUpdateDiagnosticsState.NotAvailable;
                    break;
                default:
                    info.DiagnosticsState = FirmwareUpdateDiagnosticsState.Bad;
                    break;
            }
            return info;
        }
    }
}
