using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ControllerStandIn;
using SydaRio.Communication;
using SydaRio.Communication.Ftp;
using SydaRio.Data;
using SydaRio.ViewModels.Dialogs;
using Xunit;

namespace SydaRio.Tests
{
    /// <summary>
    /// Finding, identifying and securing controllers through ControllerPing, ControllerCommunication,
    /// ControllerInformation and Controller, against controller stand-ins on 127.0.0.60-79.
    /// </summary>
    public class CommunicationTests
    {

        private static StandInController StartPfc(string address, Action<StandInController> setup = null)
        {
            var controller = new StandInController(IPAddress.Parse(address), Path.Combine(Path.GetTempPath(), "comm-" + address))
            {
                MacAddress = "00:30:DE:00:00:" + address.Split('.').Last(),
            };
            controller.Start();
            setup?.Invoke(controller);
            return controller;
        }

        private static StandInController Start750(string address)
        {
            // Clears IsPfc and sets the 750-890 order number and a description. The S: folder
            // created in the root gives the controller an SD drive, which
            // A750WithoutAnSdDriveIsNotTakenForFullBackupSupport deletes again.
            return StartPfc(address, c =>
            {
                c.IsPfc = false;
                c.OrderNumber = "750-890";
                c.Description = "ETHERNET Controller G4";
                Directory.CreateDirectory(Path.Combine(c.RootFolder, "S:"));
            });
        }

        /// <summary>Settings that trust every host key, with the stand-in's login.</summary>
        private static CommunicationSettings Settings(string password = "wago", AllowSecuredPortFallback fallback = AllowSecuredPortFallback.None)
        {
            // The handler answers each host-key prompt with AcceptTemporarily and marks it
            // handled, so nothing else has to respond. The fallback defaults to None, so a
            // secured-port fallback is used only when a test passes one.
            var security = new SecurityManager(null, null);
            security.HandleSecurity += (s, e) => { e.Choice = AcceptHostKeyChoice.AcceptTemporarily; e.Handled = true; };
            return new CommunicationSettings(new TestLoginHandler("root", password), new FtpSettings { UseSftpIfSupported = true }, security)
            {
                AllowSecuredPortFallbacks = fallback
            };
        }

        private static IControllerInformation Identify(string address, CommunicationSettings settings)
        {
            // Only the identification is read. Callers that need capabilities call ReadInformation
            // on the result. For an address with nothing listening, Identification stays null and
            // BaseSeries is Unknown.
            var info = new Controller(settings) { Address = address, ConnectionType = ControllerConnectionType.Ethernet }.Information;
            info.ReadIdentification();
            return info;
        }

        /// <summary>
        /// ControllerPing.IdentifyNextDevice does this for each address that answers a ping; the
        /// ping itself can't be followed here, since it reports a found controller in a
        /// ControllerViewItem, whose weak-event manager Mono's WindowsBase lacks.
        /// </summary>
        [Fact]
        public void SearchOverAddressPatternFindsTheControllersAndIgnoresASilentAddress()
        {
            using (StartPfc("127.0.0.60"))
            using (Start750("127.0.0.61"))
            {
                // The entry text joins a pattern and a name: 127.0.0.[60-62] expands to .60, .61
                // and .62, and the rest, hall, becomes Name.
                var entry = new EthernetEntry("127.0.0.[60-62] hall");
                // Identification runs in the order of the expanded addresses, so the results line
                // up with .60, .61 and .62. Only .62 has no controller.
                var found = entry.GetMatchingAddresses(entry.IpAddress).Select(x => Identify(x, Settings())).ToList();

                Assert.Equal("hall", entry.Name);
                Assert.Equal(new[] { "750-8202", "750-890", null }, found.Select(x => x.Identification?.Type));
                // BaseSeries follows the identified type: the 750-8202 reported by a default
                // controller is Pfc, and the 750-890 from Start750 is Standard750.
                Assert.Equal(new[] { BaseSeries.Pfc, BaseSeries.Standard750, BaseSeries.Unknown }, found.Select(x => x.BaseSeries).ToArray());
            }
        }

