using System;
using System.Linq;
using SydaRio.Communication;
using SydaRio.ConfigurationFile;
using SydaRio.Data;
using SydaRio.Workflow;

namespace SydaRio.ViewModels
{
	/// <summary>
	/// Checks a controller against the Limitations section of the configuration: IP address
	/// pattern (as typed on the controller page), MAC address, controller type and firmware
	/// version. An empty entry limits nothing.
	/// </summary>
	public class ControllerLimitations
	{
		[Flags]
		public enum Errors
		{
			None = 0,
			IpAddressInvalid = 0x01,
			IpAddressMismatch = 0x02,
			MacAddressMismatch = 0x04,
			TypeMismatch = 0x08,
			FirmwareMismatch = 0x10
		}

		public ControllerLimitations(WorkflowData data, IControllerInformation information)
			: this(data.Package?.Configuration?.LimitationsSection, information)
		{
		}

		public ControllerLimitations(LimitationsSection limitations, IControllerInformation information)
		{
			Limitations = limitations;
			Information = information;
		}

		public LimitationsSection Limitations { get; private set; }

		public IControllerInformation Information { get; private set; }

		/// <summary>
		/// What the last MatchesLimitations found.
		/// </summary>
		public Errors ValidationStatus { get; private set; }

		/// <summary>
		/// The controller was identified as one of the known series.
		/// </summary>
		public bool IsControllerSeriesSupported()
		{
			return Information != null && Information.Identification != null && Information.BaseSeries != BaseSeries.Unknown;
		}

		public bool MatchesLimitations()
		{
			var errors = Errors.None;
			if (!string.IsNullOrEmpty(Limitations?.IpAddress))
			{
				EthernetEntry entry = null;
				try
				{
					entry = new EthernetEntry(Limitations.IpAddress);
				}
				catch (FormatException)
				{
					errors |= Errors.IpAddressInvalid;
				}
				if (entry != null && !MatchesAddress(entry, Information.Communication.Address))
				{
					errors |= Errors.IpAddressMismatch;
				}
			}
			if (!string.IsNullOrEmpty(Limitations?.MacAddress) && NormalizeMac(Limitations.MacAddress) != NormalizeMac(Information.Identification?.MacAddress))
			{
				errors |= Errors.MacAddressMismatch;
			}
			if (!MatchesType())
			{
				errors |= Errors.TypeMismatch;
			}
			if (!string.IsNullOrEmpty(Limitations?.FirmwareVersion)
				&& !(Information.Identification?.SoftwareVersion ?? "").StartsWith(Limitations.FirmwareVersion.Trim(), StringComparison.OrdinalIgnoreCase))
			{
				errors |= Errors.FirmwareMismatch;
			}
			ValidationStatus = errors;
			return errors == Errors.None;
		}

		/// <summary>
		/// The controller's order number is the configured one (a configured derivative must match too).
		/// </summary>
		public bool MatchesType()
		{
			return string.IsNullOrEmpty(Limitations?.ControllerType)
				|| (Information.Identification?.OrderNumber != null && new OrderNumber(Limitations.ControllerType).AlmostEquals(Information.Identification.OrderNumber));
		}

		/// <summary>
		/// Whether each of the address's four numbers is one the pattern's segment stands for.
		/// </summary>
		private static bool MatchesAddress(EthernetEntry entry, string address)
		{
			var segments = entry.IpAddress.Split('.');
			var values = (address ?? "").Split('.');
			return values.Length == segments.Length
				&& segments.Zip(values, (segment, value) => entry.GetMatchingAddresses(segment).Contains(value)).All(x => x);
		}

		private static string NormalizeMac(string mac)
		{
			return new string((mac ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
		}
	}
}
