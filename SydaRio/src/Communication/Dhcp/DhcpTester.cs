/*
 * Checks whether a DHCP server answers on an interface: it binds UDP port 68 there, broadcasts a
 * Discover to port 67 with a fixed hardware address, and reports true if an Offer arrives within
 * about one second. A background task does the receiving while the calling thread sends and then
 * blocks on the result.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DhcpDotNet;

namespace SydaRio.Communication.Dhcp
{
    public class DhcpTester
    {
        public bool FindDhcpServer(IPAddress interfaceAddress)
        {
            var endpoint = new IPEndPoint(interfaceAddress, 68);

            // If port 68 cannot be bound, the SocketException reaches the caller.
            using var client = new UdpClient(endpoint);

            var packet = new Dhcpv4Packet {
                op = 1,
                htype = 1,
                hlen = 6, //MAC address length
                hops = 0,
                xid = BitConverter.GetBytes(Environment.TickCount),
                flags = new byte[] {128, 0}, //Require broadcast response
                chaddr = new byte[] {1, 2, 3, 4, 5, 6},
                dhcpOptions = new Dhcpv4Option
                              {
                                  optionId = Dhcpv4OptionIds.DhcpMessageType,
                                  optionLength = 1,
                                  optionValue = new byte[] {1},
                              }.buildDhcpOption()
            };

            var task = Task<bool>.Factory.StartNew(() => {

                var sw = new Stopwatch();
                sw.Start();

                var timeout = TimeSpan.FromSeconds(1);
                Task<UdpReceiveResult> pending = null;

                // Ten 100 ms waits fit the limit, and the time is only checked between them, so
                // the call can last about 1.1 s.
                while (sw.Elapsed < timeout)
                {
                    var t = pending = pending ?? client.ReceiveAsync();
                    var recvPacket = new Dhcpv4Packet();
                    // A receive that does not finish in 100 ms is waited for again in the next
                    // round, so the one-second limit is checked often.
                    if(t.Wait(TimeSpan.FromMilliseconds(100)))
                    {
                        pending = null;
                        if (recvPacket.parsePacket(t.Result.Buffer))
                        {
                            var parser = new Dhcpv4Option();
                            // Any packet whose message type is 2 (Offer) counts, whatever its
                            // transaction id.
                            if (parser.parseDhcpOptions(recvPacket.dhcpOptions).Any(x => x.optionId == Dhcpv4OptionIds.DhcpMessageType
                                && x.optionLength == 1 && x.optionValue[0] == 2))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            });


            var bytes = packet.buildPacket();
            client.Send(bytes, bytes.Length, "255.255.255.255", 67);

            // Blocks until the task ends; the using declaration disposes the client only after
            // that.
            return task.Result;
        }
    }
}