        [Fact]
        public void SearchReportsADeviceOfAnotherMakerAndASilentAddressAsNoControllerAndFinishes()
        {
            // This controller answers, but its MAC lacks the 00:30:DE start that the others share.
            // Together with the silent .71, both addresses must come back with ControllerExists
            // false.
            using (StartPfc("127.0.0.70", c => c.MacAddress = "00:11:22:00:00:70"))
            {
                // The search counts Finished down once it is done, which lets the test wait on it.
                // Responses are added under a lock because the event may be raised from more than
                // one thread.
                var ping = new ControllerPing(Settings()) { Finished = new CountdownEvent(1) };
                var responses = new List<ControllerRespondedEventArgs>();
                ping.ControllerResponded += (s, e) => { lock (responses) responses.Add(e); };

                Assert.True(ping.PreparePingExecution(new EthernetEntry("127.0.0.[70-71]")));
                ping.StartPing();

                Assert.True(ping.Finished.Wait(TimeSpan.FromSeconds(30)));
                // The order of responses across threads isn't fixed, so addresses are sorted
                // before comparing.
                Assert.Equal(new[] { "127.0.0.70", "127.0.0.71" }, responses.Select(x => x.Controller.IpAddress).OrderBy(x => x).ToArray());
                Assert.All(responses, x => Assert.False(x.ControllerExists));
                Assert.False(ping.IsRunning);
            }
        }

        [Fact]
        public void SearchReportsAControllerThatStopsAnsweringWhileItIsReadAsNoControllerAndFinishes()
        {
            using (var controller = Start750("127.0.0.74"))
            {
                var ping = new ControllerPing(Settings()) { Finished = new CountdownEvent(1), RequirePlc = true };
                var responses = new List<ControllerRespondedEventArgs>();
                ping.ControllerResponded += (s, e) => { lock (responses) responses.Add(e); };
                string reading = string.Format(Properties.Resources.SelectController_CommunicationEventType_ReadingInformation, "127.0.0.74");
                // Once the search shows it is reading information from .74, the controller is
                // disposed and stops answering midway. With RequirePlc set, that controller must
                // still be reported exactly once, as no controller, and Finished must still be
                // counted down.
                ping.PropertyChanged += (s, e) => { if (e.PropertyName == "ProgressText" && ping.ProgressText == reading) controller.Dispose(); };

                Assert.True(ping.PreparePingExecution(new EthernetEntry("127.0.0.74")));
                ping.StartPing();

                // The wait is longer here, leaving room for the connection timeouts against the
                // vanished controller.
                Assert.True(ping.Finished.Wait(TimeSpan.FromSeconds(60)));
                Assert.False(Assert.Single(responses).ControllerExists);
                Assert.False(ping.IsRunning);
            }
        }

        [Fact]
        public void SearchCancelledWhileTheLastControllerIsIdentifiedFinishes()
        {
            using (StartPfc("127.0.0.75"))
            {
                var ping = new ControllerPing(Settings()) { Finished = new CountdownEvent(1) };
                var responses = new List<ControllerRespondedEventArgs>();
                ping.ControllerResponded += (s, e) => { lock (responses) responses.Add(e); };
                // Any non-empty progress text triggers cancelling, which happens while the only
                // controller is being identified. The search then reports nothing, yet it still
                // signals Finished and clears IsRunning.
                ping.PropertyChanged += (s, e) => { if (e.PropertyName == "ProgressText" && !string.IsNullOrEmpty(ping.ProgressText)) ping.IsCancelling = true; };

                Assert.True(ping.PreparePingExecution(new EthernetEntry("127.0.0.75")));
                ping.StartPing();

                Assert.True(ping.Finished.Wait(TimeSpan.FromSeconds(30)));
                Assert.Empty(responses);
                Assert.False(ping.IsRunning);
            }
        }

        /// <summary>SelectControllerViewModel counts a serial probe on its thread while CheckPort's pool thread counts another.</summary>
        [Fact]
        public void TheSerialLinesBusyCountHoldsWhenThreadsCountAtOnce()
        {
            // The AddBusy made before the threads keep the count at 1. Each thread adds and
            // removes 100000 times, so the count should stay 1 + 2 × 100000 − 2 × 100000 = 1. A
            // lost update would show as a wrong IsBusy before or after the final RemoveBusy.
            var serial = new SerialCommunication();
            serial.AddBusy();
            var threads = Enumerable.Range(0, 2).Select(_ => new Thread(() =>
            {
                for (int i = 0; i < 100000; i++) { serial.AddBusy(); serial.RemoveBusy(); }
            })).ToList();
            threads.ForEach(x => x.Start());
            threads.ForEach(x => x.Join());

            Assert.True(serial.IsBusy);
            serial.RemoveBusy();
            Assert.False(serial.IsBusy);
        }

