// Part of the controller stand-in (a device, not rebuilt): its firmware-update tool,
// "/usr/sbin/fwupdate <command> [name=value ...]", as the update sequence of the firmware-update
// library calls it over SSH (the protocol is described in stubs/Oblerio.FirmwareUpdate/ConfigTool.cs).
// The update reads the uploaded package's control.xml, checks that it is meant for this controller,
// installs for a moment and then runs the package's firmware version until it is confirmed.
// Its state can be reset; it keeps a log; FirmwareUpdateFailure makes the installation fail.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace ControllerStandIn
{
    public partial class StandInController
    {
        private const string FirmwareToolPath = "/usr/sbin/fwupdate";
        private static readonly TimeSpan FirmwareUpdateStep = TimeSpan.FromMilliseconds(200);

        private readonly object _fwLock = new object();
        private readonly List<string> _fwLog = new List<string>();
        private string _fwState = "inactive";
        private int _fwProgress, _fwErrorCode;
        private string _fwErrorText = "", _fwPackageFolder, _fwNewVersion;
        private int _fwNewIndex;
        private TimeSpan? _fwUploadTimeout;
        private DateTime _fwPreparedAt;
        private Timer _fwTimer;

        /// <summary>When set, an update fails while installing, with this text.</summary>
        public string FirmwareUpdateFailure { get; set; }

        partial void RunFirmwareUpdateCommand(string command, ref ShellResult result)
        {
            // "sudo <tool> <command> ...[; echo $?]": the exit code is printed when asked for.
            var m = Regex.Match(command.Trim(), @"^(?:sudo\s+)?" + Regex.Escape(FirmwareToolPath) + @"(?<args>(?:\s+[^;]*)?)(?<echo>;\s*echo \$\?)?$");
            if (!m.Success)
                return;

            var output = new StringBuilder();
            int exit;
            lock (_fwLock)
                exit = RunFirmwareTool(m.Groups["args"].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), output);
            if (m.Groups["echo"].Success)
            {
                output.Append(exit).Append('\n');
                exit = 0;
            }
            result = new ShellResult(exit, output.ToString());
        }

        private int RunFirmwareTool(string[] args, StringBuilder output)
        {
            if (args.Length == 0)
                return 1;
            var parameters = args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);

            if (_fwState == "prepared" && _fwUploadTimeout.HasValue && DateTime.UtcNow - _fwPreparedAt > _fwUploadTimeout.Value)
                FirmwareUpdateFailed(3, "no update started within " + (int)_fwUploadTimeout.Value.TotalSeconds + " s");

            switch (args[0])
            {
                case "status":
                    output.Append("state=").Append(_fwState).Append('\n')
                        .Append("progress=").Append(_fwProgress).Append('\n')
                        .Append("error-code=").Append(_fwErrorCode).Append('\n')
                        .Append("error-text=").Append(_fwErrorText).Append('\n');
                    return 0;

                case "clear":
                    if (_fwState != "finished" && _fwState != "error" && _fwState != "inactive")
                        return 4;
                    SetFirmwareUpdateState("inactive", "update state cleared");
                    return 0;

                case "set-timeout":
                    if (!parameters.TryGetValue("seconds", out string seconds))
                        return 1;
                    if (!int.TryParse(seconds, out int s) || s <= 0)
                        return 2;
                    if (_fwState != "inactive")
                        return 4;
                    _fwUploadTimeout = TimeSpan.FromSeconds(s);
                    FirmwareLog("update mode waits " + s + " s for the update");
                    return 0;

                case "activate":
                    if (!parameters.TryGetValue("keep-application", out string keep))
                        return 1;
                    if (keep != "0" && keep != "1")
                        return 2;
                    if (_fwState != "inactive")
                        return 4;
                    _fwPackageFolder = Path.Combine(RootFolder, "tmp", "fwupdate");
                    if (Directory.Exists(_fwPackageFolder))
                        Directory.Delete(_fwPackageFolder, true);
                    Directory.CreateDirectory(_fwPackageFolder);
                    _fwPreparedAt = DateTime.UtcNow;
                    SetFirmwareUpdateState("prepared", "update mode active, application " + (keep == "1" ? "kept" : "removed"));
                    return 0;

                case "start":
                    if (!parameters.TryGetValue("path", out string path))
                        return 1;
                    if (_fwState != "prepared")
                        return 4;
                    var controlFile = Path.Combine(RootFolder, path.TrimStart('/'), "control.xml");
                    if (!File.Exists(controlFile))
                        return 3;
                    SetFirmwareUpdateState("updating", "update started from " + path);
                    _fwTimer = new Timer(_ => FirmwareUpdateTick(controlFile), null, FirmwareUpdateStep, FirmwareUpdateStep);
                    return 0;

                case "confirm":
                    if (_fwState != "unconfirmed")
                        return 4;
                    SetFirmwareUpdateState("finished", "firmware " + FirmwareVersionWithIndex + " confirmed");
                    return 0;

                case "reset":
                    _fwUploadTimeout = null;
                    if (_fwPackageFolder != null && Directory.Exists(_fwPackageFolder))
                        Directory.Delete(_fwPackageFolder, true);
                    SetFirmwareUpdateState("inactive", "update state reset");
                    return 0;

                case "log":
                    foreach (var line in _fwLog)
                        output.Append(line).Append('\n');
                    return 0;

                case "info":
                    output.Append("firmware-version=").Append(FirmwareVersionWithIndex).Append('\n');
                    return 0;

                default:
                    return 2;
            }
        }

        /// <summary>One step of the installation: check the package, install, run the new firmware.</summary>
        private void FirmwareUpdateTick(string controlFile)
        {
            lock (_fwLock)
            {
                if (_fwState != "updating")
                    return;
                if (_fwProgress == 0)
                {
                    try
                    {
                        var root = XDocument.Load(controlFile).Root;
                        var description = root.Element("FirmwareDescription");
                        _fwNewVersion = (string)description.Attribute("Revision");
                        _fwNewIndex = (int)description.Attribute("ReleaseIndex");
                        if (!root.Elements("Device").Any(d => string.Equals((string)d.Attribute("OrderNumber"), OrderNumber, StringComparison.OrdinalIgnoreCase)))
                        {
                            FirmwareUpdateFailed(2, "package is not meant for " + OrderNumber);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        FirmwareUpdateFailed(1, "invalid package: " + e.Message);
                        return;
                    }
                }
                _fwProgress += 25;
                if (_fwProgress >= 50 && FirmwareUpdateFailure != null)
                {
                    FirmwareUpdateFailed(4, FirmwareUpdateFailure);
                    return;
                }
                if (_fwProgress < 100)
                    return;

                StopFirmwareUpdateTimer();
                FirmwareVersion = _fwNewVersion;
                WbcFirmwareIndex = _fwNewIndex;
                SetFirmwareUpdateState("unconfirmed", "firmware " + FirmwareVersionWithIndex + " installed");
            }
        }

        private string FirmwareVersionWithIndex => FirmwareVersion + "(" + WbcFirmwareIndex + ")";

        private void FirmwareUpdateFailed(int code, string text)
        {
            StopFirmwareUpdateTimer();
            _fwErrorCode = code;
            _fwErrorText = text;
            _fwState = "error";
            FirmwareLog("update failed (" + code + "): " + text);
        }

        private void SetFirmwareUpdateState(string state, string logLine)
        {
            if (state != "updating")
                StopFirmwareUpdateTimer();
            _fwState = state;
            _fwProgress = 0;
            _fwErrorCode = 0;
            _fwErrorText = "";
            FirmwareLog(logLine);
        }

        private void StopFirmwareUpdateTimer()
        {
            _fwTimer?.Dispose();
            _fwTimer = null;
        }

        private void FirmwareLog(string line)
        {
            _fwLog.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line);
        }
    }
}
