// The controller stand-in's FTP server on port 21: a small server of its own over the stand-in's
// folder, with logins from Users. Passive (PASV, EPSV) and active (PORT) data connections.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ControllerStandIn
{
    public partial class StandInController
    {
        private TcpListener _ftpListener;
        private readonly List<TcpClient> _ftpClients = new List<TcpClient>();

        /// <summary>The FTP port; 21 as on the device.</summary>
        public int FtpPort { get; set; } = 21;

        partial void StartFtp()
        {
            _ftpListener = new TcpListener(Address, FtpPort);
            _ftpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _ftpListener.Start();
            var listener = _ftpListener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        lock (_ftpClients) _ftpClients.Add(client);
                        new Thread(() => ServeFtp(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { /* stopped */ }
            }) { IsBackground = true, Name = "FTP " + Address }.Start();
        }

        partial void StopFtp()
        {
            _ftpListener?.Stop();
            lock (_ftpClients)
                foreach (var client in _ftpClients) client.Close();
        }

        private void ServeFtp(TcpClient client)
        {
            string user = null, renameFrom = null, cwd = "/";
            bool loggedIn = false;
            Func<TcpClient> openData = null;
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, new UTF8Encoding(false));
                    var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
                    if (!Online) return;
                    writer.WriteLine("220 Controller FTP server ready");
                    string line;
                    while (Online && (line = reader.ReadLine()) != null)
                    {
                        var space = line.IndexOf(' ');
                        var verb = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                        var arg = space < 0 ? "" : line.Substring(space + 1);
                        var path = FtpLocalPath(cwd, arg);
                        if (!loggedIn && verb != "USER" && verb != "PASS" && verb != "QUIT" && verb != "FEAT" && verb != "SYST")
                        {
                            writer.WriteLine("530 Please log in");
                            continue;
                        }
                        switch (verb)
                        {
                            case "USER": user = arg; loggedIn = false; writer.WriteLine("331 Password required"); break;
                            case "PASS":
                                loggedIn = user != null && Users.TryGetValue(user, out var password) && password == arg;
                                writer.WriteLine(loggedIn ? "230 Logged in" : "530 Login incorrect");
                                break;
                            case "SYST": writer.WriteLine("215 UNIX Type: L8"); break;
                            case "FEAT": writer.WriteLine("211-Features:\r\n SIZE\r\n MDTM\r\n EPSV\r\n PASV\r\n UTF8\r\n211 End"); break;
                            // In this stub TYPE, OPTS and NOOP all get 200 and change nothing:
                            // every transfer copies the bytes unchanged. An FTP server that
                            // follows the standard instead converts line ends to CRLF while the
                            // type is ASCII, which is also the default type.
                            case "OPTS": case "TYPE": case "NOOP": writer.WriteLine("200 OK"); break;
                            case "PWD": writer.WriteLine($"257 \"{cwd}\" is the current directory"); break;
                            case "CWD": case "CDUP":
                                var target = verb == "CDUP" ? FtpVirtualPath(cwd, "..") : FtpVirtualPath(cwd, arg);
                                if (Directory.Exists(FtpLocalPath("/", target))) { cwd = target; writer.WriteLine("250 Directory changed"); }
                                else writer.WriteLine("550 No such directory");
                                break;
                            case "PASV": case "EPSV":
                                var dataListener = new TcpListener(Address, 0);
                                dataListener.Start();
                                var port = ((IPEndPoint)dataListener.LocalEndpoint).Port;
                                openData = () =>
                                {
                                    try { var accept = dataListener.AcceptTcpClientAsync(); return accept.Wait(10000) ? accept.Result : null; }
                                    finally { dataListener.Stop(); }
                                };
                                writer.WriteLine(verb == "EPSV"
                                    ? $"229 Entering Extended Passive Mode (|||{port}|)"
                                    : $"227 Entering Passive Mode ({Address.ToString().Replace('.', ',')},{port / 256},{port % 256})");
                                break;
                            case "PORT":
                                var parts = arg.Split(',').Select(int.Parse).ToArray();
                                var remote = new IPEndPoint(IPAddress.Parse(string.Join(".", parts.Take(4))), parts[4] * 256 + parts[5]);
                                openData = () => { var data = new TcpClient(); data.Connect(remote); return data; };
                                writer.WriteLine("200 PORT command successful");
                                break;
                            case "LIST": case "NLST":
                                var listed = FtpLocalPath(cwd, string.Join(" ", arg.Split(' ').Where(a => !a.StartsWith("-"))));
                                if (!Directory.Exists(listed)) { writer.WriteLine("550 No such directory"); break; }
                                var entries = new DirectoryInfo(listed).GetFileSystemInfos()
                                    .Select(e => verb == "NLST" ? e.Name : FtpListLine(e));
                                FtpTransfer(writer, openData, data => { var text = Encoding.UTF8.GetBytes(string.Concat(entries.Select(e => e + "\r\n"))); data.Write(text, 0, text.Length); });
                                break;
                            case "RETR":
                                if (!File.Exists(path)) { writer.WriteLine("550 No such file"); break; }
                                FtpTransfer(writer, openData, data => { using (var file = File.OpenRead(path)) file.CopyTo(data); });
                                break;
                            case "STOR": case "APPE":
                                if (!Directory.Exists(Path.GetDirectoryName(path))) { writer.WriteLine("550 No such directory"); break; }
                                FtpTransfer(writer, openData, data => { using (var file = new FileStream(path, verb == "APPE" ? FileMode.Append : FileMode.Create)) data.CopyTo(file); });
                                break;
                            case "SIZE":
                                writer.WriteLine(File.Exists(path) ? "213 " + new FileInfo(path).Length : "550 No such file");
                                break;
                            case "MDTM":
                                writer.WriteLine(File.Exists(path) ? "213 " + File.GetLastWriteTimeUtc(path).ToString("yyyyMMddHHmmss") : "550 No such file");
                                break;
                            case "DELE":
                                if (File.Exists(path)) { File.Delete(path); writer.WriteLine("250 File deleted"); }
                                else writer.WriteLine("550 No such file");
                                break;
                            case "MKD":
                                if (Directory.Exists(path) || File.Exists(path) || !Directory.Exists(Path.GetDirectoryName(path))) writer.WriteLine("550 Cannot create directory");
                                else { Directory.CreateDirectory(path); writer.WriteLine($"257 \"{FtpVirtualPath(cwd, arg)}\" created"); }
                                break;
                            case "RMD":
                                if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) { Directory.Delete(path); writer.WriteLine("250 Directory removed"); }
                                else writer.WriteLine("550 Cannot remove directory");
                                break;
                            case "RNFR":
                                renameFrom = File.Exists(path) || Directory.Exists(path) ? path : null;
                                writer.WriteLine(renameFrom != null ? "350 Ready for RNTO" : "550 No such file");
                                break;
                            case "RNTO":
                                if (renameFrom == null) { writer.WriteLine("503 RNFR first"); break; }
                                if (Directory.Exists(renameFrom)) Directory.Move(renameFrom, path); else File.Move(renameFrom, path);
                                renameFrom = null;
                                writer.WriteLine("250 Renamed");
                                break;
                            case "QUIT": writer.WriteLine("221 Goodbye"); return;
                            default: writer.WriteLine("502 Command not implemented"); break;
                        }
                        if (verb != "PASV" && verb != "EPSV" && verb != "PORT") openData = null;
                    }
                }
            }
            catch (Exception) { /* the client went away or the server stopped */ }
            finally
            {
                lock (_ftpClients) _ftpClients.Remove(client);
            }
        }

        private static void FtpTransfer(StreamWriter writer, Func<TcpClient> openData, Action<Stream> transfer)
        {
            var data = openData?.Invoke();
            if (data == null) { writer.WriteLine("425 No data connection"); return; }
            writer.WriteLine("150 Opening data connection");
            using (data)
                transfer(data.GetStream());
            writer.WriteLine("226 Transfer complete");
        }

        /// <summary>The absolute path on the controller; 750 drive names (S:, A:) start at the root.</summary>
        private static string FtpVirtualPath(string cwd, string path)
        {
            path = path.Replace('\\', '/');
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0])) path = "/" + path;
            var parts = new List<string>();
            foreach (var part in ((path.StartsWith("/") ? "" : cwd + "/") + path).Split('/'))
            {
                if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (part != "" && part != ".") parts.Add(part);
            }
            return "/" + string.Join("/", parts);
        }

        private string FtpLocalPath(string cwd, string path)
        {
            return Path.Combine(RootFolder, FtpVirtualPath(cwd, path).Substring(1));
        }

        private static string FtpListLine(FileSystemInfo entry)
        {
            var isDir = entry is DirectoryInfo;
            var size = isDir ? 4096 : ((FileInfo)entry).Length;
            var time = entry.LastWriteTime;
            var when = time > DateTime.Now.AddMonths(-6)
                ? time.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture)
                : time.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture);
            return $"{(isDir ? "drwxr-xr-x" : "-rw-r--r--")} 1 root root {size,10} {when} {entry.Name}";
        }
    }
}