        [Fact]
        public void TheConfigurationsLimitationsAreCheckedAgainstAController()
        {
            using (StartPfc("127.0.0.72"))
            {
                var info = Identify("127.0.0.72", Settings());
                // Wraps the text lines in a [Limitations] section, loads it as a configuration
                // file, and checks it against the controller identified at .72.
                Func<string, ViewModels.ControllerLimitations> limit = lines => new ViewModels.ControllerLimitations(
                    ConfigurationFile.File.Load(new StringReader("[Limitations]\n" + lines)).LimitationsSection, info);

                // Every key matches. The IP range takes in .72, the MAC written with dashes in
                // lower case still matches 00:30:DE:00:00:72, the type is equal, and FW=03.10
                // counts as a match.
                Assert.True(limit("IP=127.0.0.[70-79]\nMAC=00-30-de-00-00-72\nCTRL=750-8202\nFW=03.10").MatchesLimitations());
                var other = limit("IP=127.0.1.*\nMAC=00:30:DE:00:00:01\nCTRL=750-8100\nFW=04");
                Assert.False(other.MatchesLimitations());
                // All four keys mismatch, and ValidationStatus collects them as flags joined by
                // OR.
                Assert.Equal(ViewModels.ControllerLimitations.Errors.IpAddressMismatch | ViewModels.ControllerLimitations.Errors.MacAddressMismatch
                    | ViewModels.ControllerLimitations.Errors.TypeMismatch | ViewModels.ControllerLimitations.Errors.FirmwareMismatch, other.ValidationStatus);
                var invalid = limit("IP=127.0.0");
                Assert.False(invalid.MatchesLimitations());
                // An address with only three parts is reported as IpAddressInvalid alone, with no
                // mismatch flags.
                Assert.Equal(ViewModels.ControllerLimitations.Errors.IpAddressInvalid, invalid.ValidationStatus);
            }
        }

        [Fact]
        public void IdentificationFallsBackToSshWhenWbcIsRefusedAndOnlyIfAllowed()
        {
            // With the controller's IoCheckPortEnabled off, identification under default settings
            // finds nothing. Only when the settings allow the Ssh fallback is it read over SSH.
            using (var controller = StartPfc("127.0.0.63", c => c.IoCheckPortEnabled = false))
            {
                Assert.Null(Identify("127.0.0.63", Settings()).Identification);

                var info = Identify("127.0.0.63", Settings(fallback: AllowSecuredPortFallback.Ssh));
                Assert.Equal("750-8202", info.Identification.Type);
                Assert.Equal("00:30:DE:00:00:63", info.Identification.MacAddress);
                Assert.Equal(BaseSeries.Pfc, info.BaseSeries);
                Assert.True(info.Identification.IsV3RuntimeActive);
            }
        }

        [Fact]
        public void CapabilitiesOfAPfcAndOfA750WithDrivesAreRead()
        {
            using (StartPfc("127.0.0.64"))
            using (Start750("127.0.0.65"))
            {
                var pfc = Identify("127.0.0.64", Settings());
                // The two reads pass different ReadInformation flags: (true, false, false) for the
                // PFC and (true, true, false) for the 750.
                pfc.ReadInformation(true, false, false);
                Assert.Equal(BackupRestoreSupport.FullSupport, pfc.BackupRestoreSupport);
                Assert.True(pfc.SupportsSecureShell);

                var wago750 = Identify("127.0.0.65", Settings());
                // RestoreIpSettingsMode is already known from identification, before
                // ReadInformation runs.
                Assert.Equal(RestoreIpSettingsMode.RestoreCfgFile, wago750.RestoreIpSettingsMode);
                wago750.ReadInformation(true, true, false);
                Assert.Equal(BackupRestoreSupport.FullSupport, wago750.BackupRestoreSupport);
                // Available comes from the S: folder that Start750 creates in the root.
                Assert.Equal(SdCard.Available, wago750.SdCard);
                Assert.Equal(PlcPortAuthenticationState.Disabled, wago750.PlcPortAuthenticationState);
            }
        }

