// Stand-in for the maker's controller (a device, not rebuilt): one plain object per controller,
// started by a test on its own 127.0.0.x address, with a folder as its file system and a small state.
// Each protocol it answers lives in its own partial file (StandInController.<Protocol>.cs) and
// implements the Start/Stop partial methods below; its answers come from this state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace ControllerStandIn
{
    public partial class StandInController : IDisposable
    {
        public StandInController(IPAddress address, string rootFolder)
        {
            Address = address;
            RootFolder = Path.GetFullPath(rootFolder);
            Directory.CreateDirectory(RootFolder);
        }

        public IPAddress Address { get; private set; }

        /// <summary>The controller's file system.</summary>
        public string RootFolder { get; }

        /// <summary>A PFC (Linux, SSH) rather than a 750 with drives A:/S:.</summary>
        public bool IsPfc { get; set; } = true;

        public string OrderNumber { get; set; } = "750-8202";
        public string FirmwareVersion { get; set; } = "03.10.08";
        public string MacAddress { get; set; } = "00:30:DE:00:00:01";
        public string SerialNumber { get; set; } = "SN0001";
        public string Description { get; set; } = "Controller PFC G2";
        public string HardwareVersion { get; set; } = "01";
        public string FirmwareLoaderVersion { get; set; } = "01.02.03";
        public string Psn { get; set; } = "PSN0001";

        /// <summary>Users of FTP, SSH and the web management, with their passwords.</summary>
        public Dictionary<string, string> Users { get; } = new Dictionary<string, string>
        {
            { "root", "wago" },
            { "admin", "wago" },
            { "user", "user" },
        };

        /// <summary>False while the controller restarts; the services refuse or drop connections then.</summary>
        public bool Online { get; set; } = true;

        /// <summary>Drops every link for a moment, as a restart does.</summary>
        public void Restart(TimeSpan downTime)
        {
            Online = false;
            restartTimer = new System.Threading.Timer(_ => Online = true, null, downTime, System.Threading.Timeout.InfiniteTimeSpan);
        }

        // Held so that the collector doesn't take the timer before it fires.
        private System.Threading.Timer restartTimer;

        public void Start()
        {
            StartWbc();
            StartPlc();
            StartFtp();
            StartSsh();
            StartHttp();
        }

        public void Dispose()
        {
            StopHttp();
            StopSsh();
            StopFtp();
            StopPlc();
            StopWbc();
        }

        /// <summary>
        /// Answers one shell command (an SSH exec) from the state. Each area's partial file answers
        /// its own commands in its Run...Command method and leaves the result null for the others.
        /// </summary>
        public ShellResult RunShellCommand(string command)
        {
            ShellResult result = null;
            RunSystemCommand(command, ref result);
            if (result == null) RunBackupRestoreCommand(command, ref result);
            if (result == null) RunConfigToolCommand(command, ref result);
            if (result == null) RunFirmwareUpdateCommand(command, ref result);
            if (result == null) RunPackageCommand(command, ref result);
            return result ?? new ShellResult(127, "sh: " + command.Split(' ')[0] + ": not found\n");
        }

        partial void RunSystemCommand(string command, ref ShellResult result);
        partial void RunConfigToolCommand(string command, ref ShellResult result);
        partial void RunFirmwareUpdateCommand(string command, ref ShellResult result);
        partial void RunBackupRestoreCommand(string command, ref ShellResult result);
        partial void RunPackageCommand(string command, ref ShellResult result);

        partial void StartWbc();
        partial void StopWbc();
        partial void StartPlc();
        partial void StopPlc();
        partial void StartFtp();
        partial void StopFtp();
        partial void StartSsh();
        partial void StopSsh();
        partial void StartHttp();
        partial void StopHttp();
    }

    /// <summary>What a shell command gives back: its exit status and its output.</summary>
    public sealed class ShellResult
    {
        public ShellResult(int exitStatus, string output)
        {
            ExitStatus = exitStatus;
            Output = output;
        }

        public int ExitStatus { get; }
        public string Output { get; }
    }
}
