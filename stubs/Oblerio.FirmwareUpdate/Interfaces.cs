// Stands for the interfaces of the maker's firmware-update library (Oblerio.FirmwareUpdate.Series750.Interfaces):
// the controller the update sequence works through, and the diagnostics service. Called members only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    /// <summary>The controller as the update sees it: an SSH connection scope, shell commands and a file upload.</summary>
    public interface IController
    {
        IDisposable UseConnection();

        string ExecuteSecureShellCommand(string command, TimeSpan timeout);

        bool UploadFile(Stream source, string targetPath, CancellationToken cancellationToken);
    }

    public interface IFirmwareUpdateDiagnosticsService
    {
        DeviceDiagnosticsInfo GetCurrentDiagnosticsInfo();

        void ResetDeviceToDefaultState(out DeviceDiagnosticsInfo diagnosticsInfo);

        FirmwareRelatedDeviceInfo GetFirmwareRelatedDeviceInfos();

        IEnumerable<string> GetLogLines();
    }
}