        [Fact]
        public void A750WithoutAnSdDriveIsNotTakenForFullBackupSupport()
        {
            using (var controller = Start750("127.0.0.73"))
            {
                // Deleting the S: folder that Start750 made leaves the controller with no SD
                // drive. SdCard must then be NotSupported and backup support short of FullSupport.
                Directory.Delete(Path.Combine(controller.RootFolder, "S:"));
                var wago750 = Identify("127.0.0.73", Settings());
                wago750.ReadInformation(true, false, false);
                Assert.Equal(SdCard.NotSupported, wago750.SdCard);
                Assert.NotEqual(BackupRestoreSupport.FullSupport, wago750.BackupRestoreSupport);
            }
        }

        [Fact]
        public void PortAuthenticationOfACodesys2PfcIsCheckedDisabledAndEnabledAgain()
        {
            // The controller reports runtime system 2 and starts with RuntimeAuthentication on.
            using (var controller = StartPfc("127.0.0.66", c => c.WbcActiveRuntimeSystem = 2))
            {
                var comm = Identify("127.0.0.66", Settings()).Communication;

                // The return value tracks the out value in this test: true with enabled true at
                // first, then false with enabled false after disabling.
                Assert.True(comm.CheckPortAuthentication(out bool enabled));
                Assert.True(enabled);
                Assert.True(comm.DisablePortAuthentication(false));
                // The controller's own RuntimeAuthentication shows each change took effect on its
                // side.
                Assert.False(controller.RuntimeAuthentication);
                Assert.False(comm.CheckPortAuthentication(out enabled));
                Assert.False(enabled);
                comm.EnablePortAuthentication(false);
                Assert.True(controller.RuntimeAuthentication);
            }
        }

        [Fact]
        public void FreeDiskSpaceIsReadOverSsh()
        {
            using (var controller = StartPfc("127.0.0.67", c => c.DiskSizeKb = 1000))
            {
                File.WriteAllBytes(Path.Combine(controller.RootFolder, "used.bin"), new byte[100 * 1024]);
                // DiskSpace reads the figures for /home over the controller's SSH.
                var space = DiskSpace.GetDiskSpace(new Controller(Identify("127.0.0.67", Settings())), "/home", DiskSpace.DiskSpaceOptions.FreeDiskSpace);

                // The total is 1000 KiB, and the 100 KiB file leaves 900 × 1024 = 921600 bytes
                // free. Asking for 901 KiB is 1 KiB more than that, so HasEnoughDiskSpace is
                // false.
                Assert.Equal(900 * 1024, space.FreeDiskSpace);
                Assert.Equal(1000 * 1024, space.TotalDiskSpace);
                Assert.False(space.HasEnoughDiskSpace(DiskSpace.DiskSpaceOptions.FreeDiskSpace, 901 * 1024));
            }
        }

