using System;
using System.Text.RegularExpressions;

namespace SydaRio.ViewModels.Sequences
{
	/// <summary>
	/// A firmware version such as "03.01.07(13)": version numbers and the firmware index in
	/// brackets. Two versions are equal when their numbers are, and their indexes where both
	/// name one.
	/// </summary>
	public class FirmwareVersion : IEquatable<FirmwareVersion>
	{
		private static readonly Regex _versionRegex = new Regex(@"([0-9]+)\.([0-9]+)\.([0-9]+)(\(([0-9]+)\))?");

		private FirmwareVersion(Version version, int? index)
		{
			Version = version;
			Index = index;
		}

		public Version Version { get; private set; }

		public int? Index { get; private set; }

		/// <summary>
		/// Null when the text holds no version.
		/// </summary>
		public static FirmwareVersion AsFirmwareVersion(string text)
		{
			var match = _versionRegex.Match(text ?? "");
			if (!match.Success)
				return null;
			return new FirmwareVersion(
				new Version(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value)),
				match.Groups[5].Success ? int.Parse(match.Groups[5].Value) : (int?)null);
		}

		public bool Equals(FirmwareVersion other)
		{
			return !ReferenceEquals(other, null) && Version == other.Version && (!Index.HasValue || !other.Index.HasValue || Index == other.Index);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as FirmwareVersion);
		}

		public override int GetHashCode()
		{
			return Version.GetHashCode();
		}

		public static bool operator ==(FirmwareVersion a, FirmwareVersion b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(FirmwareVersion a, FirmwareVersion b)
		{
			return !(a == b);
		}
	}
}
