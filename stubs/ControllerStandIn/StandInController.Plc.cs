// Stand-in for the controller's PLC runtime, as the PLC handler library reaches it: our own line
// protocol on TCP port PlcPort (see stubs/PlcHandlerNet/Plc.cs) and on the serial line
// WbcSerialPort, which it shares with WBC. It answers from the controller's
// state: logins against Users, the application's run state, the PLC commands (a reset restarts the
// controller, which drops the links for a moment), browser commands, and files in its folder.
// A 750 has drives: A: is the subfolder "A:" (created with its PLC directory at start), S: the
// subfolder "S:", which exists while an SD card is in (the FTP server names them alike). A path
// without a drive is on A:, a bare file name is in the PLC directory. A PFC has no drives; its
// paths start at the folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ControllerStandIn
{
    public partial class StandInController
    {
        public int PlcPort { get; set; } = 2455;

        /// <summary>The PLC application runs.</summary>
        public bool ApplicationRunning { get; set; } = true;

        /// <summary>Size in bytes of each drive of a 750; free bytes are this less the files on it.</summary>
        public Dictionary<char, long> DriveSizes { get; } = new Dictionary<char, long> { { 'A', 16L << 20 }, { 'S', 1L << 30 } };

        public TimeSpan ResetDownTime { get; set; } = TimeSpan.FromSeconds(2);

        private TcpListener _plcListener;
        private Thread _plcThread;
        private volatile bool _plcStopping;
        private readonly List<TcpClient> _plcLinks = new List<TcpClient>();
        private string _backupState = "idle";
        private bool _stoppedForBackup;
        // The state of the one PLC link on the serial line.
        private string _plcSerialUser;
        private bool _plcSerialGreeted;

        partial void StartPlc()
        {
            Directory.CreateDirectory(Path.Combine(PlcRoot(IsPfc ? (char?)null : 'A'), "PLC"));
            _plcStopping = false;
            _plcListener = new TcpListener(Address, PlcPort);
            _plcListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _plcListener.Start();
            _plcThread = new Thread(AcceptPlcLinks) { IsBackground = true };
            _plcThread.Start();
        }

        partial void StopPlc()
        {
            _plcStopping = true;
            _plcListener?.Stop();
            DropPlcLinks();
            _plcThread?.Join(2000);
        }

        private void AcceptPlcLinks()
        {
            try
            {
                while (!_plcStopping)
                {
                    if (!Online)
                    {
                        DropPlcLinks();
                    }
                    if (!_plcListener.Pending())
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    var client = _plcListener.AcceptTcpClient();
                    if (!Online)
                    {
                        client.Close();
                        continue;
                    }
                    lock (_plcLinks)
                    {
                        _plcLinks.Add(client);
                    }
                    new Thread(() => ServePlcLink(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) when (_plcStopping)
            {
            }
        }

        private void DropPlcLinks()
        {
            lock (_plcLinks)
            {
                foreach (var link in _plcLinks)
                {
                    link.Close();
                }
                _plcLinks.Clear();
            }
        }

        /// <summary>Answers the requests of one link until it closes. The user logged in on it is its state.</summary>
        private void ServePlcLink(TcpClient client)
        {
            string user = null;
            var greeted = false;
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    var request = ReadPlcLine(stream);
                    if (request == null || !AnswerPlcRequest(request, stream, stream, ref user, ref greeted))
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // The link broke or was dropped.
            }
            finally
            {
                lock (_plcLinks)
                {
                    _plcLinks.Remove(client);
                }
                client.Close();
            }
        }

        /// <summary>Answers a PLC request that came on the serial line; its link ends with BYE, the line stays.</summary>
        private void AnswerPlcOnSerialLine(string request, Stream stream, Stream output)
        {
            try
            {
                if (!AnswerPlcRequest(request, stream, output, ref _plcSerialUser, ref _plcSerialGreeted))
                {
                    _plcSerialUser = null;
                    _plcSerialGreeted = false;
                }
            }
            catch (Exception)
            {
                // A broken request goes unanswered.
            }
        }

        /// <summary>
        /// Answers one request on output; a PUT's file follows the request in stream. user and
        /// greeted are the link's state. False once the link says BYE.
        /// </summary>
        private bool AnswerPlcRequest(string request, Stream stream, Stream output, ref string user, ref bool greeted)
        {
            var fields = request.Split('\t');
            var code = "Ok";
            var reply = new byte[0];
            var restart = false;
            var verb = fields[0];
            if (verb == "HELLO")
            {
                // A CODESYS 3 runtime checks the credentials on connect; an older one has
                // no connect login.
                greeted = fields[1] != "3" || IsPlcUser(fields[2], fields[3]);
                user = fields[1] == "3" && greeted ? fields[2] : null;
                code = greeted ? "Ok" : "ErrorAuthenticationFailed";
            }
            else if (!greeted)
            {
                code = "ErrorCommunication";
            }
            else if (verb == "STATUS" || verb == "RUNNING")
            {
                reply = Encoding.UTF8.GetBytes(ApplicationRunning ? "running" : "stopped");
            }
            else if (verb == "LOGIN")
            {
                user = IsPlcUser(fields[1], fields[2]) ? fields[1] : null;
                code = user == null ? "InvalidCredentials" : user == "admin" ? "Success" : "BROWSER_GUEST";
            }
            else if (verb == "LOGOUT")
            {
                user = null;
            }
            else if (verb == "BROWSE")
            {
                reply = Encoding.UTF8.GetBytes(RunBrowserCommand(fields[1], user == "admin"));
            }
            else if (verb == "COMMAND")
            {
                code = PlcCommandsNeedLogin && user == null ? "ErrorAuthenticationFailed" : RunPlcCommand(fields[1], out restart) ? "Ok" : "ErrorGeneral";
            }
            else if (verb == "PUT")
            {
                var data = ReadPlcBytes(stream, int.Parse(fields[2]));
                code = PlcFileOperation(fields[1], path => File.WriteAllBytes(path, data));
            }
            else if (verb == "GET")
            {
                code = PlcFileOperation(fields[1], path => reply = File.ReadAllBytes(path));
            }
            else if (verb == "DELETE")
            {
                code = PlcFileOperation(fields[1], path =>
                {
                    if (!File.Exists(path)) throw new FileNotFoundException();
                    File.Delete(path);
                });
            }
            else if (verb == "LIST")
            {
                code = PlcFileOperation(fields[1], path => reply = Encoding.UTF8.GetBytes(string.Concat(
                    Directory.GetDirectories(path).Select(d => "d " + Path.GetFileName(d) + "\n").Concat(
                    Directory.GetFiles(path).Select(f => "f " + Path.GetFileName(f) + "\n")))));
            }
            else if (verb == "RMDIR")
            {
                code = PlcFileOperation(fields[1], path => Directory.Delete(path));
            }
            else if (verb != "BYE")
            {
                code = "ErrorGeneral";
            }

            var header = Encoding.UTF8.GetBytes(code + " " + reply.Length + "\n");
            output.Write(header, 0, header.Length);
            output.Write(reply, 0, reply.Length);
            output.Flush();
            if (verb == "BYE")
            {
                return false;
            }
            if (restart)
            {
                Restart(ResetDownTime);
                DropPlcLinks();
            }
            return true;
        }

        private bool IsPlcUser(string user, string password)
        {
            string known;
            return Users.TryGetValue(user, out known) && known == password;
        }

        /// <summary>Carries out a PLC command on the run state; a reset asks for a restart after the reply.</summary>
        private bool RunPlcCommand(string command, out bool restart)
        {
            restart = false;
            var plc = Path.Combine(PlcRoot(IsPfc ? (char?)null : 'A'), "PLC");
            switch (command)
            {
                case "noop":
                    break;
                case "stop":
                case "reset-cold":
                case "reset-origin":
                case "init":
                    ApplicationRunning = false;
                    break;
                case "start":
                case "restart":
                    ApplicationRunning = true;
                    break;
                case "reset":
                    // After the restart the boot project, if there is one, runs.
                    ApplicationRunning = File.Exists(Path.Combine(plc, "default.prg"));
                    restart = true;
                    break;
                case "load":
                    // The uploaded project becomes the boot project.
                    foreach (var extension in new[] { ".prg", ".chk" })
                    {
                        if (File.Exists(Path.Combine(plc, "upload" + extension)))
                        {
                            File.Copy(Path.Combine(plc, "upload" + extension), Path.Combine(plc, "default" + extension), true);
                        }
                    }
                    break;
                case "bootproject-delete":
                    File.Delete(Path.Combine(plc, "default.prg"));
                    File.Delete(Path.Combine(plc, "default.chk"));
                    break;
                case "backup-stop":
                    _stoppedForBackup = ApplicationRunning;
                    ApplicationRunning = false;
                    break;
                case "backup-restart":
                    ApplicationRunning |= _stoppedForBackup;
                    _stoppedForBackup = false;
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>Answers a PLC browser command; the internal-data commands need an admin login.</summary>
        private string RunBrowserCommand(string commandLine, bool isAdmin)
        {
            var help = new Dictionary<string, string>
            {
                { "?", "list the browser commands" },
                { "syscall", "call SysDirCreate or SysDirRemove <directory>" },
            };
            if (!IsPfc)
            {
                help.Add("fds", "free disk space of the drives [drive]");
                help.Add("backup", "start a backup of the internal data to A:/COPY and A:/SETTINGS");
                help.Add("gbs", "get the backup state");
                help.Add("restore", "restore the internal data from A:/COPY");
            }

            var words = commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var command = words.Length > 0 ? words[0] : "";
            if (!help.ContainsKey(command))
            {
                return "#error# unknown command " + command;
            }
            if ((command == "backup" || command == "gbs" || command == "restore") && !isAdmin)
            {
                return "Not authenticated";
            }
            var driveA = PlcRoot('A');
            switch (command)
            {
                case "?":
                    return string.Concat(help.Select(x => x.Key.PadRight(10) + " " + x.Value + "\n"));
                case "syscall":
                    var path = words.Length == 3 ? PlcPath(words[2]) : null;
                    try
                    {
                        if (path != null && words[1] == "SysDirCreate" && Directory.Exists(Path.GetDirectoryName(path)))
                        {
                            Directory.CreateDirectory(path);
                            return "OK";
                        }
                        if (path != null && words[1] == "SysDirRemove")
                        {
                            Directory.Delete(path);
                            return "OK";
                        }
                    }
                    catch (Exception)
                    {
                    }
                    return "ERROR";
                case "fds":
                    var drives = words.Length > 1 ? new[] { char.ToUpper(words[1][0]) } : DriveSizes.Keys.ToArray();
                    var lines = new StringBuilder();
                    foreach (var drive in drives)
                    {
                        var root = PlcRoot(drive);
                        if (root == null)
                        {
                            lines.Append(words.Length > 1 ? "#error# drive " + drive + ": not available\n" : drive + ": not available\n");
                            continue;
                        }
                        var used = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                        lines.Append(drive + ": " + Math.Max(0, DriveSizes[drive] - used) + " Bytes\n");
                    }
                    return lines.ToString();
                case "backup":
                    lock (_plcLinks)
                    {
                        if (_backupState == "running")
                        {
                            return "Backup failed: a backup is running.";
                        }
                        _backupState = "running";
                    }
                    Task.Run(() =>
                    {
                        try
                        {
                            CopyPlcTree(Path.Combine(driveA, "PLC"), Path.Combine(driveA, "COPY", "PLC"));
                            Directory.CreateDirectory(Path.Combine(driveA, "SETTINGS"));
                            File.WriteAllLines(Path.Combine(driveA, "SETTINGS", "settings.txt"), new[]
                            {
                                "OrderNumber=" + OrderNumber, "FirmwareVersion=" + FirmwareVersion,
                                "MacAddress=" + MacAddress, "SerialNumber=" + SerialNumber
                            });
                            _backupState = "finished";
                        }
                        catch (Exception)
                        {
                            _backupState = "failed";
                        }
                    });
                    return "Backup returned exitcode 0.";
                case "gbs":
                    return "Backup " + _backupState;
                case "restore":
                    if (!Directory.Exists(Path.Combine(driveA, "COPY", "PLC")))
                    {
                        return "Restore failed: no internal data on A:/COPY";
                    }
                    CopyPlcTree(Path.Combine(driveA, "COPY", "PLC"), Path.Combine(driveA, "PLC"));
                    return "restore";
            }
            return "";
        }

        private static void CopyPlcTree(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                CopyPlcTree(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
        }

        /// <summary>The folder of a drive (null when the drive is missing), or of a PFC for no drive.</summary>
        private string PlcRoot(char? drive)
        {
            if (drive == null)
            {
                return RootFolder;
            }
            var root = Path.Combine(RootFolder, drive.Value + ":");
            return IsPfc || !DriveSizes.ContainsKey(drive.Value) || (drive != 'A' && !Directory.Exists(root)) ? null : root;
        }

        /// <summary>The local path of a PLC path (e.g. "A:\PLC\x", "\PLC\x", "x"), or null when it leaves the drives.</summary>
        private string PlcPath(string plcPath)
        {
            var path = plcPath.Replace('/', '\\');
            char? drive = IsPfc ? (char?)null : 'A';
            if (path.Length >= 2 && path[1] == ':')
            {
                drive = char.ToUpper(path[0]);
                path = path.Substring(2);
            }
            var root = PlcRoot(drive);
            if (root == null)
            {
                return null;
            }
            if (!path.Contains('\\'))
            {
                path = "PLC\\" + path;
            }
            var parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Contains(".."))
            {
                return null;
            }
            return parts.Aggregate(root, Path.Combine);
        }

        private string PlcFileOperation(string plcPath, Action<string> operation)
        {
            var path = PlcPath(plcPath);
            if (path == null)
            {
                return "ErrorGeneral";
            }
            try
            {
                operation(path);
                return "Ok";
            }
            catch (Exception)
            {
                return "ErrorGeneral";
            }
        }

        private static string ReadPlcLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    return Encoding.UTF8.GetString(bytes.ToArray());
                }
                bytes.Add((byte)b);
            }
            return null;
        }

        private static byte[] ReadPlcBytes(Stream stream, int length)
        {
            var data = new byte[length];
            for (var read = 0; read < length;)
            {
                var count = stream.Read(data, read, length - read);
                if (count <= 0)
                {
                    throw new IOException("Link closed.");
                }
                read += count;
            }
            return data;
        }
    }
}
