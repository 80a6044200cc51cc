/*
 * Exercises the Oblerio WBC classes, and the WBCComm wrapper built on them, against
 * StandInController instances bound to separate loopback addresses, so no two tests share a
 * controller or its temp folder. The helpers start a controller, open and connect a CWBCConnection
 * while asserting that both steps succeed, and read the 14-slot identification array. Most tests
 * then go from that connection through a CWBCCommNET object for register and parameter-channel
 * round trips, IP settings, a restart with reconnect and a node scan. The rest cover licence
 * transactions, error-text lookup, a refused connection and the same protocol over a socat
 * pseudo-terminal pair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ControllerStandIn;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using Oblerio.NodeTerminalInformation75x;
using Oblerio.WBCCommNET;
using Oblerio.WBCConnection;
using Oblerio.WBCErrors;
using SydaRio.Communication;
using Xunit;

namespace SydaRio.Tests
{
    /// <summary>002's classes, and 001's WBCComm over them, against the controller stand-in (127.0.0.10-19).</summary>
    public class OblerioTests
    {
        /// <summary>
        /// Creates a controller on the given address with a working folder under the temp path
        /// named after that address, then starts it; every caller wraps the result in a using
        /// block.
        /// </summary>
        private static StandInController StartController(string address)
        {
            var controller = new StandInController(IPAddress.Parse(address), Path.Combine(Path.GetTempPath(), "wbc-" + address));
            controller.Start();
            return controller;
        }

        /// <summary>
        /// The settings string is an IP address for TCPIP and a device path for RS232, and retries
        /// goes in as the last constructor argument; asserting Open and Connect(0) here makes a
        /// test fail at setup if the link can't be made.
        /// </summary>
        private static CWBCConnection Connect(string type, string settings, ushort retries = 0)
        {
            var connection = new CWBCConnection(type, settings, 5, 0, retries);
            Assert.True(connection.Open());
            Assert.True(connection.Connect(0));
            return connection;
        }

        /// <summary>
        /// ReadFBCIdentification fills a caller-supplied array. The tests read slot 0 as the
        /// article number and slots 9 to 11 as IP address, subnet mask and gateway.
        /// </summary>
        private static string[] ReadIdentification(CWBCCommNET wbc)
        {
            var ident = new string[14];
            Assert.True(wbc.ReadFBCIdentification(ident));
            return ident;
        }

        [Fact]
        public void IdentificationAndRuntimeSystemsAreRead()
        {
            using (StartController("127.0.0.10"))
            using (var wbc = new WBCComm("TCPIP", "127.0.0.10", true))
            {
                // The identification comes back as a typed object; the expected flag set is both
                // runtime-support flags plus the active flag, and the MAC must start with
                // 00:30:DE.
                WbcControllerIdentification ident = wbc.GetControllerIdentification();
                Assert.Equal("750-8202", ident.Type);
                Assert.Equal(22, ident.FirmwareIndex);
                Assert.StartsWith("00:30:DE", ident.MacAddress);
                Assert.Equal(WBCComm.RuntimeSupport.SupportsCodesys2 | WBCComm.RuntimeSupport.SupportsCodesys3 | WBCComm.RuntimeSupport.Codesys3Active,
                    ident.RuntimeSupport);
                Assert.Equal(WBCComm.IpMode.Static, ident.IpMode);
            }
        }

        [Fact]
        public void RegistersAndParameterChannelsAreWrittenAndReadBack()
        {
            using (var controller = StartController("127.0.0.11"))
            using (var connection = Connect("TCPIP", "127.0.0.11"))
            using (var wbc = new CWBCCommNET(connection))
            {
                // The words written to module position 1 must be the words read back into a buffer
                // of the same two-element length.
                Assert.True(wbc.WriteRegister(1, 0, 32, new ushort[] { 0x1234, 0x80 }));
                var registers = new ushort[2];
                Assert.True(wbc.ReadRegister(1, 0, 32, registers));
                Assert.Equal(new ushort[] { 0x1234, 0x80 }, registers);

                // Parameter channel 5 of module 2 takes a single word, and reading it back must
                // return the 7 that was written.
                Assert.True(wbc.WriteParamChannel(2, 5, new ushort[] { 7 }));
                var parameters = new ushort[1];
                Assert.True(wbc.ReadParamChannel(2, 5, parameters));
                Assert.Equal(7, parameters[0]);
                // Parameter channels belong to I/O modules, not to the coupler.
                Assert.Throws<Exception>(() => wbc.ReadParamChannel(0, 5, parameters));
                // A position past the node is refused by the controller.
                Assert.False(wbc.ReadRegister(9, 0, 32, registers));
                // Unlike the coupler case above, which throws, an out-of-range position returns
                // false, and GetLastError then holds the StandInController's no-such-module code.
                Assert.Equal(StandInController.WbcErrorNoSuchModule, wbc.GetLastError());
            }
        }

        [Fact]
        public void IpSettingsAreWrittenSavedAndReadBack()
        {
            using (var controller = StartController("127.0.0.12"))
            using (var connection = Connect("TCPIP", "127.0.0.12"))
            using (var wbc = new CWBCCommNET(connection))
            {
                // All three writes use index 0 and return true, but they stay pending until
                // SaveFBCParameter, which the next check shows.
                Assert.True(wbc.WriteIPAddress(0, "192.168.5.17"));
                Assert.True(wbc.WriteSubnetMask(0, "255.255.0.0"));
                Assert.True(wbc.WriteGatewayAddress(0, "192.168.5.1"));
                // Unsaved settings aren't the configured ones yet.
                Assert.Equal("127.0.0.12", ReadIdentification(wbc)[9]);
                // Saving makes the pending values the configured ones, so slots 9 to 11 now show
                // them in the order they were written.
                Assert.True(wbc.SaveFBCParameter());
                Assert.Equal(new[] { "192.168.5.17", "255.255.0.0", "192.168.5.1" }, ReadIdentification(wbc).Skip(9).Take(3));
                // Text that doesn't parse as an address is refused with false, not an exception.
                Assert.False(wbc.WriteIPAddress(0, "not an address"));
            }
        }

        [Fact]
        public void RestartDropsTheLinkUntilTheControllerIsBack()
        {
            using (var controller = StartController("127.0.0.13"))
            using (var connection = Connect("TCPIP", "127.0.0.13", 5))
            using (var wbc = new CWBCCommNET(connection))
            {
                // The restart closes the program's connection and takes the controller offline by
                // the time RestartFBC returns, so both are checked straight away.
                Assert.True(wbc.RestartFBC());
                Assert.False(connection.IsOpen());
                Assert.False(controller.Online);
                // Opening again is retried until the controller answers.
                Assert.True(connection.Reconnect());
                Assert.True(connection.IsConnected(0));
                // The same CWBCCommNET object keeps working over the reopened connection without
                // being rebuilt.
                Assert.Equal("750-8202", ReadIdentification(wbc)[0]);
            }
        }

        [Fact]
        public void NodeScanListsCouplerAndModules()
        {
            using (var controller = StartController("127.0.0.14"))
            using (var connection = Connect("TCPIP", "127.0.0.14"))
            using (var wbc = new CWBCCommNET(connection))
            {
                var found = new List<int>();
                // eventModuleFound fires once per module during Scan with its position, so the
                // collected list checks the scan order: the coupler at 0, then the two I/O
                // modules.
                wbc.eventModuleFound += (pos, info) => found.Add(pos);
                var modules = new List<CModuleInfo>();
                Assert.True(wbc.Scan(modules));
                Assert.Equal(new[] { 0, 1, 2 }, found);
                // modules[0] is the coupler type and the rest are terminals; the coupler's input
                // length and module 2's output length are both 8.
                Assert.IsType<CCouplerInfo>(modules[0]);
                Assert.Equal("750-8202", modules[0].ArticleNumber());
                Assert.Equal(new[] { "750-430", "750-530" }, modules.OfType<CTerminalInfo>().Select(m => m.ArticleNumber()));
                Assert.Equal(8u, modules[0].InputLength());
                Assert.Equal(8u, modules[2].OutputLength());
            }
        }

        [Fact]
        public void LicencesChangeOnlyInsideATransaction()
        {
            using (StartController("127.0.0.15"))
            using (var wbc = new WBCComm("TCPIP", "127.0.0.15", false))
            {
                // The licence payload is the 37 bytes 1, 2, ..., 37.
                byte[] licence = Enumerable.Range(1, 37).Select(i => (byte)i).ToArray();
                // Outside a UseLicenseOperation scope, the write is refused.
                Assert.False(wbc.WriteLicense(StorageLocation.Flash, "Customer", licence));

                // The scope ends when the using block disposes it, and writes inside it are
                // accepted.
                using (wbc.UseLicenseOperation())
                {
                    Assert.True(wbc.WriteLicense(StorageLocation.Flash, "Customer", licence));
                }
                // Hardware IDs and keys come back through out parameters; the stored licence must
                // carry the device hardware ID, and the keys are kept for the removal below.
                var licences = wbc.ReadLicenses(out byte[] deviceHardwareId, out byte[] sdHardwareId, out string[] keys);
                Assert.Equal(licence, licences.Single().EncryptedLicenseDataFile);
                Assert.Equal(StorageLocation.Flash, licences.Single().StorageLocation);
                Assert.Equal(deviceHardwareId, licences.Single().HardwareId);

                using (wbc.UseLicenseOperation())
                {
                    // Removal also needs a licence-operation scope; afterwards no keys are left.
                    Assert.True(wbc.RemoveLicenses(keys));
                }
                Assert.Empty(wbc.GetLicenseKeys());
            }
        }

        [Fact]
        public void ErrorCodesAreDescribed()
        {
            using (var errors = new CWBCErrors(1033))
            {
                var info = new CWBCErrorInfo();
                // A known code yields its short text, while an unknown code yields text containing
                // an ERROR_UNKNOWN_SHORT marker instead of throwing.
                errors.GetDescriptions(0x202008CA, info, true);
                Assert.Equal("Not connected", info.ShortDescription());
                errors.GetDescriptions(0x12345678, info, true);
                Assert.Contains("ERROR_UNKNOWN_SHORT", info.ShortDescription());
            }
        }

        [Fact]
        public void NoControllerRefusesTheConnection()
        {
            using (var connection = new CWBCConnection("TCPIP", "127.0.0.19", 5, 0, 0))
            {
                Assert.False(connection.Open());
                Assert.Equal(0x2020C101u, connection.GetLastError());
                Assert.False(connection.Connect(0));
                Assert.False(connection.IsConnected(0));
            }
        }

        [Fact]
        public void SerialLineCarriesTheProtocol()
        {
            // The folder name carries the process ID, so separate test processes get separate pty
            // links.
            string folder = Path.Combine(Path.GetTempPath(), "wbc-serial-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(folder);
            OnSerialLine(folder, (controllerEnd, programEnd) =>
            {
                // The controller talks over its pty end as WbcSerialPort, and the program connects
                // with RS232 to the other end, so the identification read travels over the serial
                // pair.
                using (var controller = new StandInController(IPAddress.Parse("127.0.0.16"), folder) { WbcSerialPort = controllerEnd })
                {
                    controller.Start();
                    using (var connection = Connect("RS232", programEnd))
                    using (var wbc = new CWBCCommNET(connection))
                    {
                        Assert.Equal("750-8202", ReadIdentification(wbc)[0]);
                    }
                }
            });
        }

        /// <summary>Runs test on a socat pty pair in folder, given the controller's end and the program's end.</summary>
        internal static void OnSerialLine(string folder, Action<string, string> test)
        {
            // socat creates two linked pseudo-terminals, raw and without echo, and puts symlinks
            // at these two paths; bytes written to one end come out of the other.
            string controllerEnd = Path.Combine(folder, "controller"), programEnd = Path.Combine(folder, "program");
            using (var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={controllerEnd} pty,raw,echo=0,link={programEnd}") { UseShellExecute = false }))
            {
                try
                {
                    var watch = Stopwatch.StartNew();
                    // socat creates the links asynchronously, so this polls every 50 ms for both
                    // until 5 seconds pass; the test then runs regardless and fails on its own if
                    // a link is still missing.
                    while (!(File.Exists(controllerEnd) && File.Exists(programEnd)) && watch.Elapsed < TimeSpan.FromSeconds(5))
                    {
                        Thread.Sleep(50);
                    }
                    test(controllerEnd, programEnd);
                }
                finally
                {
                    // Killing socat in finally ends it even when the test throws, and the wait for
                    // exit is bounded to 5 seconds before the process object is disposed.
                    socat.Kill();
                    socat.WaitForExit(5000);
                }
            }
        }
    }
}
