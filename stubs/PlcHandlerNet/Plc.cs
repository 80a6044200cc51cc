// Stands for the outside PLC handler library's connection class (PlcHandlerNet.Plc): only the
// members the project calls, written from its callers. It reads the ini file the project fills
// (key=value lines: Transport tcp|serial, Address, Port, Baudrate, Runtime, User, Password) and
// carries each call as one line of our own protocol to the controller's PLC runtime, over TCP, a
// serial port, or a device path (e.g. one end of a socat pty pair):
//   request:  VERB<TAB>argument...<LF>, for PUT followed by the file's bytes
//   reply:    <Code> <length><LF> followed by <length> bytes (text as UTF-8, or a file)
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace PlcHandlerNet
{
    public class Plc : IDisposable
    {
        private const int TimeoutMs = 10000;

        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private TcpClient _tcp;
        private SerialPort _serial;
        private Stream _stream;
        /// <summary>Where requests are written: _stream, or for a device path a stream of its own.</summary>
        private Stream _output;
        private bool _opened;

        public Plc(string iniFilePath)
        {
            foreach (var line in File.ReadAllLines(iniFilePath))
            {
                var text = line.Trim();
                var index = text.IndexOf('=');
                if (index <= 0 || text.StartsWith(";") || text.StartsWith("["))
                {
                    continue;
                }
                _settings[text.Substring(0, index).Trim()] = text.Substring(index + 1).Trim();
            }
        }

        /// <summary>The library's version.</summary>
        public Version Version
        {
            get { return typeof(Plc).Assembly.GetName().Version; }
        }

        public bool IsConnected
        {
            get { return _stream != null; }
        }

        /// <summary>Opens the link and announces the runtime and its credentials; a runtime that checks them refuses wrong ones.</summary>
        public Error Connect()
        {
            Close();
            try
            {
                var serial = string.Equals(Setting("Transport"), "serial", StringComparison.OrdinalIgnoreCase);
                if (serial && Setting("Address").StartsWith("/"))
                {
                    // A device path, opened as OblerioNative's CConnectionBase opens one: once for
                    // each way, as Mono's SerialPort can't open a pseudo-terminal and its
                    // FileStream writes back what it has read. Each way shares with the other
                    // only, so the device is this link's alone while it is open, as a COM port is.
                    _stream = new FileStream(Setting("Address"), FileMode.Open, FileAccess.Read, FileShare.Write, 1);
                    _output = new FileStream(Setting("Address"), FileMode.Open, FileAccess.Write, FileShare.Read, 1);
                }
                else if (serial)
                {
                    _serial = new SerialPort(Setting("Address"), int.Parse(Setting("Baudrate") ?? "38400"))
                    {
                        ReadTimeout = TimeoutMs,
                        WriteTimeout = TimeoutMs
                    };
                    _serial.Open();
                    _stream = _serial.BaseStream;
                }
                else
                {
                    _tcp = new TcpClient { ReceiveTimeout = TimeoutMs, SendTimeout = TimeoutMs };
                    if (!_tcp.ConnectAsync(Setting("Address"), int.Parse(Setting("Port"))).Wait(TimeoutMs))
                    {
                        Close();
                        return Error.ErrorCommunication;
                    }
                    _stream = _tcp.GetStream();
                }
            }
            catch (Exception)
            {
                Close();
                return Error.ErrorCommunication;
            }

            Error result;
            try
            {
                result = ParseError(Exchange("HELLO", null, new[] { Setting("Runtime") ?? "2", Setting("User") ?? "", Setting("Password") ?? "" }));
            }
            catch (Exception)
            {
                result = Error.ErrorCommunication;
            }
            if (result != Error.Ok)
            {
                Close();
                return result;
            }
            _opened = true;
            return result;
        }

        public Error GetStatus()
        {
            return ParseError(Call("STATUS", null));
        }

        public bool IsApplicationRunning()
        {
            var reply = Call("RUNNING", null);
            return reply.Code == "Ok" && Text(reply) == "running";
        }

        public string ExecuteBrowserCommand(string command)
        {
            string response;
            ExecuteBrowserCommand(command, out response);
            return response;
        }

        public Error ExecuteBrowserCommand(string command, out string response)
        {
            var reply = Call("BROWSE", null, command);
            response = reply.Code == "Ok" ? Text(reply) : null;
            return ParseError(reply);
        }

        public Error ExecuteBrowserCommandNoResponse(string command)
        {
            return ParseError(Call("BROWSE", null, command));
        }

        public LoginState ExecuteLogin(string user, string pwd)
        {
            var reply = Call("LOGIN", null, user ?? "", pwd ?? "");
            LoginState state;
            if (Enum.TryParse(reply.Code, out state))
            {
                return state;
            }
            return LoginState.AuthTimeout;
        }

        public Error ExecuteLogout()
        {
            return ParseError(Call("LOGOUT", null));
        }

        public Error SendCommand(PlcCommand command)
        {
            string name;
            switch (command)
            {
                case PlcCommand.None: name = "noop"; break;
                case PlcCommand.Stop: name = "stop"; break;
                case PlcCommand.Reset: name = "reset"; break;
                case PlcCommand.ResetCold: name = "reset-cold"; break;
                case PlcCommand.ResetOrigin: name = "reset-origin"; break;
                case PlcCommand.Load: name = "load"; break;
                case PlcCommand.Start: name = "start"; break;
                case PlcCommand.ReStart: name = "restart"; break;
                case PlcCommand.INIT: name = "init"; break;
                case PlcCommand.OnlineCmdBootprjDelete: name = "bootproject-delete"; break;
                case PlcCommand.BAK_AS_STOPAPPLICATION: name = "backup-stop"; break;
                case PlcCommand.BAK_AS_RESTARTIFSTOPPED: name = "backup-restart"; break;
                default: return Error.ErrorGeneral;
            }
            return ParseError(Call("COMMAND", null, name));
        }

        public Error UploadFile(string localPath, string remote)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(localPath);
            }
            catch (Exception)
            {
                return Error.ErrorGeneral;
            }
            return ParseError(Call("PUT", data, remote, data.Length.ToString()));
        }

        public Error DownloadFile(string remote, string localPath)
        {
            var reply = Call("GET", null, remote);
            if (reply.Code == "Ok")
            {
                try
                {
                    File.WriteAllBytes(localPath, reply.Data);
                }
                catch (Exception)
                {
                    return Error.ErrorGeneral;
                }
            }
            return ParseError(reply);
        }

        public Error DeleteFileW(string remote)
        {
            return ParseError(Call("DELETE", null, remote));
        }

        /// <summary>Fills result with the entries of dir, one reply line each: "d name" or "f name".</summary>
        public Error ReadDirectory(List<PlcDirEntry> result, string dir)
        {
            var reply = Call("LIST", null, dir);
            if (reply.Code == "Ok")
            {
                foreach (var line in Text(reply).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    result.Add(new PlcDirEntry { Name = line.Substring(2), IsDirectory = line[0] == 'd' });
                }
            }
            return ParseError(reply);
        }

        public Error DeleteDirectory(string dir)
        {
            return ParseError(Call("RMDIR", null, dir));
        }

        public void Dispose()
        {
            if (IsConnected)
            {
                Call("BYE", null);
            }
            Close();
        }

        private string Setting(string key)
        {
            string value;
            return _settings.TryGetValue(key, out value) ? value : null;
        }

        private static Error ParseError(Reply reply)
        {
            Error error;
            return Enum.TryParse(reply.Code, out error) ? error : Error.ErrorGeneral;
        }

        private static string Text(Reply reply)
        {
            return Encoding.UTF8.GetString(reply.Data);
        }

        /// <summary>
        /// Sends one request and reads its reply. A link the controller dropped (after a reset) is
        /// opened again once it had been open; a failure gives the code ErrorCommunication.
        /// </summary>
        private Reply Call(string verb, byte[] data, params string[] arguments)
        {
            if (_stream == null && !(_opened && Connect() == Error.Ok))
            {
                return new Reply("ErrorCommunication", new byte[0]);
            }
            try
            {
                return Exchange(verb, data, arguments);
            }
            catch (Exception)
            {
                Close();
                if (verb != "BYE" && Connect() == Error.Ok)
                {
                    try
                    {
                        return Exchange(verb, data, arguments);
                    }
                    catch (Exception)
                    {
                        Close();
                    }
                }
                return new Reply("ErrorCommunication", new byte[0]);
            }
        }

        private Reply Exchange(string verb, byte[] data, string[] arguments)
        {
            var request = Encoding.UTF8.GetBytes(verb + (arguments.Length > 0 ? "\t" + string.Join("\t", arguments) : "") + "\n");
            var output = _output ?? _stream;
            output.Write(request, 0, request.Length);
            if (data != null)
            {
                output.Write(data, 0, data.Length);
            }
            output.Flush();

            var header = ReadLine().Split(' ');
            var body = new byte[int.Parse(header[1])];
            for (var read = 0; read < body.Length;)
            {
                var count = Read(body, read, body.Length - read);
                if (count <= 0)
                {
                    throw new IOException("Link closed.");
                }
                read += count;
            }
            return new Reply(header[0], body);
        }

        private string ReadLine()
        {
            var bytes = new List<byte>();
            var one = new byte[1];
            while (true)
            {
                var b = Read(one, 0, 1) > 0 ? one[0] : -1;
                if (b < 0)
                {
                    throw new IOException("Link closed.");
                }
                if (b == '\n')
                {
                    return Encoding.UTF8.GetString(bytes.ToArray());
                }
                bytes.Add((byte)b);
            }
        }

        /// <summary>Reads from the link; a device path has no timeout of its own, so it is waited for here.</summary>
        private int Read(byte[] buffer, int offset, int count)
        {
            if (_output == null)
            {
                return _stream.Read(buffer, offset, count);
            }
            var read = _stream.ReadAsync(buffer, offset, count);
            if (!read.Wait(TimeoutMs))
            {
                throw new TimeoutException();
            }
            return read.Result;
        }

        private void Close()
        {
            _stream?.Dispose();
            _stream = null;
            _output?.Dispose();
            _output = null;
            _tcp?.Close();
            _tcp = null;
            _serial?.Dispose();
            _serial = null;
        }

        private sealed class Reply
        {
            public Reply(string code, byte[] data)
            {
                Code = code;
                Data = data;
            }

            public string Code { get; }
            public byte[] Data { get; }
        }
    }

    /// <summary>One entry of a PLC directory listing.</summary>
    public class PlcDirEntry
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
    }
}