        [Fact]
        public void ANewHostKeyIsKeptInKnownHostsAndAChangedOneIsRefused()
        {
            // The test expects known_hosts in the application's folders under XDG_DATA_HOME. So it
            // points that variable at a temp folder, deletes any file from an earlier run so the
            // key starts unknown, and restores the variable in finally.
            var dataHome = Path.Combine(Path.GetTempPath(), "comm-known-hosts");
            Directory.CreateDirectory(Path.Combine(dataHome, "OBLERIO Software", "SydaRio"));
            File.Delete(Path.Combine(dataHome, "OBLERIO Software", "SydaRio", "known_hosts"));
            var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            try
            {
                using (var controller = StartPfc("127.0.0.68"))
                {
                    var offered = new List<SecurityManager.SecurityState>();
                    var security = new SecurityManager(null, null);
                    security.HandleSecurity += (s, e) =>
                    {
                        offered.Add(e.Security.CurrentState);
                        // Only a mismatched key is denied. Any other state is accepted
                        // permanently, which puts the key in known_hosts.
                        e.Choice = e.Security.CurrentState == SecurityManager.SecurityState.KeyMismatch ? AcceptHostKeyChoice.Deny : AcceptHostKeyChoice.AcceptPermanently;
                        e.Handled = true;
                    };
                    var settings = new CommunicationSettings(new TestLoginHandler("root", "wago"), new FtpSettings(), security);
                    var comm = Identify("127.0.0.68", settings).Communication;
                    // UseSsh returns a scope that is disposed after the check. The connection
                    // state is read inside that scope.
                    using (comm.UseSsh())
                        Assert.True(comm.IsSshConnected);
                    security.SaveKnownHosts();
                    // The first connection raises exactly one prompt, for a key not yet known.
                    Assert.Equal(SecurityManager.SecurityState.UnknownKeyLoginNotAccepted, offered.Single());
                    var knownHosts = File.ReadAllLines(Path.Combine(dataHome, "OBLERIO Software", "SydaRio", "known_hosts"));
                    // Blank lines are skipped, and the single entry holds the address followed by
                    // the ssh-rsa key type.
                    Assert.StartsWith("127.0.0.68 ssh-rsa ", knownHosts.Single(x => x.Length > 0));

                    // The controller gets a new host key, so the entry saved above no longer
                    // matches.
                    controller.RenewSshHostKey();
                    security = new SecurityManager(null, null);
                    // A fresh SecurityManager denies every prompt. It reports KeyMismatch below
                    // only because of the entry saved above.
                    security.HandleSecurity += (s, e) => { offered.Add(e.Security.CurrentState); e.Choice = AcceptHostKeyChoice.Deny; e.Handled = true; };
                    comm = Identify("127.0.0.68", new CommunicationSettings(new TestLoginHandler("root", "wago"), new FtpSettings(), security)).Communication;
                    using (comm.UseSsh())
                    {
                        Assert.False(comm.IsSshConnected);
                        // Denying the key leaves SSH unconnected with HostNotValidated as the
                        // reason.
                        Assert.Equal(FtpNotConnectedReason.HostNotValidated, comm.SshNotConnectedReason);
                    }
                    Assert.Equal(SecurityManager.SecurityState.KeyMismatch, offered.Last());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            }
        }

        [Fact]
        public void ALoginWithWrongCredentialsIsRefusedAndReported()
        {
            using (StartPfc("127.0.0.69"))
            {
                // The wrong password makes the SSH login fail, and the failure is reported through
                // LogMessageReceived.
                var comm = Identify("127.0.0.69", Settings(password: "wrong")).Communication;
                var messages = new List<string>();
                comm.LogMessageReceived += (s, e) => messages.Add(e.Message);

                using (comm.UseSsh())
                {
                    Assert.False(comm.IsSshConnected);
                    Assert.Equal(FtpNotConnectedReason.NotAuthenticated, comm.SshNotConnectedReason);
                }
                // The expected message is built from the same resource with the user name, so the
                // check holds whatever text the resource has.
                Assert.Contains(string.Format(Properties.Resources.LogViewModel_EntryText_LoginEvent_FailedLogin, "root"), messages);
            }
        }

        /// <summary>
        /// Log writes ToString lines to the day's file and to /extralog= files and reads them back
        /// at start through FromString; Log itself needs PresentationFramework, which Mono lacks.
        /// </summary>
        [Fact]
        public void ALogLineReadsBackAsTheEntryItWasWrittenFrom()
        {
            // The text holds a line break, a tab and a backslash, which one log line must carry
            // and give back. The bracketed address at its start becomes ControllerKey.
            var entry = new ViewModels.LogEntry { Status = ViewModels.LogEntryStatus.Error, Text = "[127.0.0.70] failed:\n\tC:\\x" };
            var read = ViewModels.LogEntry.FromString(entry.ToString());

            Assert.Equal(entry.Text, read.Text);
            Assert.Equal(ViewModels.LogEntryStatus.Error, read.Status);
            // Type isn't set on the entry, yet it reads back as Error, in line with the Error
            // status.
            Assert.Equal(ViewModels.LogEntryType.Error, read.Type);
            Assert.Equal("127.0.0.70", read.ControllerKey);
            // Writing the read entry again gives the same line, so a line survives repeated read
            // and write.
            Assert.Equal(entry.ToString(), read.ToString());
            // Text that isn't a log line gives null instead of an exception.
            Assert.Null(ViewModels.LogEntry.FromString("no log line"));
        }
    }
}
