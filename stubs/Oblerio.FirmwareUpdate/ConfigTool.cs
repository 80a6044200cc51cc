// Part of the stand-in for the maker's firmware-update library: how it calls the update tool on the
// controller over SSH. The tool, "/usr/sbin/fwupdate <command> [name=value ...]", answers with
// "name=value" lines and its exit code (a ConfigToolError) on the last line:
//   status               state=<inactive|prepared|updating|unconfirmed|finished|error>, progress=<0-100>,
//                        error-code=<UpdateError>, error-text=<text>
//   clear                a finished or failed update goes back to inactive
//   set-timeout seconds=<n>   how long update mode waits for the package
//   activate keep-application=<0|1>   inactive -> prepared
//   start file=<path>    prepared -> updating, from the uploaded package; the controller restarts into
//                        the new firmware and waits for confirmation (unconfirmed)
//   confirm              unconfirmed -> finished
//   reset                any state -> inactive (the default state)
//   log                  the update log, one line each
//   info                 firmware-version=<version>
using System;
using System.Collections.Generic;
using System.Linq;
using Oblerio.FirmwareUpdate.Series750.Interfaces;

namespace Oblerio.FirmwareUpdate.Series750
{
    internal class ConfigToolResult
    {
        public ConfigToolError Error { get; set; }
        public string ExitCode { get; set; }
        public List<string> Lines { get; set; }

        public bool Success => Error == ConfigToolError.Success;

        public string Value(string name)
        {
            var line = Lines.FirstOrDefault(l => l.StartsWith(name + "=", StringComparison.Ordinal));
            return line?.Substring(name.Length + 1);
        }
    }

    internal static class ConfigTool
    {
        internal const string ToolPath = "/usr/sbin/fwupdate";

        internal static ConfigToolResult Run(IController controller, string arguments, TimeSpan timeout)
        {
            var output = controller.ExecuteSecureShellCommand("sudo " + ToolPath + " " + arguments + "; echo $?", timeout) ?? "";
            var lines = output.Replace("\r", "").Split('\n').ToList();
            while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0)
                lines.RemoveAt(lines.Count - 1);

            var result = new ConfigToolResult { Error = ConfigToolError.NoAnswer, ExitCode = "", Lines = lines };
            if (lines.Count > 0)
            {
                result.ExitCode = lines[lines.Count - 1].Trim();
                if (int.TryParse(result.ExitCode, out int code))
                {
                    result.Error = (ConfigToolError)code;
                    lines.RemoveAt(lines.Count - 1);
                }
            }
            return result;
        }

        /// <summary>Reads the update state; null when the tool gave no valid answer.</summary>
        internal static DeviceStatus QueryStatus(IController controller, TimeSpan timeout, out ConfigToolResult result)
        {
            result = Run(controller, "status", timeout);
            if (!result.Success || !Enum.TryParse(result.Value("state"), true, out FirmwareUpdateDeviceState state))
                return null;

            int.TryParse(result.Value("progress"), out int progress);
            int.TryParse(result.Value("error-code"), out int errorCode);
            return new DeviceStatus { State = state, Progress = progress, ErrorCode = errorCode, ErrorText = result.Value("error-text") };
        }
    }

    internal class DeviceStatus
    {
        public FirmwareUpdateDeviceState State { get; set; }
        public int Progress { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorText { get; set; }
    }
}
