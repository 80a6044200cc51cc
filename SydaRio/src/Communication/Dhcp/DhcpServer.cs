/*
 * Runs a small DHCP server on one local interface: Start binds UDP port 67 and loops on a
 * background task, passing each parsed packet to Handle, which dispatches on the message type.
 * Discover and Request ask the injected handler for an address or a yes/no, and SendAssignment
 * broadcasts the Offer, Ack or Nak. The token, client and task fields are shared by Start, the
 * loop and Stop, and Stop expects Start to have run.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DhcpDotNet;

namespace SydaRio.Communication.Dhcp
{
    public class DhcpServer
    {
        private readonly IPAddress _interfaceAddress;
        private readonly IPAddress _subnetMask;
        private readonly IHandler _handler;

        /// <summary>
        /// The interface address is both the bind address and the server identifier sent in every
        /// reply.
        /// </summary>
        public DhcpServer(IPAddress interfaceAddress, IPAddress subnetMask, IHandler handler)
        {
            _interfaceAddress = interfaceAddress;
            _subnetMask = subnetMask;
            _handler = handler;
        }

        public void Start()
        {
            // A running loop still holds the client, so a second call is ignored until the
            // continuation clears it.
            if (_client != null) return;

            _token = new CancellationTokenSource();
            _client = new UdpClient(new IPEndPoint(_interfaceAddress, 67));
            _client.EnableBroadcast = true;

            // _task holds the continuation, so waiting on it also waits until the socket is
            // disposed.
            _task = Task.Factory.StartNew(() =>
            {
                while (!_token.IsCancellationRequested)
                {
                    var t = _client.ReceiveAsync();
                    try {
                        // Cancelling the token makes Wait throw, and that or a socket error ends
                        // the loop rather than retrying; a packet that fails to be handled is dropped.
                        t.Wait(_token.Token);
                        var recvPacket = new Dhcpv4Packet();
                        if (recvPacket.parsePacket(t.Result.Buffer))
                        {
                            Handle(recvPacket, t.Result.RemoteEndPoint);
                        }
                    } catch (Exception) {
                        if (t.Status != TaskStatus.RanToCompletion) break;
                    }
                }
            }).ContinueWith(result =>
                            {
                                _client.Dispose();
                                _client = null;
                            });
        }

        /// <summary>
        /// Only the first byte of the first message-type option is read; a packet without that
        /// option is ignored, as is any unlisted type such as Decline.
        /// </summary>
        private void Handle(Dhcpv4Packet packet, IPEndPoint remoteEndPoint)
        {
            var parser = new Dhcpv4Option();

            var option = parser.parseDhcpOptions(packet.dhcpOptions).FirstOrDefault(x => x.optionId == Dhcpv4OptionIds.DhcpMessageType);
            if (option is null) return;

            switch ((DhcpMessageType)option.optionValue[0])
            {
                case DhcpMessageType.Discover:
                    OnDiscover(packet, remoteEndPoint);
                    break;
                case DhcpMessageType.Request:
                    OnRequest(packet, remoteEndPoint);
                    break;

                case DhcpMessageType.Offer:
                case DhcpMessageType.Ack:
                case DhcpMessageType.Nak:
                    OnOtherDhcpServerFound();
                    break;
            }
        }

        private void OnDiscover(Dhcpv4Packet packet, IPEndPoint remoteEndPoint)
        {
            // A null from the handler leaves the client unanswered.
            var assignedAddress = _handler.HandleDiscover(packet.chaddr);
            if (assignedAddress != null) Offer(assignedAddress, packet);
        }

        /// <summary>
        /// Callers pass one or four bytes, which fits the one-byte length field.
        /// </summary>
        private byte[] AddOptionBytes(Dhcpv4OptionIds id, byte[] bytes)
        {
            return new Dhcpv4Option
            {
                optionId = id,
                optionLength = (byte)bytes.Length,
                optionValue = bytes
            }.buildDhcpOption();
        }

        private byte[] AddOption(Dhcpv4OptionIds id, byte value)
        {
            return AddOptionBytes(id, new[] { value });
        }

        private void OnRequest(Dhcpv4Packet packet, IPEndPoint remoteEndPoint)
        {
            var macAddress = packet.chaddr;

            //Check if requested IP is same as preassigned

            var parser = new Dhcpv4Option();

            // Only a Request carrying the requested-address option gets an answer; the handler
            // picks Ack or Nak for that address and MAC.
            var option = parser.parseDhcpOptions(packet.dhcpOptions).FirstOrDefault(x => x.optionId == Dhcpv4OptionIds.RequestedIpAddress);
            if (option is {})
            {
                var requestedAddress = new IPAddress(option.optionValue);

                if (_handler.HandleRequest(macAddress, requestedAddress))
                {
                    SendAck(requestedAddress, packet);
                }
                else SendNak(requestedAddress, packet);
            }
        }

        private static readonly TimeSpan LeaseTime = TimeSpan.FromMinutes(10);
        /// <summary>
        /// The lease goes out big-endian: 10 minutes is 600 seconds, sent as 0,0,2,88; on a
        /// little-endian machine GetBytes yields 88,2,0,0, hence the Reverse.
        /// </summary>
        private static readonly byte[] LeaseTimeBytes = BitConverter.IsLittleEndian ? BitConverter.GetBytes((uint) LeaseTime.TotalSeconds).Reverse().ToArray() : BitConverter.GetBytes((uint) LeaseTime.TotalSeconds);

        private void SendAck(IPAddress ip, Dhcpv4Packet requestPacket)
        {
            SendAssignment(ip, requestPacket, DhcpMessageType.Ack);
        }

        private void SendNak(IPAddress ip, Dhcpv4Packet requestPacket)
        {
            SendAssignment(ip, requestPacket, DhcpMessageType.Nak);
        }

        private void Offer(IPAddress ip, Dhcpv4Packet discoverPacket)
        {
            SendAssignment(ip, discoverPacket, DhcpMessageType.Offer);
        }

        private enum DhcpMessageType: byte
        {
            Discover = 1,
            Offer = 2,
            Request = 3,
            Decline = 4,
            Ack = 5,
            Nak = 6,
        }

        private void SendAssignment(IPAddress ip, Dhcpv4Packet sourcePacket, DhcpMessageType messageType)
        {
            // op 2 marks a reply, and htype 1 with hlen 6 marks an Ethernet MAC; xid and chaddr
            // are copied so the client can match the reply, and 128 sets the broadcast flag bit.
            var reply = new Dhcpv4Packet
            {
                op = 2,
                htype = 1,
                hlen = 6,
                hops = 0,
                xid = sourcePacket.xid,
                flags = new byte[] {128, 0},
                yiaddr = ip.GetAddressBytes(),
                chaddr = sourcePacket.chaddr,
                dhcpOptions = AddOption(Dhcpv4OptionIds.DhcpMessageType, (byte)messageType)
                    .Concat(AddOptionBytes(Dhcpv4OptionIds.Subnetmask, _subnetMask.GetAddressBytes()))
                    .Concat(AddOptionBytes(Dhcpv4OptionIds.ServerIdentifier, _interfaceAddress.GetAddressBytes()))
                    .Concat(AddOptionBytes(Dhcpv4OptionIds.IpAddressLeaseTime, LeaseTimeBytes))
                    .ToArray()
            };

            var bytes = reply.buildPacket();

            // The reply is broadcast to client port 68, since the client may not yet have an
            // address.
            _client.SendAsync(bytes, bytes.Length, "255.255.255.255", 68);
        }

        private void OnOtherDhcpServerFound()
        {
        }

        /// <summary>
        /// Cancelling makes the loop's pending Wait throw; between 100 ms waits, a
        /// Background-priority Invoke lets the current thread's dispatcher run queued work.
        /// </summary>
        public void Stop()
        {
            _token.Cancel();
            while (!_task.Wait(100))
            {
                Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background);
            }
            _token.Dispose();
        }

        private CancellationTokenSource _token;
        /// <summary>
        /// Null while no loop runs; the loop's continuation disposes and clears it.
        /// </summary>
        private UdpClient _client;
        private Task _task;
    }
}
