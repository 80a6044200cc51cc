// The controller stand-in's side of the WBC protocol: the line protocol of the stand-in for the
// native half of 002 (stubs/OblerioNative/CConnectionBase.cs), on TCP port 12321 of its address and,
// when WbcSerialPort names a device (e.g. one end of a socat pty pair), on that serial line, which
// carries the PLC protocol as well (StandInController.Plc.cs), as a controller's one serial port does.
// Requests are "<module position>\t<service>\t<argument>...", answers "OK\t<value>..." or
// "ERR\t<error code, hex>"; every answer comes from the state below.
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
        public const int WbcPort = 12321;

        public const uint WbcErrorUnknownService = 0x20202001;
        public const uint WbcErrorInvalidArgument = 0x20202002;
        public const uint WbcErrorNoSuchModule = 0x20202003;
        public const uint WbcErrorNoLicenseTransaction = 0x20202004;
        public const uint WbcErrorNoSuchLicense = 0x20202005;
        public const uint WbcErrorRuntimeNotSupported = 0x20202006;
        public const uint WbcErrorLicenseTransactionOpen = 0x20202007;

        /// <summary>Process image size of the coupler, in bits, per direction.</summary>
        private const int WbcProcessImageBits = 4096;

        /// <summary>A serial device on which this protocol and the PLC protocol are answered as well (null: none).</summary>
        public string WbcSerialPort { get; set; }

        public TimeSpan WbcRestartDownTime { get; set; } = TimeSpan.FromSeconds(2);

        public string WbcNetworkName { get; set; } = "controller";
        public int WbcFirmwareIndex { get; set; } = 22;
        public string WbcFirmwareDate { get; set; } = "2024-03-01";

        /// <summary>Runtime system ids: 2 CoDeSys 2, 3 CoDeSys 3, 4 e!RUNTIME.</summary>
        public List<ushort> WbcRuntimeSystems { get; } = new List<ushort> { 2, 3 };
        public ushort WbcActiveRuntimeSystem { get; set; } = 3;

        /// <summary>Registers by module position, table and register number; unwritten ones read 0.</summary>
        public Dictionary<(uint, uint, uint), ushort> WbcRegisters { get; } = new Dictionary<(uint, uint, uint), ushort>();
        /// <summary>Parameter channels by module position and address.</summary>
        public Dictionary<(uint, uint), ushort> WbcParameters { get; } = new Dictionary<(uint, uint), ushort>();
        public HashSet<uint> WbcWriteAccess { get; } = new HashSet<uint>();
        public bool WbcControlMode { get; set; }
        public ushort WbcAddressSwitch { get; set; }
        public bool WbcSdCardInserted { get; set; }
        public string WbcSdCardSerial { get; set; } = "SD0001";
        public ushort WbcPlcRoot { get; set; }
        public ushort WbcEthernetMode { get; set; }

        /// <summary>How the current address came: STATIC, BOOTP or DHCP.</summary>
        public string WbcIpSource { get; set; } = "STATIC";
        /// <summary>The saved IP settings (null address: the stand-in's own).</summary>
        public string WbcConfiguredIp { get; set; }
        public string WbcSubnetMask { get; set; } = "255.255.255.0";
        public string WbcGateway { get; set; } = "0.0.0.0";

        /// <summary>The I/O modules after the coupler, in node order.</summary>
        public List<WbcModule> WbcModules { get; } = new List<WbcModule>
        {
            new WbcModule("750-430", "8-channel digital input", 8, 0),
            new WbcModule("750-530", "8-channel digital output", 0, 8),
        };

        /// <summary>Licences per storage (0 flash, 1 memory card).</summary>
        public Dictionary<ushort, List<WbcLicense>> WbcLicenses { get; private set; } = new Dictionary<ushort, List<WbcLicense>>();
        /// <summary>0 licensed, 1 evaluation, 2 expired.</summary>
        public ushort WbcLicenseState { get; set; }
        public uint WbcLicenseRemaining { get; set; }

        private readonly object wbcLock = new object();
        private readonly Dictionary<string, string> wbcUnsavedIp = new Dictionary<string, string>();
        private Dictionary<ushort, List<WbcLicense>> wbcLicenseTransaction;
        private TcpListener wbcListener;
        private readonly List<TcpClient> wbcLinks = new List<TcpClient>();
        private FileStream wbcSerial, wbcSerialOutput;
        private volatile bool wbcStopping;

        partial void StartWbc()
        {
            wbcStopping = false;
            WbcListen();
            if (WbcSerialPort != null)
            {
                // A device path, opened once for each way: Mono's SerialPort can't open a
                // pseudo-terminal (it sets the DTR line), and its FileStream writes back what it read.
                wbcSerial = new FileStream(WbcSerialPort, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                wbcSerialOutput = new FileStream(WbcSerialPort, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                new Thread(() => WbcServe(wbcSerial, wbcSerialOutput, false)) { IsBackground = true }.Start();
            }
        }

        partial void StopWbc()
        {
            lock (wbcLinks)
            {
                wbcStopping = true;
                wbcListener?.Stop();
                wbcLinks.ForEach(link => link.Close());
                wbcLinks.Clear();
            }
            wbcSerial?.Close();
            wbcSerialOutput?.Close();
        }

        private void WbcListen()
        {
            wbcListener = new TcpListener(Address, WbcPort);
            wbcListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            wbcListener.Start();
            TcpListener listener = wbcListener;
            new Thread(() => WbcAccept(listener)) { IsBackground = true }.Start();
        }

        private void WbcAccept(TcpListener listener)
        {
            while (!wbcStopping)
            {
                TcpClient link;
                try
                {
                    link = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                if (!Online)
                {
                    link.Close();
                    continue;
                }
                lock (wbcLinks) wbcLinks.Add(link);
                new Thread(() =>
                {
                    using (link) WbcServe(link.GetStream(), link.GetStream(), true);
                    lock (wbcLinks) wbcLinks.Remove(link);
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>Answers one line after the other; a network link is dropped while the controller is offline.</summary>
        private void WbcServe(Stream stream, Stream output, bool network)
        {
            var line = new MemoryStream();
            while (!wbcStopping)
            {
                int b;
                try
                {
                    b = stream.ReadByte();
                }
                catch (Exception)
                {
                    return;
                }
                if (b < 0)
                {
                    return;
                }
                if (b != '\n')
                {
                    line.WriteByte((byte)b);
                    continue;
                }
                string request = Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                line.SetLength(0);
                if (!Online)
                {
                    // Restarting: a network link drops, a serial line stays silent.
                    if (network) return;
                    continue;
                }
                if (!network && !char.IsDigit(request.FirstOrDefault()))
                {
                    // The PLC protocol shares the serial line: its requests start with a verb,
                    // WBC's with a module position.
                    AnswerPlcOnSerialLine(request, stream, output);
                    continue;
                }
                string answer;
                lock (wbcLock)
                {
                    answer = WbcAnswer(request.Split('\t'));
                }
                // Restarting: connections are refused until the controller is back.
                bool restarting = network && !Online;
                if (restarting)
                {
                    lock (wbcLinks) wbcListener.Stop();
                }
                byte[] data = Encoding.UTF8.GetBytes(answer + "\n");
                try
                {
                    output.Write(data, 0, data.Length);
                    output.Flush();
                }
                catch (Exception)
                {
                    return;
                }
                if (restarting)
                {
                    // Every network link drops.
                    lock (wbcLinks) wbcLinks.ForEach(link => link.Close());
                    new Thread(() =>
                    {
                        while (!Online && !wbcStopping) Thread.Sleep(50);
                        lock (wbcLinks) if (!wbcStopping) WbcListen();
                    }) { IsBackground = true }.Start();
                    return;
                }
            }
        }

        private static string WbcError(uint code)
        {
            return "ERR\t" + code.ToString("X8");
        }

        private static string WbcOk(IEnumerable<object> values)
        {
            return string.Join("\t", new object[] { "OK" }.Concat(values).Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
        }

        private static string WbcOk(params object[] values)
        {
            return WbcOk((IEnumerable<object>)values);
        }

        private static string WbcWords(IEnumerable<ushort> words)
        {
            return string.Join(",", words.Select(w => w.ToString("X4")));
        }

        private static ushort[] WbcParseWords(string s)
        {
            return s.Length == 0 ? new ushort[0] : s.Split(',').Select(w => ushort.Parse(w, NumberStyles.HexNumber)).ToArray();
        }

        private static string WbcHex(IEnumerable<byte> data)
        {
            return string.Concat(data.Select(b => b.ToString("X2")));
        }

        /// <summary>A 12-byte id made from the text's characters, zero padded.</summary>
        private static byte[] WbcId(string text)
        {
            var id = new byte[12];
            byte[] source = Encoding.ASCII.GetBytes(text.Replace(":", ""));
            Array.Copy(source, id, Math.Min(source.Length, id.Length));
            return id;
        }

        private string WbcAnswer(string[] request)
        {
            try
            {
                uint pos = uint.Parse(request[0], CultureInfo.InvariantCulture);
                string[] a = request.Skip(2).ToArray();
                if (pos > WbcModules.Count)
                {
                    return WbcError(WbcErrorNoSuchModule);
                }
                switch (request[1])
                {
                    case "PING":
                        return WbcOk();
                    case "IDENT":
                        return WbcOk(OrderNumber, Description, HardwareVersion, FirmwareVersion + "(" + WbcFirmwareIndex + ")",
                            FirmwareLoaderVersion, SerialNumber, WbcNetworkName, MacAddress, Address.ToString(),
                            WbcConfiguredIp ?? Address.ToString(), WbcSubnetMask, WbcGateway, WbcFirmwareDate, Psn);
                    case "BASICIDENT":
                        return WbcOk(WbcHex(Encoding.ASCII.GetBytes(OrderNumber + "\0" + FirmwareVersion + "\0")
                            .Concat(new byte[int.Parse(a[0])]).Take(int.Parse(a[0]))));
                    case "RUNTIMES":
                        return WbcOk(WbcRuntimeSystems.Cast<object>());
                    case "RUNTIME":
                        return WbcOk(WbcActiveRuntimeSystem);
                    case "SETRUNTIME":
                        ushort system = ushort.Parse(a[0]);
                        if (!WbcRuntimeSystems.Contains(system))
                        {
                            return WbcError(WbcErrorRuntimeNotSupported);
                        }
                        WbcActiveRuntimeSystem = system;
                        return WbcOk();
                    case "READREG":
                        uint table = uint.Parse(a[0]), start = uint.Parse(a[1]);
                        return WbcOk(WbcWords(Enumerable.Range(0, int.Parse(a[2]))
                            .Select(i => WbcRegisters.TryGetValue((pos, table, start + (uint)i), out ushort w) ? w : (ushort)0)));
                    case "WRITEREG":
                        ushort[] words = WbcParseWords(a[2]);
                        for (int i = 0; i < words.Length; i++)
                        {
                            WbcRegisters[(pos, uint.Parse(a[0]), uint.Parse(a[1]) + (uint)i)] = words[i];
                        }
                        return WbcOk();
                    case "READPARAM":
                        return WbcOk(WbcWords(Enumerable.Range(0, int.Parse(a[1]))
                            .Select(i => WbcParameters.TryGetValue((pos, uint.Parse(a[0]) + (uint)i), out ushort w) ? w : (ushort)0)));
                    case "WRITEPARAM":
                        ushort[] values = WbcParseWords(a[1]);
                        for (int i = 0; i < values.Length; i++)
                        {
                            WbcParameters[(pos, uint.Parse(a[0]) + (uint)i)] = values[i];
                        }
                        return WbcOk();
                    case "COMMAND":
                        // The command goes into the request register; the module acknowledges it
                        // in the response register and answers with status 0.
                        WbcRegisters[(pos, 0, uint.Parse(a[1]))] = ushort.Parse(a[0]);
                        WbcRegisters[(pos, 0, uint.Parse(a[2]))] = ushort.Parse(a[0]);
                        return WbcOk(0);
                    case "FBCSTATES":
                        var states = new ushort[int.Parse(a[0])];
                        if (states.Length > 0) states[0] = (ushort)(WbcModules.Count + 1);
                        if (states.Length > 4) states[4] = (ushort)(WbcControlMode ? 1 : 0);
                        return WbcOk(WbcWords(states));
                    case "WRITEACCESS":
                        if (a[0] == "1") WbcWriteAccess.Add(pos); else WbcWriteAccess.Remove(pos);
                        return WbcOk();
                    case "CONTROLMODE":
                        WbcControlMode = a[0] == "1";
                        return WbcOk();
                    case "RESTART":
                        WbcReset();
                        Restart(WbcRestartDownTime);
                        return WbcOk();
                    case "BUSRESET":
                        WbcWriteAccess.Clear();
                        return WbcOk();
                    case "FACTORYRESET":
                        WbcRegisters.Clear();
                        WbcParameters.Clear();
                        WbcConfiguredIp = null;
                        WbcIpSource = "DHCP";
                        WbcReset();
                        return WbcOk();
                    case "SAVE":
                        string saved;
                        if (wbcUnsavedIp.TryGetValue("SETIP", out saved)) WbcConfiguredIp = saved;
                        if (wbcUnsavedIp.TryGetValue("SETMASK", out saved)) WbcSubnetMask = saved;
                        if (wbcUnsavedIp.TryGetValue("SETGATEWAY", out saved)) WbcGateway = saved;
                        wbcUnsavedIp.Clear();
                        return WbcOk();
                    case "ADDRESSSWITCH":
                        return WbcOk(WbcAddressSwitch);
                    case "SDCARDSTATUS":
                        var status = new ushort[int.Parse(a[0])];
                        if (status.Length > 0) status[0] = (ushort)(WbcSdCardInserted ? 1 : 0);
                        return WbcOk(WbcWords(status));
                    case "PLCROOT":
                        return WbcOk(WbcPlcRoot);
                    case "ETHERNETMODE":
                        return WbcOk(WbcEthernetMode);
                    case "IPSOURCE":
                        return WbcOk(WbcIpSource);
                    case "SETIP":
                    case "SETMASK":
                    case "SETGATEWAY":
                        if (!IPAddress.TryParse(a[1], out IPAddress address))
                        {
                            return WbcError(WbcErrorInvalidArgument);
                        }
                        wbcUnsavedIp[request[1]] = address.ToString();
                        return WbcOk();
                    case "STATICIP":
                        WbcIpSource = "STATIC";
                        return WbcOk();
                    case "LICSTATE":
                        return WbcOk(WbcLicenseState, WbcLicenseRemaining);
                    case "LICKEYS":
                        return WbcOk(WbcLicenses.Values.SelectMany(l => l).Select(l => l.ShortenedKey));
                    case "LICENSES":
                        // Every present storage answers, an empty one with no data.
                        return WbcOk(new ushort[] { 0, 1 }.Where(k => k == 0 || WbcSdCardInserted)
                            .Select(k => k + ":" + WbcHex((WbcLicenses.TryGetValue(k, out var l) ? l : new List<WbcLicense>()).SelectMany(x => x.Data))));
                    case "HARDWAREIDS":
                        var ids = new List<object> { "0:" + WbcHex(WbcId(MacAddress + SerialNumber)) };
                        if (WbcSdCardInserted) ids.Add("1:" + WbcHex(WbcId(WbcSdCardSerial)));
                        return WbcOk(ids);
                    case "LICBEGIN":
                        if (wbcLicenseTransaction != null)
                        {
                            return WbcError(WbcErrorLicenseTransactionOpen);
                        }
                        wbcLicenseTransaction = WbcLicenses.ToDictionary(s => s.Key, s => s.Value.ToList());
                        return WbcOk();
                    case "LICADD":
                    case "LICREMOVE":
                        if (wbcLicenseTransaction == null)
                        {
                            return WbcError(WbcErrorNoLicenseTransaction);
                        }
                        if (request[1] == "LICADD")
                        {
                            ushort storage = ushort.Parse(a[0]);
                            if (!wbcLicenseTransaction.ContainsKey(storage)) wbcLicenseTransaction[storage] = new List<WbcLicense>();
                            wbcLicenseTransaction[storage].Add(new WbcLicense(a[1], Enumerable.Range(0, a[2].Length / 2)
                                .Select(i => byte.Parse(a[2].Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray()));
                            return WbcOk();
                        }
                        int removed = wbcLicenseTransaction.Values.Sum(l => l.RemoveAll(x => x.ShortenedKey == a[0]));
                        return removed > 0 ? WbcOk() : WbcError(WbcErrorNoSuchLicense);
                    case "LICCOMMIT":
                        if (wbcLicenseTransaction == null)
                        {
                            return WbcError(WbcErrorNoLicenseTransaction);
                        }
                        WbcLicenses = wbcLicenseTransaction;
                        wbcLicenseTransaction = null;
                        return WbcOk();
                    case "LICCANCEL":
                        wbcLicenseTransaction = null;
                        return WbcOk();
                    case "SCAN":
                        return WbcOk(WbcModules.Count + 1);
                    case "MODULE":
                        return WbcModuleAnswer((int)pos);
                    default:
                        return WbcError(WbcErrorUnknownService);
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                return WbcError(WbcErrorInvalidArgument);
            }
        }

        /// <summary>What is lost on a restart: unsaved settings, write access, control mode, an open licence transaction.</summary>
        private void WbcReset()
        {
            wbcUnsavedIp.Clear();
            WbcWriteAccess.Clear();
            WbcControlMode = false;
            wbcLicenseTransaction = null;
        }

        /// <summary>
        /// Article numbers, description, firmware and hardware version, subbus id, input length and
        /// offset, output length and offset (bits); then for the coupler its firmware loader version
        /// and index, address switch, free input and output length; for a module its diagnosis.
        /// </summary>
        private string WbcModuleAnswer(int pos)
        {
            int inputs = WbcModules.Sum(m => m.InputBits), outputs = WbcModules.Sum(m => m.OutputBits);
            if (pos == 0)
            {
                return WbcOk(OrderNumber, Description, FirmwareVersion, HardwareVersion, 0, inputs, 0, outputs, 0,
                    FirmwareLoaderVersion, WbcFirmwareIndex, WbcAddressSwitch, WbcProcessImageBits - inputs, WbcProcessImageBits - outputs);
            }
            WbcModule module = WbcModules[pos - 1];
            List<WbcModule> before = WbcModules.Take(pos - 1).ToList();
            return WbcOk(module.OrderNumber, module.Description, "", "", pos, module.InputBits, before.Sum(m => m.InputBits),
                module.OutputBits, before.Sum(m => m.OutputBits), module.Diagnosis ? 1 : 0);
        }
    }

    /// <summary>An I/O module of the node; process data sizes in bits.</summary>
    public sealed class WbcModule
    {
        public WbcModule(string orderNumber, string description, int inputBits, int outputBits)
        {
            OrderNumber = orderNumber;
            Description = description;
            InputBits = inputBits;
            OutputBits = outputBits;
        }

        public string OrderNumber { get; }
        public string Description { get; }
        public int InputBits { get; }
        public int OutputBits { get; }
        public bool Diagnosis { get; set; }
    }

    /// <summary>A licence on the controller: its customer and its data.</summary>
    public sealed class WbcLicense
    {
        public WbcLicense(string customerName, byte[] data)
        {
            CustomerName = customerName;
            Data = data;
        }

        public string CustomerName { get; }
        public byte[] Data { get; }

        /// <summary>The key the controller shows for the licence: the second field of its data line.</summary>
        public string ShortenedKey => Encoding.UTF8.GetString(Data).Split(';').ElementAtOrDefault(1);
    }
}
