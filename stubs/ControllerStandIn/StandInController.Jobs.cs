// Part of the controller stand-in (a device, not rebuilt): the shell commands of the file and
// command jobs. The system commands (echo, cat, rm, chmod, passwd, reboot, the runtime's init
// script, retain_data, and scripts made executable under the folder), the firmware backup and
// restore tools, and the package managers opkg and ipkg. Each answers from the stand-in's state.
// A command may end in "; echo $?", which prints the exit status after the output.
// The backup parts are the stand-in's own plain forms: the settings as "name=value" lines, the
// CODESYS part as the PLC folder's files and the system part as users and packages, both gzipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ControllerStandIn
{
    public partial class StandInController
    {
        private static readonly string[] _backupParts = { "settings", "codesys", "system" };
        private static readonly string[] _backupFiles = { "firmware_backup_settings", "firmware_backup_codesys.tgz", "firmware_backup_rootfs.tgz" };

        private readonly HashSet<string> _executableFiles = new HashSet<string>();
        private string _restoreStatus = "idle";

        /// <summary>How long /sbin/reboot and a restore keep the controller down.</summary>
        public TimeSpan RebootDownTime { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>How long firmware_restore_admin runs before it reports finished.</summary>
        public TimeSpan RestoreDuration { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>The runtime's retain data, as retain_data reads, writes and deletes it.</summary>
        public byte[] RetainData { get; set; } = new byte[0];

        /// <summary>The firmware has opkg; older firmware has ipkg instead.</summary>
        public bool HasOpkg { get; set; } = true;

        /// <summary>The PLC runtime refuses commands on a link nobody has logged in on (port authentication).</summary>
        public bool PlcCommandsNeedLogin { get; set; }

        /// <summary>The installed packages, by name.</summary>
        public List<string> InstalledPackages { get; } = new List<string>();

        partial void RunSystemCommand(string command, ref ShellResult result)
        {
            var output = new StringBuilder();
            int? exit;
            var lines = command.Split('\n');
            var passwd = Regex.Match(lines[0], @"^(?:password=(?<value>.*?);\s*)?(?:sudo\s+)?passwd\s+(?<user>.+?)\s*<<\s*EOD$");
            if (passwd.Success && lines.Length >= 4)
            {
                // "passwd user << EOD", the new password twice, "EOD", and perhaps "echo $?"
                var value = passwd.Groups["value"].Success ? ShellWords(passwd.Groups["value"].Value).Single() : "";
                var entered = lines.Skip(1).Take(2).Select(x => x.Replace("${password}", value)).ToArray();
                exit = RunPasswd(ShellWords(passwd.Groups["user"].Value).Single(), entered[0], entered[1], output);
                result = EchoStatus(exit.Value, output, lines.Last().Trim() == "echo $?");
                return;
            }
            if (!ParseShellLine(command, out var args, out var echo))
                return;
            exit = RunSystem(args, output);
            if (exit != null)
                result = EchoStatus(exit.Value, output, echo);
        }

        partial void RunBackupRestoreCommand(string command, ref ShellResult result)
        {
            if (!ParseShellLine(command, out var args, out var echo) || args.Length == 0 || !args[0].StartsWith(ConfigToolFolder))
                return;
            var output = new StringBuilder();
            var parameters = args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            var parts = _backupParts.Where(p => parameters.TryGetValue("package-" + p, out var on) && on == "1").ToList();
            int exit;
            switch (args[0].Substring(ConfigToolFolder.Length))
            {
                case "terminate_codesys":
                    ApplicationRunning = false;
                    exit = 0;
                    break;
                case "firmware_backup":
                    exit = parameters.TryGetValue("download-dir", out var downloadDir) && parts.Count > 0 ? WriteBackupParts(parts, downloadDir, output) : 1;
                    break;
                case "firmware_restore":
                    exit = parameters.TryGetValue("upload-dir", out var uploadDir) && parts.Count > 0 ? RestoreBackupParts(parts, uploadDir, output) : 1;
                    if (exit == 0)
                        Reboot();
                    break;
                case "firmware_restore_admin":
                    if (args.Contains("--status"))
                    {
                        output.Append(_restoreStatus).Append('\n');
                        exit = 0;
                    }
                    else if (args.Contains("--daemonize") && parameters.TryGetValue("upload-dir", out uploadDir) && parts.Count > 0)
                    {
                        // The restart is part of the restore: "finished" is reported once the controller is back.
                        _restoreStatus = "running";
                        Task.Delay(RestoreDuration).ContinueWith(_ =>
                        {
                            var log = new StringBuilder();
                            var code = RestoreBackupParts(parts, uploadDir, log);
                            if (code == 0)
                                RebootNow();
                            _restoreStatus = code == 0 ? "finished" : "failed: " + log.ToString().Trim();
                        });
                        exit = 0;
                    }
                    else
                    {
                        exit = 1;
                    }
                    break;
                default:
                    return;
            }
            result = EchoStatus(exit, output, echo);
        }

        partial void RunPackageCommand(string command, ref ShellResult result)
        {
            if (!ParseShellLine(command, out var args, out var echo) || args.Length < 3 || (args[0] != "opkg" && args[0] != "ipkg") || args[1] != "install")
                return;
            var output = new StringBuilder();
            int exit;
            var file = ShellLocalPath(args[2]);
            if (HasOpkg != (args[0] == "opkg"))
            {
                output.Append("sh: ").Append(args[0]).Append(": command not found\n");
                exit = 127;
            }
            else if (!File.Exists(file))
            {
                output.Append(" * Couldn't find anything to satisfy '").Append(args[2]).Append("'.\n");
                exit = 255;
            }
            else
            {
                // Packages are named name_version_architecture.ipk.
                var name = Path.GetFileNameWithoutExtension(file).Split('_')[0];
                // The name comes from the file name before the first underscore, where opkg reads
                // it from the package's control data; nothing is unpacked, so only the list
                // changes.
                InstalledPackages.Remove(name);
                InstalledPackages.Add(name);
                output.Append("Installing ").Append(name).Append(" on root.\nConfiguring ").Append(name).Append(".\n");
                exit = 0;
            }
            result = EchoStatus(exit, output, echo);
        }

        private int? RunSystem(string[] args, StringBuilder output)
        {
            if (args.Length == 0)
                return null;
            switch (args[0])
            {
                case "echo":
                    // Only a redirect written as a separate ">" word is seen; "echo x >file" keeps
                    // ">file" as text, and ">>" does not append but is printed as a word.
                    var redirect = Array.IndexOf(args, ">");
                    var text = string.Join(" ", args.Skip(1).Take((redirect < 0 ? args.Length : redirect) - 1)) + "\n";
                    if (redirect < 0)
                    {
                        output.Append(text);
                        return 0;
                    }
                    var target = ShellLocalPath(args[redirect + 1]);
                    // Unlike a shell redirect, which fails when the target's folder is missing,
                    // the missing folders are created here.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllText(target, text);
                    return 0;
                case "cat":
                case "rm":
                case "chmod":
                    // cat, rm and chmod act on the last word only, so options and earlier file
                    // names are ignored: "cat a b" prints only b and "rm a b" removes only b,
                    // where the real commands handle every file named. "rm -f" on a missing file
                    // gives status 1 here, not 0. chmod marks the file executable whatever mode it
                    // gets, so "chmod 644 x" or "chmod -x x" makes x runnable too, unlike chmod,
                    // which applies the given mode.
                    var path = args.Last();
                    var local = ShellLocalPath(path);
                    if (!File.Exists(local))
                    {
                        output.Append(args[0]).Append(": ").Append(path).Append(": No such file or directory\n");
                        return 1;
                    }
                    if (args[0] == "cat")
                        output.Append(File.ReadAllText(local));
                    else if (args[0] == "rm")
                        File.Delete(local);
                    else
                        _executableFiles.Add(local);
                    return 0;
                case "/sbin/reboot":
                    Reboot();
                    return 0;
                case "/etc/init.d/runtime":
                    if (args.Length < 2 || (args[1] != "start" && args[1] != "stop"))
                        return 1;
                    ApplicationRunning = args[1] == "start";
                    return 0;
                case "/sbin/retain_data":
                    if (args.Length == 3 && args[1] == "-r" && Directory.Exists(Path.GetDirectoryName(ShellLocalPath(args[2]))))
                        File.WriteAllBytes(ShellLocalPath(args[2]), RetainData);
                    else if (args.Length == 3 && args[1] == "-w" && File.Exists(ShellLocalPath(args[2])))
                        RetainData = File.ReadAllBytes(ShellLocalPath(args[2]));
                    else if (args.Length == 2 && args[1] == "--delete")
                        RetainData = new byte[0];
                    else
                        return 1;
                    return 0;
            }
            // A script: each of its lines runs as a command here, "exit n" ends it.
            var script = args[0].StartsWith("/") ? ShellLocalPath(args[0]) : null;
            if (script == null || !File.Exists(script))
                return null;
            if (!_executableFiles.Contains(script))
            {
                output.Append("sh: ").Append(args[0]).Append(": Permission denied\n");
                return 126;
            }
            var status = 0;
            foreach (var line in File.ReadAllLines(script).Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")))
            {
                var exit = Regex.Match(line, @"^exit\s+(\d+)$");
                if (exit.Success)
                    return int.Parse(exit.Groups[1].Value);
                var lineResult = RunShellCommand(line);
                output.Append(lineResult.Output);
                status = lineResult.ExitStatus;
            }
            return status;
        }

        private int RunPasswd(string user, string password, string confirmation, StringBuilder output)
        {
            if (!Users.ContainsKey(user))
            {
                output.Append("passwd: unknown user ").Append(user).Append('\n');
                return 1;
            }
            if (password != confirmation)
            {
                output.Append("passwd: password mismatch\n");
                return 10;
            }
            Users[user] = password;
            output.Append("passwd: password updated successfully\n");
            return 0;
        }

        /// <summary>
        /// Restarts the controller a moment after the command's reply: the links drop and the SSH
        /// server is gone for RebootDownTime, and /tmp is empty afterwards.
        /// </summary>
        private void Reboot()
        {
            Task.Delay(100).ContinueWith(_ => RebootNow());
        }

        private void RebootNow()
        {
            var tmp = Path.Combine(RootFolder, "tmp");
            Restart(RebootDownTime);
            StopSsh();
            if (Directory.Exists(tmp))
                Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            Task.Delay(RebootDownTime).Wait();
            if (SshServiceEnabled)
                StartSsh();
        }

        private int WriteBackupParts(IEnumerable<string> parts, string directory, StringBuilder output)
        {
            Directory.CreateDirectory(ShellLocalPath(directory));
            foreach (var part in parts)
            {
                var file = ShellLocalPath(directory.TrimEnd('/') + "/" + _backupFiles[Array.IndexOf(_backupParts, part)]);
                if (part == "settings")
                    File.WriteAllText(file, string.Join("\n", new[]
                    {
                        "ip-address-eth0=" + (WbcConfiguredIp ?? Address.ToString()), "subnet-mask-eth0=" + WbcSubnetMask,
                        "default-gw-1-ipaddr=" + WbcGateway, "network.version=1",
                        "network.data=" + (WbcConfiguredIp ?? Address.ToString()) + "," + WbcSubnetMask + "," + WbcGateway,
                        "runtime-version=" + WbcActiveRuntimeSystem,
                    }) + "\n");
                else if (part == "codesys")
                    WriteFilesPart(file, Directory.GetFiles(PlcFolder, "*", SearchOption.AllDirectories)
                        .Select(x => new KeyValuePair<string, byte[]>(x.Substring(PlcFolder.Length + 1), File.ReadAllBytes(x))));
                else
                    WriteFilesPart(file, Users.Select(x => new KeyValuePair<string, byte[]>("user/" + x.Key, Encoding.UTF8.GetBytes(x.Value)))
                        .Concat(InstalledPackages.Select(x => new KeyValuePair<string, byte[]>("package/" + x, new byte[0]))));
                output.Append("backup of ").Append(part).Append(" written to ").Append(directory).Append('\n');
            }
            return 0;
        }

        private int RestoreBackupParts(IEnumerable<string> parts, string directory, StringBuilder output)
        {
            var files = parts.ToDictionary(x => x, x => ShellLocalPath(directory.TrimEnd('/') + "/" + _backupFiles[Array.IndexOf(_backupParts, x)]));
            var missing = files.Values.FirstOrDefault(x => !File.Exists(x));
            if (missing != null)
            {
                output.Append("restore failed: ").Append(Path.GetFileName(missing)).Append(" missing\n");
                return 1;
            }
            foreach (var part in files)
            {
                if (part.Key == "settings")
                {
                    var settings = File.ReadAllLines(part.Value).Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2)
                        .GroupBy(x => x[0]).ToDictionary(x => x.Key, x => x.First()[1]);
                    // The network tool's data, when there, stands for the single values.
                    var network = settings.TryGetValue("network.data", out var data) ? data.Split(',')
                        : new[] { settings["ip-address-eth0"], settings["subnet-mask-eth0"], settings["default-gw-1-ipaddr"] };
                    WbcConfiguredIp = network[0];
                    WbcSubnetMask = network[1];
                    WbcGateway = network[2];
                    WbcActiveRuntimeSystem = ushort.Parse(settings["runtime-version"]);
                }
                else if (part.Key == "codesys")
                {
                    if (Directory.Exists(PlcFolder))
                        Directory.Delete(PlcFolder, true);
                    foreach (var file in ReadFilesPart(part.Value))
                    {
                        var path = Path.Combine(PlcFolder, file.Key);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, file.Value);
                    }
                }
                else
                {
                    var system = ReadFilesPart(part.Value).ToList();
                    Users.Clear();
                    foreach (var user in system.Where(x => x.Key.StartsWith("user/")))
                        Users[user.Key.Substring(5)] = Encoding.UTF8.GetString(user.Value);
                    InstalledPackages.Clear();
                    InstalledPackages.AddRange(system.Where(x => x.Key.StartsWith("package/")).Select(x => x.Key.Substring(8)));
                }
                output.Append(part.Key).Append(" restored\n");
            }
            return 0;
        }

        private string PlcFolder => Path.Combine(RootFolder, "PLC");

        /// <summary>Files as name line, length line and bytes each, gzipped.</summary>
        private static void WriteFilesPart(string path, IEnumerable<KeyValuePair<string, byte[]>> files)
        {
            using (var gzip = new GZipStream(File.Create(path), CompressionMode.Compress))
                foreach (var file in files)
                {
                    var header = Encoding.UTF8.GetBytes(file.Key.Replace('\\', '/') + "\n" + file.Value.Length + "\n");
                    gzip.Write(header, 0, header.Length);
                    gzip.Write(file.Value, 0, file.Value.Length);
                }
        }

        private static IEnumerable<KeyValuePair<string, byte[]>> ReadFilesPart(string path)
        {
            var data = new MemoryStream();
            using (var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
                gzip.CopyTo(data);
            var bytes = data.ToArray();
            var files = new List<KeyValuePair<string, byte[]>>();
            for (var offset = 0; offset < bytes.Length;)
            {
                Func<string> line = () =>
                {
                    var end = Array.IndexOf(bytes, (byte)'\n', offset);
                    var text = Encoding.UTF8.GetString(bytes, offset, end - offset);
                    offset = end + 1;
                    return text;
                };
                var name = line();
                var length = int.Parse(line());
                files.Add(new KeyValuePair<string, byte[]>(name, bytes.Skip(offset).Take(length).ToArray()));
                offset += length;
            }
            return files;
        }

        private string ShellLocalPath(string path)
        {
            return FtpLocalPath("/", path);
        }

        private static ShellResult EchoStatus(int exit, StringBuilder output, bool echo)
        {
            return echo ? new ShellResult(0, output.Append(exit).Append('\n').ToString()) : new ShellResult(exit, output.ToString());
        }

        /// <summary>Splits "[sudo ]words[; echo $?]" into its words, with the shell's quoting.</summary>
        private static bool ParseShellLine(string command, out string[] args, out bool echo)
        {
            // Only one command is accepted, perhaps after sudo and before "; echo $?"; any other
            // ";" or a newline makes the match fail, and "&&" or "|" stay plain words instead of
            // shell operators.
            var m = Regex.Match(command.Trim(), @"^(?:sudo\s+)?(?<line>[^;\n]+?)\s*(?<echo>;\s*echo \$\?)?$");
            args = m.Success ? ShellWords(m.Groups["line"].Value) : null;
            echo = m.Groups["echo"].Success;
            return m.Success;
        }

        private static string[] ShellWords(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            var inWord = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (char.IsWhiteSpace(c))
                {
                    if (inWord) words.Add(word.ToString());
                    word.Clear();
                    inWord = false;
                    continue;
                }
                inWord = true;
                // Both quote kinds take text literally up to the next matching quote, so
                // backslashes and "$" inside double quotes stay as written, where sh would process
                // them there.
                if (c == '\'' || c == '"')
                {
                    var end = line.IndexOf(c, i + 1);
                    word.Append(line, i + 1, end - i - 1);
                    i = end;
                }
                else if (c == '\\' && i + 1 < line.Length)
                {
                    word.Append(line[++i]);
                }
                else
                {
                    word.Append(c);
                }
            }
            if (inWord) words.Add(word.ToString());
            return words.ToArray();
        }
    }
}
