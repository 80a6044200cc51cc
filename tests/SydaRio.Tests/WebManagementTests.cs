/*
 * Exercises the web-management paths of Controller, ControllerCommunication and DiskSpace against
 * StandInController instances on separate loopback addresses. Start builds a controller with a
 * fresh folder and a MAC ending in the address's last octet, turns it into a 750 when an order
 * number is given, starts it and then applies the setup callback. Identify builds a Controller
 * with a TestLoginHandler for admin, SFTP preferred, host keys accepted temporarily and a chosen
 * secured-port fallback, and reads its identification. The tests check identification fallback,
 * port authentication over the web pages, the SSH unlock scope and SD-card disk space.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using ControllerStandIn;
using SydaRio.Communication;
using SydaRio.Communication.Ftp;
using SydaRio.Data;
using SydaRio.ViewModels.Dialogs;
using Xunit;

namespace SydaRio.Tests
{
    /// <summary>
    /// The web management of a controller, over HTTP (port authentication, disk space) and HTTPS
    /// (identification, the SSH port), through ControllerCommunication, ControllerInformation and
    /// Controller, against controller stand-ins on 127.0.0.100-109. The HTTPS certificate is the one
    /// run-tests.sh makes and has Mono trust.
    /// </summary>
    public class WebManagementTests
    {

        /// <summary>Starts a PFC, or a 750 given its order number and description; setup runs after the start.</summary>
        private static StandInController Start(string address, Action<StandInController> setup = null, string orderNumber = null, string description = null)
        {
            var folder = Path.Combine(Path.GetTempPath(), "http-" + address);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            var controller = new StandInController(IPAddress.Parse(address), folder) { MacAddress = "00:30:DE:00:01:" + address.Split('.').Last() };
            if (orderNumber != null)
            {
                controller.IsPfc = false;
                controller.OrderNumber = orderNumber;
                controller.Description = description;
            }
            controller.Start();
            // Setup runs after Start, so settings such as disabled services are changed on the
            // running controller.
            setup?.Invoke(controller);
            return controller;
        }

        private static Controller Identify(string address, string password = "wago", AllowSecuredPortFallback fallback = AllowSecuredPortFallback.None)
        {
            var security = new SecurityManager(null, null);
            // Every host key is accepted temporarily and the event is marked handled, so SSH
            // connections go ahead without a prompt.
            security.HandleSecurity += (s, e) => { e.Choice = AcceptHostKeyChoice.AcceptTemporarily; e.Handled = true; };
            var settings = new CommunicationSettings(new TestLoginHandler("admin", password), new FtpSettings { UseSftpIfSupported = true }, security)
            {
                AllowSecuredPortFallbacks = fallback
            };
            var controller = new Controller(settings) { Address = address, ConnectionType = ControllerConnectionType.Ethernet };
            // Identification is read here, so callers find Information.Identification already
            // filled in, or null.
            controller.Information.ReadIdentification();
            return controller;
        }

        [Fact]
        public void IdentificationFallsBackToWebManagementWhenWbcAndSshAreRefusedAndOnlyIfAllowed()
        {
            // With the I/O check port and SSH both off, only the web pages remain: a fallback to
            // SSH alone leaves the identification null, while the WBM fallback reads it from the
            // web pages.
            using (Start("127.0.0.100", c => { c.IoCheckPortEnabled = false; c.SshServiceEnabled = false; }))
            {
                Assert.Null(Identify("127.0.0.100", fallback: AllowSecuredPortFallback.Ssh).Information.Identification);

                var controller = Identify("127.0.0.100", fallback: AllowSecuredPortFallback.Wbm);
                var identification = controller.Information.Identification;
                Assert.Equal("750-8202", identification.Type);
                Assert.Equal("00:30:DE:00:01:100", identification.MacAddress);
                // Without an order number Start keeps the PFC defaults, so the expected values are
                // type 750-8202, the PFC base series and an active version-3 runtime.
                Assert.Equal(BaseSeries.Pfc, controller.Information.BaseSeries);
                Assert.True(identification.IsV3RuntimeActive);
                Assert.True(controller.Communication.SecuredPorts.IdentifiedWbm);
                Assert.False(controller.Communication.SecuredPorts.SshPort.IsServiceActive);
            }
        }

        [Fact]
        public void PortAuthenticationOfA750IsCheckedDisabledAndEnabledAgainOverTheWebPages()
        {
            using (var thor = Start("127.0.0.101", orderNumber: "750-890", description: "ETHERNET Controller G4"))
            using (var isis = Start("127.0.0.102", orderNumber: "750-881", description: "ETHERNET Programmable Fieldbus Controller"))
            {
                var comm = Identify("127.0.0.101").Communication;
                // Both the return value and the out value track whether authentication is on: true
                // and true before the disable, false and false after it.
                Assert.True(comm.CheckPortAuthentication(out bool enabled));
                Assert.True(enabled);
                // On this page, disabling clears the controller's RuntimeAuthentication and sets
                // WbmSecondaryOption.
                Assert.True(comm.DisablePortAuthentication(false));
                Assert.False(thor.RuntimeAuthentication);
                Assert.True(thor.WbmSecondaryOption);
                Assert.False(comm.CheckPortAuthentication(out enabled));
                Assert.False(enabled);
                comm.EnablePortAuthentication(false);
                Assert.True(thor.RuntimeAuthentication);

                // The older page's script has another name; the post keeps the second option as it was.
                isis.WbmSecondaryOption = false;
                // A wrong web password makes the disable fail and leaves authentication on.
                Assert.False(Identify("127.0.0.102", password: "wrong").Communication.DisablePortAuthentication(false));
                Assert.True(isis.RuntimeAuthentication);
                Assert.True(Identify("127.0.0.102").Communication.DisablePortAuthentication(false));
                Assert.False(isis.RuntimeAuthentication);
                // The secondary option, set false beforehand, is still false after the post.
                Assert.False(isis.WbmSecondaryOption);
            }
        }

        [Theory]
        [InlineData("127.0.0.103", "wago")]
        [InlineData("127.0.0.105", "wa\"g\\o")]
        public void TheSshPortIsUnlockedForAJobAndLockedAgain(string address, string password)
        {
            // The second data row puts a quote and a backslash in the password, so the unlock has
            // to send it through unchanged.
            using (var controller = Start(address, c => { c.SshServiceEnabled = false; c.FirewallEnabled = true; c.SshFirewallOpen = false; c.Users["admin"] = password; }))
            {
                // With the wrong password the unlock throws and SSH stays disabled.
                Assert.Throws<ControllerCommunicationException>(() => Identify(address, password: "wrong").Communication.UseSshWithUnlock());
                Assert.False(controller.SshServiceEnabled);

                var comm = Identify(address, password).Communication;
                // Inside the scope SSH runs and the firewall is open; disposing the scope turns
                // both off again.
                using (comm.UseSshWithUnlock())
                {
                    Assert.True(comm.IsSshConnected);
                    Assert.True(controller.SshServiceEnabled);
                    Assert.True(controller.SshFirewallOpen);
                }
                Assert.False(controller.SshServiceEnabled);
                Assert.False(controller.SshFirewallOpen);
            }
        }

        [Fact]
        public void FreeDiskSpaceOfTheSdCardIsReadFromTheDiskInfoPage()
        {
            using (var controller = Start("127.0.0.104", orderNumber: "750-890", description: "ETHERNET Controller G4"))
            {
                // Drive S gets 1000 KiB and a 100 KiB file goes into its folder, so the page must
                // report 1,024,000 bytes in total and 921,600 free.
                controller.DriveSizes['S'] = 1000 * 1024;
                Directory.CreateDirectory(Path.Combine(controller.RootFolder, "S:"));
                File.WriteAllBytes(Path.Combine(controller.RootFolder, "S:", "used.bin"), new byte[100 * 1024]);

                var space = DiskSpace.GetDiskSpace(Identify("127.0.0.104"), "S:", DiskSpace.DiskSpaceOptions.FreeDiskSpace);

                Assert.Equal(900 * 1024, space.FreeDiskSpace);
                Assert.Equal(1000 * 1024, space.TotalDiskSpace);
            }
        }
    }
}
