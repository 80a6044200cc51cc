// Part of the controller stand-in (a device, not rebuilt): the config tools under /etc/config-tools
// that identify the controller and switch its ports and runtime settings, "test -f" for the tools
// that exist, and "df" over its folder. Each answers from the stand-in's state; a command may end
// in "; echo $?" or "; echo -e "\n$?"", which prints the exit status after the output.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ControllerStandIn
{
    public partial class StandInController
    {
        private const string ConfigToolFolder = "/etc/config-tools/";

        private bool _ioCheckPortEnabled = true;
        private bool _sshServiceEnabled = true;

        public string IpAddressSource { get; set; } = "static";

        /// <summary>The IO-Check port (12321) of the WBC protocol: closed, the controller refuses WBC.</summary>
        public bool IoCheckPortEnabled
        {
            get { return _ioCheckPortEnabled; }
            set
            {
                if (_ioCheckPortEnabled == value)
                    return;
                _ioCheckPortEnabled = value;
                if (value) StartWbc(); else StopWbc();
            }
        }

        /// <summary>The SSH service: switched off, the controller refuses SSH.</summary>
        public bool SshServiceEnabled
        {
            get { return _sshServiceEnabled; }
            set
            {
                if (_sshServiceEnabled == value)
                    return;
                _sshServiceEnabled = value;
                if (value) StartSsh(); else StopSsh();
            }
        }

        public bool FirewallEnabled { get; set; }
        public bool SshFirewallOpen { get; set; } = true;
        public bool IoCheckFirewallOpen { get; set; } = true;

        /// <summary>The config tools number the runtimes 1 CODESYS 3, 2 CODESYS 2, 3 e!RUNTIME; WBC 3, 2, 4.</summary>
        private static readonly ushort[] _wbcRuntimeOfConfigTool = { 0, 3, 2, 4 };
        public bool RuntimeAuthentication { get; set; } = true;
        public bool RuntimeServiceEnabled { get; set; } = true;

        /// <summary>Size of the controller's disk ("/home", or "/media/sd" when it has a card), in kB.</summary>
        public long DiskSizeKb { get; set; } = 256 * 1024;

        partial void RunConfigToolCommand(string command, ref ShellResult result)
        {
            // A leading sudo is stripped and the command runs as given, with no check of rights or
            // password as sudo makes.
            var m = Regex.Match(command.Trim(), @"^(?:sudo\s+)?(?<line>[^;]+?)\s*(?<echo>;\s*echo (?:\$\?|-e ""\\n\$\?""))?$");
            if (!m.Success)
                return;

            var output = new System.Text.StringBuilder();
            var exit = RunConfigTool(m.Groups["line"].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), output);
            if (exit == null)
                return;
            if (m.Groups["echo"].Success)
            {
                output.Append(m.Groups["echo"].Value.Contains("-e") ? "\n\n" : "").Append(exit).Append('\n');
                exit = 0;
            }
            result = new ShellResult(exit.Value, output.ToString());
        }

        /// <summary>The exit status of a config tool, or null for a command that isn't one.</summary>
        private int? RunConfigTool(string[] args, System.Text.StringBuilder output)
        {
            // Here test -f reports every path under /etc/config-tools/, and /sbin/retain_data on a
            // PFC, as present without looking for a file. The shell's test -f exits 0 only when a
            // regular file exists at the path.
            if (args.Length == 3 && args[0] == "test" && args[1] == "-f")
                return args[2] == "/sbin/retain_data" && IsPfc || args[2].StartsWith(ConfigToolFolder) ? 0 : 1;
            // Here df -kP gives the fixed DiskSizeKb as the size and the bytes of all files under
            // RootFolder, divided by 1024, as used space, with the given path as the mount point.
            // The real df reads these from the file system holding that path and prints that file
            // system's mount point.
            if (args.Length == 4 && args[0] == "LANG=C" && args[1] == "df" && args[2] == "-kP")
            {
                var usedKb = new DirectoryInfo(RootFolder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024;
                output.Append("Filesystem     1024-blocks    Used Available Capacity Mounted on\n")
                    .AppendFormat("/dev/root {0} {1} {2} {3}% {4}\n", DiskSizeKb, usedKb, DiskSizeKb - usedKb, usedKb * 100 / DiskSizeKb, args[3]);
                return 0;
            }
            if (args.Length == 0 || !args[0].StartsWith(ConfigToolFolder))
                return null;

            var tool = args[0].Substring(ConfigToolFolder.Length);
            var rest = args.Skip(1).ToArray();
            var parameters = rest.Select(a => a.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            switch (tool)
            {
                case "get_typelabel_value":
                    foreach (var name in rest)
                        output.Append(name == "ORDER" ? OrderNumber : name == "DESCR" ? Description : name == "HWIDX" ? HardwareVersion
                            : name == "MAC" ? MacAddress : name == "PSN" ? Psn : "").Append('\n');
                    return 0;
                case "get_coupler_details":
                    return Answer(output, rest.FirstOrDefault() == "firmware-revision" ? FirmwareVersion + "(" + WbcFirmwareIndex + ")"
                        : rest.FirstOrDefault() == "bootloader-version" ? FirmwareLoaderVersion
                        : rest.FirstOrDefault() == "serial-number" ? SerialNumber : null);
                case "get_actual_eth_config":
                case "get_eth_config":
                    var field = rest.Skip(1).FirstOrDefault();
                    return Answer(output, field == "ip-address" ? (tool == "get_eth_config" ? WbcConfiguredIp ?? Address.ToString() : Address.ToString())
                        : field == "subnet-mask" ? WbcSubnetMask : field == "default-gateway" ? WbcGateway
                        : field == "config-type" ? IpAddressSource : null);
                case "get_possible_runtimes":
                    return Answer(output, string.Join(" ", WbcRuntimeSystems.Select(x => Array.IndexOf(_wbcRuntimeOfConfigTool, x))));
                case "get_runtime_config":
                    if (rest.Contains("running-version"))
                        return Answer(output, Array.IndexOf(_wbcRuntimeOfConfigTool, WbcActiveRuntimeSystem).ToString());
                    if (rest.Contains("authentication"))
                        return Answer(output, RuntimeAuthentication ? "enabled" : "disabled");
                    if (rest.Contains("service-state"))
                        return Answer(output, RuntimeServiceEnabled ? "enabled" : "disabled");
                    return 1;
                case "config_runtime":
                    if (parameters.TryGetValue("authentication", out var authentication))
                        RuntimeAuthentication = authentication == "enabled";
                    else if (parameters.TryGetValue("runtime-version", out var version) && int.TryParse(version, out var runtime)
                        && runtime > 0 && runtime < _wbcRuntimeOfConfigTool.Length && WbcRuntimeSystems.Contains(_wbcRuntimeOfConfigTool[runtime]))
                        WbcActiveRuntimeSystem = _wbcRuntimeOfConfigTool[runtime];
                    else
                        return 1;
                    return 0;
                case "get_ssh_config":
                    return Answer(output, SshServiceEnabled ? "enabled" : "disabled");
                case "config_ssh":
                    if (!parameters.TryGetValue("state", out var sshState))
                        return 1;
                    SshServiceEnabled = sshState == "enabled";
                    return 0;
                case "get_iocheckport_config":
                    return Answer(output, IoCheckPortEnabled ? "enabled" : "disabled");
                case "config_iocheckport":
                    if (!parameters.TryGetValue("state", out var ioCheckState))
                        return 1;
                    IoCheckPortEnabled = ioCheckState == "enabled";
                    return 0;
                case "firewall":
                    return RunFirewall(rest, output);
                default:
                    return 127;
            }
        }

        /// <summary>
        /// "firewall firewall --is-enabled|--backup", "firewall ssh|iocheck --set-if on|off IF",
        /// "firewall ssh|iocheck --apply up".
        /// </summary>
        private int RunFirewall(string[] args, System.Text.StringBuilder output)
        {
            if (args.Length < 2)
                return 1;
            if (args[0] == "firewall" && args[1] == "--is-enabled")
                return Answer(output, FirewallEnabled ? "enabled" : "disabled");
            if (args[0] == "firewall" && args[1] == "--backup")
            {
                output.Append("firewall-service-ssh-interface=").Append(SshFirewallOpen ? "on" : "off").Append("|X1\n")
                    .Append("firewall-service-iocheck-interface=").Append(IoCheckFirewallOpen ? "on" : "off").Append("|X1\n");
                return 0;
            }
            if ((args[0] == "ssh" || args[0] == "iocheck") && args[1] == "--set-if" && args.Length >= 3)
            {
                if (args[0] == "ssh") SshFirewallOpen = args[2] == "on"; else IoCheckFirewallOpen = args[2] == "on";
                return 0;
            }
            return args[1] == "--apply" ? 0 : 1;
        }

        private static int Answer(System.Text.StringBuilder output, string value)
        {
            if (value == null)
                return 1;
            output.Append(value).Append('\n');
            return 0;
        }
    }
}
