namespace DhcpDotNet
{
    /// <summary>
    /// DHCP option codes (RFC 2132) that the server and the tester read and write.
    /// </summary>
    public enum Dhcpv4OptionIds : byte
    {
        Pad = 0,
        Subnetmask = 1,
        Router = 3,
        RequestedIpAddress = 50,
        IpAddressLeaseTime = 51,
        DhcpMessageType = 53,
        ServerIdentifier = 54,
        End = 255
    }
}
