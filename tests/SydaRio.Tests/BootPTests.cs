using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ControllerStandIn;
using SydaRio.Communication;
using Xunit;

namespace SydaRio.Tests
{
    /// <summary>
    /// BootP/DHCP sends broadcasts, so these run inside the network namespace that run-tests.sh
    /// makes: the servers on 10.77.0.1 and 10.77.0.3, the controller on 10.77.0.2 with room for
    /// 10.77.0.10.
    /// </summary>
    [Trait("Category", "NetworkNamespace")]
    public class BootPTests
    {
        private static BootP StartServer(bool isBootP, IPAddress serverAddress, BlockingCollection<Status> statuses, List<BootPEventArgs> found)
        {
            var bootP = new BootP { IsBootP = isBootP, SelectedIp = BootP.AvailableIpAddresses.Single(x => x.IPAddress.Equals(serverAddress)) };
            bootP.BootpProcessChanged += (s, e) => statuses.Add(e.Status);
            bootP.MacAddressFound += (s, e) => found.Add(e);
            bootP.AddPairToDictionary("00-30-de-00-00-11", "10.77.0.10");
            bootP.IsActivated = true;
            bootP.ActivateBootPServer();
            return bootP;
        }

        [Fact]
        public void ControllerAskingByDhcpGetsItsAddressAndIsWalkedThroughEveryStep()
        {
            var statuses = new BlockingCollection<Status>();
            var found = new List<BootPEventArgs>();
            var server = IPAddress.Parse("10.77.0.1");
            // The DHCP server stays on: DhcpServer.Stop waits through WPF's dispatcher, which Mono lacks.
            StartServer(false, server, statuses, found);
            using (var controller = new StandInController(IPAddress.Parse("10.77.0.2"), Path.Combine(Path.GetTempPath(), "bootp-dhcp")) { MacAddress = "00:30:DE:00:00:11" })
            {
                controller.Start();
                Assert.Equal("10.77.0.10", controller.RequestAddress(true, server, TimeSpan.FromSeconds(5))?.ToString());

                var steps = new List<Status>();
                Status status;
                do
                {
                    Assert.True(statuses.TryTake(out status, TimeSpan.FromSeconds(30)));
                    steps.Add(status);
                } while (status > Status.Ok);

                Assert.Equal(new[] { Status.WritingIpAddressToController, Status.SavingControllerParameters, Status.SettingIpAddressToStaticConfig,
                    Status.RestartingController, Status.ReconnectingToController, Status.Ok }, steps.ToArray());
                Assert.Contains(found, x => x.MacAddress == "00:30:DE:00:00:11" && x.Ip == "10.77.0.10" && x.IsReadyForStaticConfiguration);
            }
        }

        [Fact]
        public void BootPRequestFromAnUnknownMacIsReportedAndNotAnswered()
        {
            var found = new List<BootPEventArgs>();
            var server = IPAddress.Parse("10.77.0.3");
            var bootP = StartServer(true, server, new BlockingCollection<Status>(), found);
            using (var controller = new StandInController(IPAddress.Parse("10.77.0.2"), Path.Combine(Path.GetTempPath(), "bootp-unknown")) { MacAddress = "00:30:DE:00:00:99" })
            {
                Assert.Null(controller.RequestAddress(false, server, TimeSpan.FromSeconds(2)));
                bootP.IsActivated = false;
                Assert.Contains(found, x => x.MacAddress == "00:30:DE:00:00:99" && x.Ip == null && !x.IsReadyForStaticConfiguration);
            }
        }
    }
}
