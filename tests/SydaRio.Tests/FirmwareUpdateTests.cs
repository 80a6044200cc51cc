using System;
using System.IO;
using Ionic.Zip;
using SydaRio.Data;
using SydaRio.FirmwareUpdate;
using Xunit;

namespace SydaRio.Tests
{
    /// <summary>The firmware update: update packages, the update sequence and the diagnostics (addresses 127.0.0.50-59).</summary>
    public class FirmwareUpdateTests
    {
        /// <summary>A .wup package (a zip with control.xml and an image) for a 750-8202 with hardware index 2-9.</summary>
        private static string CreatePackage()
        {
            var path = Path.Combine(Path.GetTempPath(), "fwu-" + Guid.NewGuid().ToString("N") + ".wup");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("control.xml",
                    "<ControlFile><FirmwareDescription Revision=\"03.11.02\" ReleaseIndex=\"23\" />" +
                    "<Device OrderNumber=\"750-8202\" MinHardwareIndex=\"2\" MaxHardwareIndex=\"9\" />" +
                    "<Upgrade MinVersion=\"03.00.00\" MaxVersion=\"03.11.01\" /><Downgrade MinVersion=\"03.11.03\" /></ControlFile>");
                zip.AddEntry("firmware.img", new byte[4096]);
                zip.Save(path);
            }
            return path;
        }

        [Fact]
        public void PackageIsAcceptedOnlyForTheControllersItNames()
        {
            using (var file = new FirmwareUpdateFile(CreatePackage()))
            {
                Assert.Equal("03.11.02", file.SoftwareRevision);
                Assert.Equal("23", file.SoftwareReleaseIndex);
                Assert.True(file.AllowsUpdate(new OrderNumber("750-8202"), new Version(3, 10, 8), 4));
                Assert.True(file.AllowsUpdate(new OrderNumber("750-8202"), new Version(3, 12, 0), 4));
                Assert.False(file.AllowsUpdate(new OrderNumber("750-8202"), new Version(3, 11, 2), 4));
                Assert.False(file.AllowsUpdate(new OrderNumber("750-8212"), new Version(3, 10, 8), 4));
                Assert.False(file.AllowsUpdate(new OrderNumber("750-8202"), new Version(3, 10, 8), 1));
            }
        }
    }
}
