// Stands for the update package class of the maker's firmware-update library
// (Oblerio.FirmwareUpdate.Series750.UpdatePackage). Called members only. A package (.wup) is, in its
// plainest form, a zip archive holding "control.xml" next to the firmware image(s):
//   <ControlFile>
//     <FirmwareDescription Revision="03.11.02" ReleaseIndex="23" />
//     <Device OrderNumber="750-8202" MinHardwareIndex="1" MaxHardwareIndex="99" />   (one per device type)
//     <Upgrade MinVersion="03.00.00" MaxVersion="03.11.01" />      (firmware versions it may upgrade)
//     <Downgrade MinVersion="03.11.03" MaxVersion="03.99.99" />    (firmware versions it may downgrade)
//   </ControlFile>
// Missing bounds are open; without an Upgrade or Downgrade element that direction is not allowed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage
{
    public class UpdatePackage : IDisposable
    {
        internal const string ControlFileName = "control.xml";

        private byte[] _content;

        public UpdatePackage()
        {
        }

        public UpdatePackage(string path)
        {
            using (var file = File.OpenRead(path))
                Load(file);
        }

        /// <summary>Reads the package; throws when it is no package or its control file is unreadable.</summary>
        public void Load(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                _content = copy.ToArray();
            }
            GetControlFileInfo();
        }

        public ControlFileInfo GetControlFileInfo()
        {
            if (_content == null)
                throw new InvalidOperationException("No update package loaded.");
            using (var zip = new ZipArchive(new MemoryStream(_content, false), ZipArchiveMode.Read))
            {
                var entry = zip.GetEntry(ControlFileName) ?? throw new InvalidDataException("The update package has no " + ControlFileName + ".");
                using (var s = entry.Open())
                    return new ControlFileInfo(XDocument.Load(s).Root);
            }
        }

        public bool AllowsUpgrade(string orderNo, string version, string hwIndex)
        {
            var info = GetControlFileInfo();
            return info.Fits(orderNo, hwIndex) && info.Upgrade != null && info.Upgrade.Contains(Version.Parse(version));
        }

        public bool AllowsDowngrade(string orderNo, string version, string hwIndex)
        {
            var info = GetControlFileInfo();
            return info.Fits(orderNo, hwIndex) && info.Downgrade != null && info.Downgrade.Contains(Version.Parse(version));
        }

        /// <summary>The files of the package (control file and images) as they are uploaded to the controller.</summary>
        internal IEnumerable<KeyValuePair<string, byte[]>> GetFiles()
        {
            using (var zip = new ZipArchive(new MemoryStream(_content, false), ZipArchiveMode.Read))
            {
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0).ToList())
                {
                    using (var s = entry.Open())
                    using (var copy = new MemoryStream())
                    {
                        s.CopyTo(copy);
                        yield return new KeyValuePair<string, byte[]>(entry.Name, copy.ToArray());
                    }
                }
            }
        }

        public void Dispose()
        {
            _content = null;
        }
    }

    public class ControlFileInfo
    {
        private readonly XElement _root;

        internal ControlFileInfo(XElement root)
        {
            _root = root;
            var description = root.Element("FirmwareDescription") ?? throw new InvalidDataException("The control file has no FirmwareDescription.");
            FirmwareDescription = new FirmwareDescription
            {
                Revision = (string)description.Attribute("Revision"),
                ReleaseIndex = (int)description.Attribute("ReleaseIndex"),
            };
            Upgrade = VersionRange.From(root.Element("Upgrade"));
            Downgrade = VersionRange.From(root.Element("Downgrade"));
        }

        public FirmwareDescription FirmwareDescription { get; }

        internal VersionRange Upgrade { get; }
        internal VersionRange Downgrade { get; }

        internal bool Fits(string orderNo, string hwIndex)
        {
            int index = int.Parse(hwIndex);
            return _root.Elements("Device").Any(d =>
                string.Equals((string)d.Attribute("OrderNumber"), orderNo, StringComparison.OrdinalIgnoreCase)
                && index >= ((int?)d.Attribute("MinHardwareIndex") ?? int.MinValue)
                && index <= ((int?)d.Attribute("MaxHardwareIndex") ?? int.MaxValue));
        }
    }

    public class FirmwareDescription
    {
        public string Revision { get; set; }
        public int ReleaseIndex { get; set; }
    }

    internal class VersionRange
    {
        public Version Min { get; set; }
        public Version Max { get; set; }

        public static VersionRange From(XElement element)
        {
            if (element == null)
                return null;
            var min = (string)element.Attribute("MinVersion");
            var max = (string)element.Attribute("MaxVersion");
            return new VersionRange { Min = min == null ? null : Version.Parse(min), Max = max == null ? null : Version.Parse(max) };
        }

        public bool Contains(Version version)
        {
            return (Min == null || Normalize(version) >= Normalize(Min)) && (Max == null || Normalize(version) <= Normalize(Max));
        }

        // "3.10.8" and "03.10.08.0" are the same firmware version.
        private static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }
    }
}
