/*
 * Maps a MAC address, given as raw bytes, to an IP address and confirms a requested address for
 * that MAC.
 */
namespace SydaRio.Communication.Dhcp
{
	using System.Net;

	public interface IHandler
	{
		IPAddress HandleDiscover(byte[] macAddress);

		bool HandleRequest(byte[] macAddress, IPAddress ipAddress);
	}
}
