using System;
using System.Linq;

namespace DhcpDotNet
{
    /// <summary>
    /// A BOOTP/DHCP message (RFC 951, RFC 2131): the fixed 236-byte header, then, for DHCP, the
    /// magic cookie 99.130.83.99 and the options.
    /// </summary>
    public class Dhcpv4Packet
    {
        private const int HeaderLength = 236;
        private static readonly byte[] MagicCookie = { 99, 130, 83, 99 };

        public byte op { get; set; } // 1 request, 2 reply
        public byte htype { get; set; }
        public byte hlen { get; set; }
        public byte hops { get; set; }
        public byte[] xid { get; set; } = new byte[4];
        public byte[] secs { get; set; } = new byte[2];
        public byte[] flags { get; set; } = new byte[2];
        public byte[] ciaddr { get; set; } = new byte[4];
        public byte[] yiaddr { get; set; } = new byte[4];
        public byte[] siaddr { get; set; } = new byte[4];
        public byte[] giaddr { get; set; } = new byte[4];
        /// <summary>The client's hardware address, hlen bytes long.</summary>
        public byte[] chaddr { get; set; } = new byte[0];
        public byte[] sname { get; set; } = new byte[64];
        public byte[] file { get; set; } = new byte[128];
        /// <summary>The options after the magic cookie, empty for a plain BOOTP message.</summary>
        public byte[] dhcpOptions { get; set; } = new byte[0];

        /// <summary>
        /// Reads a received message; false when it is shorter than the header.
        /// </summary>
        public bool parsePacket(byte[] data)
        {
            if (data == null || data.Length < HeaderLength) return false;

            op = data[0];
            htype = data[1];
            hlen = data[2];
            hops = data[3];
            xid = data.Skip(4).Take(4).ToArray();
            secs = data.Skip(8).Take(2).ToArray();
            flags = data.Skip(10).Take(2).ToArray();
            ciaddr = data.Skip(12).Take(4).ToArray();
            yiaddr = data.Skip(16).Take(4).ToArray();
            siaddr = data.Skip(20).Take(4).ToArray();
            giaddr = data.Skip(24).Take(4).ToArray();
            chaddr = data.Skip(28).Take(Math.Min((int)hlen, 16)).ToArray();
            sname = data.Skip(44).Take(64).ToArray();
            file = data.Skip(108).Take(128).ToArray();
            dhcpOptions = data.Length >= HeaderLength + 4 && data.Skip(HeaderLength).Take(4).SequenceEqual(MagicCookie)
                ? data.Skip(HeaderLength + 4).ToArray()
                : new byte[0];
            return true;
        }

        /// <summary>
        /// Writes the message; the options, when there are any, follow the magic cookie and end
        /// with option 255.
        /// </summary>
        public byte[] buildPacket()
        {
            var data = new byte[HeaderLength];
            data[0] = op;
            data[1] = htype;
            data[2] = hlen;
            data[3] = hops;
            Put(data, 4, xid, 4);
            Put(data, 8, secs, 2);
            Put(data, 10, flags, 2);
            Put(data, 12, ciaddr, 4);
            Put(data, 16, yiaddr, 4);
            Put(data, 20, siaddr, 4);
            Put(data, 24, giaddr, 4);
            Put(data, 28, chaddr, 16);
            Put(data, 44, sname, 64);
            Put(data, 108, file, 128);

            if (dhcpOptions == null || dhcpOptions.Length == 0)
            {
                // A BOOTP message carries a vendor area of 64 bytes.
                return data.Concat(new byte[64]).ToArray();
            }
            var options = dhcpOptions.Last() == (byte)Dhcpv4OptionIds.End ? dhcpOptions : dhcpOptions.Concat(new[] { (byte)Dhcpv4OptionIds.End });
            return data.Concat(MagicCookie).Concat(options).ToArray();
        }

        private static void Put(byte[] data, int offset, byte[] value, int length)
        {
            if (value != null) Array.Copy(value, 0, data, offset, Math.Min(value.Length, length));
        }
    }
}
