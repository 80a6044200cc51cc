// The controller stand-in's side of BootP/DHCP: it asks for an address for its MAC, as a new
// controller does, and then answers at the address it was given.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ControllerStandIn
{
    public partial class StandInController
    {
        private const byte DhcpMessageType = 53, RequestedIpAddress = 50, ServerIdentifier = 54;

        /// <summary>
        /// Sends a BootP request, or a DHCP discover and request, for this controller's MAC to the
        /// server, moves to the address it gets and returns it; null when no answer comes.
        /// </summary>
        public IPAddress RequestAddress(bool dhcp, IPAddress server, TimeSpan timeout)
        {
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Any, 68)))
            {
                client.EnableBroadcast = true;
                client.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
                var target = new IPEndPoint(server, 67);
                byte[] xid = BitConverter.GetBytes(Environment.TickCount);
                byte[] reply;
                if (!dhcp)
                {
                    Send(client, target, xid, null);
                    reply = Receive(client, xid, null);
                }
                else
                {
                    Send(client, target, xid, new byte[] { DhcpMessageType, 1, 1 });
                    byte[] offer = Receive(client, xid, 2);
                    if (offer == null) return null;
                    byte[] offered = offer.Skip(16).Take(4).ToArray();
                    Send(client, target, xid, new byte[] { DhcpMessageType, 1, 3, RequestedIpAddress, 4 }.Concat(offered)
                        .Concat(new byte[] { ServerIdentifier, 4 }).Concat(server.GetAddressBytes()).ToArray());
                    reply = Receive(client, xid, 5);
                }
                if (reply == null) return null;

                var address = new IPAddress(reply.Skip(16).Take(4).ToArray());
                MoveTo(address);
                return address;
            }
        }

        /// <summary>
        /// Answers at another address from now on.
        /// </summary>
        public void MoveTo(IPAddress address)
        {
            Dispose();
            Address = address;
            Start();
        }

        private void Send(UdpClient client, IPEndPoint target, byte[] xid, byte[] options)
        {
            var packet = new byte[236];
            packet[0] = 1; // request
            packet[1] = 1; // Ethernet
            packet[2] = 6;
            Array.Copy(xid, 0, packet, 4, 4);
            packet[10] = 0x80; // broadcast reply
            byte[] mac = MacAddress.Split(':').Select(x => Convert.ToByte(x, 16)).ToArray();
            Array.Copy(mac, 0, packet, 28, 6);
            byte[] message = options == null
                ? packet.Concat(new byte[64]).ToArray()
                : packet.Concat(new byte[] { 99, 130, 83, 99 }).Concat(options).Concat(new byte[] { 255 }).ToArray();
            client.Send(message, message.Length, target);
        }

        /// <summary>
        /// The next reply with this transaction id (and, for DHCP, this message type); null on a
        /// time-out or a DHCP NAK.
        /// </summary>
        private static byte[] Receive(UdpClient client, byte[] xid, byte? messageType)
        {
            try
            {
                while (true)
                {
                    IPEndPoint remote = null;
                    byte[] data = client.Receive(ref remote);
                    if (data.Length < 236 || data[0] != 2 || !data.Skip(4).Take(4).SequenceEqual(xid)) continue;
                    if (messageType == null) return data;
                    byte? type = FindOption(data, DhcpMessageType);
                    if (type == 6) return null;
                    if (type == messageType) return data;
                }
            }
            catch (SocketException)
            {
                return null;
            }
        }

        private static byte? FindOption(byte[] data, byte code)
        {
            for (int i = 240; i + 1 < data.Length && data[i] != 255; i += data[i] == 0 ? 1 : data[i + 1] + 2)
            {
                if (data[i] == code) return data[i + 2];
            }
            return null;
        }
    }
}
