/*
 * Answers BootP or DHCP address requests from controllers whose MAC address has a configured IP,
 * then configures each answered controller over WBC in the background. ActivateBootPServer starts
 * one of two paths, chosen by IsBootP and SelectedIp, which must be set first: a raw UDP listener
 * on port 67, or a DhcpServer that is given this object as its handler. Both paths look up the MAC
 * in FixedBootpPairs under _pairsLock, and a match leads to StartConfiguration. Unknown MACs are
 * reported through MacAddressFound. Each configuration step and its final result are reported
 * through BootpProcessChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DhcpDotNet;
using SydaRio.Communication.Dhcp;

namespace SydaRio.Communication
{
	/// <summary>
	/// Gives IP addresses to controllers that ask for one by BootP or by DHCP, from MAC-to-IP
	/// pairs, then makes each address the controller's own over WBC: written, saved, switched to
	/// the static configuration and restarted.
	/// </summary>
	public class BootP : INotifyPropertyChanged, IHandler
	{
		/// <summary>
		/// Limits how long ConfigureController keeps polling for the controller after the restart.
		/// </summary>
		private static readonly TimeSpan ReconnectTimeout = TimeSpan.FromSeconds(120);

		/// <summary>
		/// Guards FixedBootpPairs, because the receive task and DHCP callbacks read it while the
		/// pair methods change it.
		/// </summary>
		private readonly object _pairsLock = new object();
		private bool _isActivated;
		private DhcpServer _dhcpServer;
		/// <summary>
		/// Compared in the receive loop's catch block to tell a deliberate close from a real error.
		/// </summary>
		private UdpClient _bootPClient;

		public BootP()
		{
			// Null when no interface is up, and ActivateBootPServer then refuses to start.
			SelectedIp = AvailableIpAddresses.FirstOrDefault();
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler<BootPEventArgs> MacAddressFound;
		public event EventHandler<BootPProcessEventArgs> BootpProcessChanged;
		public event EventHandler<MessageEventArgs> MessageRequired;

		/// <summary>
		/// The IPv4 addresses of this machine's working network interfaces.
		/// </summary>
		public static IEnumerable<BootPIpInterfaceEntry> AvailableIpAddresses
		{
			get
			{
				// Builds a new list on each call; each entry carries the interface's first IPv4
				// gateway, or null if it has none.
				return NetworkInterface.GetAllNetworkInterfaces()
					.Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					.SelectMany(x => x.GetIPProperties().UnicastAddresses
						.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
						.Select(a => new BootPIpInterfaceEntry(a.Address, a.IPv4Mask,
							x.GetIPProperties().GatewayAddresses.Select(g => g.Address).FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork))))
					.ToList();
			}
		}

		/// <summary>
		/// Switching off also stops a running server.
		/// </summary>
		public bool IsActivated
		{
			get { return _isActivated; }
			set
			{
				// Setting true only stores the flag; the server starts only through
				// ActivateBootPServer.
				if (_isActivated == value) return;
				_isActivated = value;
				if (!value) DeactivateBootPServer();
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsActivated"));
			}
		}

		/// <summary>
		/// BootP rather than DHCP.
		/// </summary>
		public bool IsBootP { get; set; } = true;

		public string TypeString
		{
			get { return IsBootP ? "BootP" : "DHCP"; }
		}

		/// <summary>
		/// The interface the server listens on; its mask and gateway go to the controllers.
		/// </summary>
		public BootPIpInterfaceEntry SelectedIp { get; set; }

		/// <summary>
		/// MAC address ("00:30:DE:01:02:03") to IP address.
		/// </summary>
		public Dictionary<string, string> FixedBootpPairs { get; } = new Dictionary<string, string>();

		public void AddPairToDictionary(string mac, string ip)
		{
			lock (_pairsLock)
			{
				// Normalizes the key so it matches lookups built from packet bytes:
				// "00-30-de-01-02-03" and "0030DE010203" both become "00:30:DE:01:02:03". A
				// repeated MAC replaces the earlier IP.
				FixedBootpPairs[FormatMac(ParseMac(mac))] = ip;
			}
		}

		public void ClearAddresses()
		{
			lock (_pairsLock)
			{
				FixedBootpPairs.Clear();
			}
		}

		public void ActivateBootPServer()
		{
			if (SelectedIp == null)
			{
				throw new InvalidOperationException("No network interface");
			}
			if (IsBootP)
			{
				// Broadcast must be enabled because replies go to 255.255.255.255. The receive
				// loop runs on the thread pool.
				_bootPClient = new UdpClient(new IPEndPoint(SelectedIp.IPAddress, 67)) { EnableBroadcast = true };
				Task.Run(() => ReceiveBootPRequests(_bootPClient));
			}
			else
			{
				// This object is passed as the handler, so DHCP traffic reaches HandleDiscover and
				// HandleRequest.
				_dhcpServer = new DhcpServer(SelectedIp.IPAddress, SelectedIp.SubnetMask, this);
				_dhcpServer.Start();
			}
		}

		public void DeactivateBootPServer()
		{
			// The field is cleared before Close, so the closing receive loop sees a different
			// client and raises no message.
			var client = _bootPClient;
			_bootPClient = null;
			client?.Close();
			_dhcpServer?.Stop();
			_dhcpServer = null;
		}

		public IPAddress HandleDiscover(byte[] macAddress)
		{
			return FindAddress(FormatMac(macAddress));
		}

		/// <summary>
		/// A MAC with no pair returns false. If the requested address differs from the configured
		/// one, the result is false with a CannotAssign status; for example, configured .10 but
		/// requested .20. Only a match starts configuration.
		/// </summary>
		public bool HandleRequest(byte[] macAddress, IPAddress ipAddress)
		{
			string mac = FormatMac(macAddress);
			IPAddress address = FindAddress(mac);
			if (address == null) return false;
			if (!address.Equals(ipAddress))
			{
				OnBootpProcessChanged(mac, Status.CannotAssignIpAddressViaBootP);
				return false;
			}
			StartConfiguration(mac, address);
			return true;
		}

		private void ReceiveBootPRequests(UdpClient client)
		{
			try
			{
				while (true)
				{
					IPEndPoint remote = null;
					var request = new Dhcpv4Packet();
					// Requests carrying DHCP options belong to a DHCP server.
					if (!request.parsePacket(client.Receive(ref remote)) || request.op != 1 || request.dhcpOptions.Length > 0) continue;

					string mac = FormatMac(request.chaddr);
					IPAddress address = FindAddress(mac);
					if (address == null) continue;

					// The reply copies xid, flags and chaddr so the client can match it to its
					// request. yiaddr holds the assigned address and siaddr this server's address.
					var reply = new Dhcpv4Packet
					{
						op = 2,
						htype = request.htype,
						hlen = request.hlen,
						xid = request.xid,
						flags = request.flags,
						yiaddr = address.GetAddressBytes(),
						siaddr = SelectedIp.IPAddress.GetAddressBytes(),
						chaddr = request.chaddr
					};
					var bytes = reply.buildPacket();
					// The reply is broadcast to client port 68 because the client has no address
					// yet.
					client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Broadcast, 68));
					// Each answered request starts its own configuration run, so a client that
					// asks again is configured again.
					StartConfiguration(mac, address);
				}
			}
			catch (Exception e)
			{
				// Closing the socket on deactivation ends the loop too; only other errors are told.
				if (client == _bootPClient)
				{
					MessageRequired?.Invoke(this, new MessageEventArgs(e.Message));
				}
			}
		}

		/// <summary>
		/// The configured address for this MAC; an unknown MAC is reported and gets none.
		/// </summary>
		private IPAddress FindAddress(string mac)
		{
			string ip;
			lock (_pairsLock)
			{
				FixedBootpPairs.TryGetValue(mac, out ip);
			}
			IPAddress address;
			// A stored IP that cannot be parsed is reported like an unknown MAC, with a null Ip.
			if (ip == null || !IPAddress.TryParse(ip, out address))
			{
				MacAddressFound?.Invoke(this, new BootPEventArgs(mac, null, false));
				return null;
			}
			return address;
		}

		private void StartConfiguration(string mac, IPAddress address)
		{
			MacAddressFound?.Invoke(this, new BootPEventArgs(mac, address.ToString(), true));
			// Runs on a task so the receive loop or DHCP callback returns at once; the returned
			// Status becomes the final progress event.
			Task.Run(() => OnBootpProcessChanged(mac, ConfigureController(mac, address.ToString())));
		}

		/// <summary>
		/// Makes the assigned address the controller's own and reports each step.
		/// </summary>
		private Status ConfigureController(string mac, string ip)
		{
			OnBootpProcessChanged(mac, Status.WritingIpAddressToController);
			// The controller takes its address once the reply has reached it.
			Thread.Sleep(TimeSpan.FromSeconds(2));
			WBCComm wbc;
			try
			{
				// A failure while connecting is reported as ConnectionError.
				wbc = new WBCComm("TCPIP", ip, false, true);
			}
			catch (Exception)
			{
				return Status.ConnectionError;
			}
			using (wbc)
			{
				// Each step runs only if the previous one succeeded, and the first failure returns
				// its status. Mask and gateway come from the selected interface and may be null.
				if (!wbc.WriteIpAddress(0, ip, SelectedIp.SubnetMask?.ToString(), SelectedIp.Gateway?.ToString()))
				{
					return Status.CannotWriteIpAddress;
				}
				OnBootpProcessChanged(mac, Status.SavingControllerParameters);
				if (!wbc.SaveParameter())
				{
					return Status.CannotSaveParameter;
				}
				OnBootpProcessChanged(mac, Status.SettingIpAddressToStaticConfig);
				if (!wbc.UseIpAddressFromStaticConfig(0))
				{
					return Status.CannotUseIpFromStaticConfig;
				}
				OnBootpProcessChanged(mac, Status.RestartingController);
				if (!wbc.RestartController())
				{
					return Status.CannotRestartController;
				}
				OnBootpProcessChanged(mac, Status.ReconnectingToController);
				var watch = System.Diagnostics.Stopwatch.StartNew();
				// Polls once a second; a controller that answers after 30 s gives Ok, and one that
				// is still silent after 120 s gives ConnectionError.
				while (!wbc.CheckConnection(ip))
				{
					if (watch.Elapsed > ReconnectTimeout)
					{
						return Status.ConnectionError;
					}
					Thread.Sleep(1000);
				}
				return Status.Ok;
			}
		}

		private void OnBootpProcessChanged(string mac, Status status)
		{
			BootpProcessChanged?.Invoke(this, new BootPProcessEventArgs(mac, status));
		}

		private static byte[] ParseMac(string mac)
		{
			string hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
			// Keeps only hex digits and reads them in pairs, so 12 digits give 6 bytes; an odd
			// trailing digit is dropped.
			return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
		}

		private static string FormatMac(byte[] mac)
		{
			// "X2" gives two upper-case digits per byte, so keys compare equal whatever case the
			// input used.
			return string.Join(":", mac.Select(x => x.ToString("X2")));
		}
	}

	/// <summary>
	/// A local interface address the server can listen on, as the menu shows it.
	/// </summary>
	public class BootPIpInterfaceEntry
	{
		public BootPIpInterfaceEntry(IPAddress ipAddress, IPAddress subnetMask, IPAddress gateway)
		{
			IPAddress = ipAddress;
			SubnetMask = subnetMask;
			Gateway = gateway;
		}

		public IPAddress IPAddress { get; private set; }
		public IPAddress SubnetMask { get; private set; }
		public IPAddress Gateway { get; private set; }

		public override string ToString()
		{
			// Shows only the address, as the interface menu lists it.
			return IPAddress.ToString();
		}
	}

	/// <summary>
	/// A known MAC gives an Ip and true; an unknown MAC gives a null Ip and false.
	/// </summary>
	public class BootPEventArgs : EventArgs
	{
		public BootPEventArgs(string macAddress, string ip, bool isReadyForStaticConfiguration)
		{
			MacAddress = macAddress;
			Ip = ip;
			IsReadyForStaticConfiguration = isReadyForStaticConfiguration;
		}

		public string MacAddress { get; private set; }
		public string Ip { get; private set; }
		public bool IsReadyForStaticConfiguration { get; private set; }
	}

	/// <summary>
	/// Carries either a step that has started or the final result of a configuration run.
	/// </summary>
	public class BootPProcessEventArgs : EventArgs
	{
		public BootPProcessEventArgs(string mac, Status status)
		{
			Mac = mac;
			Status = status;
		}

		public string Mac { get; private set; }
		public Status Status { get; private set; }
	}
}
