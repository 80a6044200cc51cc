/*
 * Runs the BootP and DHCP servers against a StandInController and against raw UDP sockets.
 * StartServer sets up a server on one namespace address with a single MAC-to-address pair, and
 * gathers its status and found-MAC events. Each test then sends a request and checks the reply,
 * the reported statuses or the found-MAC events. The DHCP servers started here are left running,
 * so other tests may still find them listening on port 67.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ControllerStandIn;
using DhcpDotNet;
using SydaRio.Communication;
using SydaRio.Communication.Dhcp;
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
        /// <summary>
        /// The interface is picked by matching serverAddress in BootP.AvailableIpAddresses, so
        /// Single throws if the namespace lacks that address. Statuses go to a blocking collection
        /// that tests wait on, and found MACs go to a plain list. The pair is written with dashes
        /// in lower case, yet the tests send 00:30:DE:00:00:11 and still expect 10.77.0.10.
        /// IsActivated is set before ActivateBootPServer is called.
        /// </summary>
        private static BootP StartServer(bool isBootP, IPAddress serverAddress, BlockingCollection<Status> statuses, List<BootPEventArgs> found)
        {
            // IsBootP picks the protocol. False gives the DHCP server used by the DHCP tests, and
            // true gives the BootP server that the BootP request is sent to.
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
                // True asks by DHCP, to match the server started with IsBootP false. A null
                // result, when no offer comes in time, turns through ?. into a failed equality
                // instead of an exception.
                Assert.Equal("10.77.0.10", controller.RequestAddress(true, server, TimeSpan.FromSeconds(5))?.ToString());

                var steps = new List<Status>();
                Status status;
                // Any Status above Ok counts as a step still in progress, so statuses are taken
                // until one not above Ok arrives. Each TryTake waits up to 30 seconds and fails
                // the test if nothing comes.
                do
                {
                    Assert.True(statuses.TryTake(out status, TimeSpan.FromSeconds(30)));
                    steps.Add(status);
                } while (status > Status.Ok);

                Assert.Equal(new[] { Status.WritingIpAddressToController, Status.SavingControllerParameters, Status.SettingIpAddressToStaticConfig,
                    Status.RestartingController, Status.ReconnectingToController, Status.Ok }, steps.ToArray());
                // IsReadyForStaticConfiguration marks a MAC that had a configured pair, so here it
                // goes with the handed-out address.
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
                // False sends a BootP request. ...:99 has no pair, so nothing answers within the 2
                // seconds and null comes back.
                Assert.Null(controller.RequestAddress(false, server, TimeSpan.FromSeconds(2)));
                bootP.IsActivated = false;
                // An unknown MAC is still reported through MacAddressFound, with Ip null and not
                // ready for static configuration.
                Assert.Contains(found, x => x.MacAddress == "00:30:DE:00:00:99" && x.Ip == null && !x.IsReadyForStaticConfiguration);
            }
        }

        [Fact]
        public void AMalformedPacketIsDroppedAndADiscoverWithAPadOptionIsAnswered()
        {
            var server = IPAddress.Parse("10.77.0.2");
            // Stays on, as above.
            StartServer(false, server, new BlockingCollection<Status>(), new List<BootPEventArgs>());
            // Port 68 is the DHCP client port, so the server's reply lands on this socket. With
            // the 5000 ms ReceiveTimeout, Receive throws instead of blocking forever.
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Any, 68)))
            {
                client.Client.ReceiveTimeout = 5000;
                // A message type option without a value, then a Discover whose options begin with a pad.
                foreach (var options in new[] { new byte[] { 53, 0 }, new byte[] { 0, 53, 1, 1 } })
                {
                    // Op 1 is a request, and htype 1 with hlen 6 describe a six-byte Ethernet
                    // address. Chaddr is the MAC paired in StartServer, so the well-formed
                    // Discover is offered 10.77.0.10.
                    var bytes = new Dhcpv4Packet { op = 1, htype = 1, hlen = 6, xid = new byte[] { 1, 2, 3, 4 }, chaddr = new byte[] { 0, 0x30, 0xde, 0, 0, 0x11 }, dhcpOptions = options }.buildPacket();
                    client.Send(bytes, bytes.Length, new IPEndPoint(server, 67));
                }
                IPEndPoint remote = null;
                var offer = new Dhcpv4Packet();
                Assert.True(offer.parsePacket(client.Receive(ref remote)));
                // Yiaddr holds the offered client address as four bytes.
                Assert.Equal("10.77.0.10", new IPAddress(offer.yiaddr).ToString());
            }
        }

        [Fact]
        public void ADhcpServerThatAnswersLateIsFound()
        {
            // Bound to the broadcast address, it hears the Discover beside the servers on 67 of the other tests.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Broadcast, 67)))
            using (var sender = new UdpClient())
            {
                // The fake server takes one Discover and answers 300 ms later with an Offer
                // (option 53 value 2). The Offer reuses the Discover's xid and chaddr and goes to
                // the sender's endpoint. The task isn't awaited, so a failure inside it shows only
                // as a false result.
                Task.Run(() =>
                {
                    IPEndPoint remote = null;
                    var discover = new Dhcpv4Packet();
                    discover.parsePacket(server.Receive(ref remote));
                    Thread.Sleep(300);
                    var offer = new Dhcpv4Packet { op = 2, htype = 1, hlen = 6, xid = discover.xid, chaddr = discover.chaddr, dhcpOptions = new byte[] { 53, 1, 2 } }.buildPacket();
                    sender.Send(offer, offer.Length, remote);
                });
                Assert.True(new DhcpTester().FindDhcpServer(IPAddress.Parse("10.77.0.3")));
            }
        }
    }
}
