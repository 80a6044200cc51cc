using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using SydaRio.ViewModels;
using SydaRio.Workflow;
using Xunit;

namespace SydaRio.Tests
{
    public class WizardTests : IDisposable
    {
        private readonly string _zipPath = Path.Combine(Path.GetTempPath(), "WizardTests-" + Guid.NewGuid() + ".zip");

        public void Dispose()
        {
            File.Delete(_zipPath);
        }

        /// <summary>
        /// A backup archive as the restore page and the sequences read it: the target-system
        /// comment, files extracted to temporary files, folders with an empty value, and a filter.
        /// </summary>
        [Fact]
        public void BackupArchiveIsReadForRestore()
        {
            using (var zip = new ZipFile())
            {
                zip.Comment = "750-8202;03.01.07(13)";
                zip.AddDirectoryByName("{$DriveA}/PLC");
                zip.AddEntry("{$DriveA}/PLC/default.prg", "program");
                zip.AddEntry("tmp/firmware_backup_settings", "settings");
                zip.Save(_zipPath);
            }

            Assert.Equal("750-8202;03.01.07(13)", ZipFileHelper.ExtractComment(_zipPath));

            var all = ZipFileHelper.ExtractZipFile(_zipPath);
            Assert.Equal(new[] { "A:/PLC", "A:/PLC/default.prg", "tmp/firmware_backup_settings" }, all.Keys.OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal("", all["A:/PLC"]);
            Assert.Equal("program", File.ReadAllText(all["A:/PLC/default.prg"]));

            using (var stream = File.OpenRead(_zipPath))
            {
                var filtered = ZipFileHelper.ExtractZipFile(stream, x => x.EndsWith("settings"));
                Assert.Equal("settings", File.ReadAllText(filtered.Single(x => x.Key == "tmp/firmware_backup_settings").Value));
                foreach (var path in filtered.Values.Concat(all.Values).Where(x => x != ""))
                    File.Delete(path);
            }
        }
        /// <summary>
        /// Keys reserved on the licence-keys page: one per controller and article, null returns the
        /// article to automatic assignment, and nothing is reserved while the page is switched off.
        /// </summary>
        [Fact]
        public void LicenseKeysAreReservedPerController()
        {
            var selection = new LicenseKeySelection { IsSelectLicenseKeysEnabled = true };
            selection.Set("127.0.0.1", "2759-0101", "KEY-A");
            selection.Set("127.0.0.1", "2759-0101", "KEY-B");
            selection.Set("127.0.0.2", "2759-0101", "KEY-C");
            selection.Set("127.0.0.2", "2759-0202", "KEY-D");
            selection.Set("127.0.0.2", "2759-0202", null);

            Assert.Equal("KEY-B", selection.Get("127.0.0.1", "2759-0101"));
            Assert.Null(selection.Get("127.0.0.2", "2759-0202"));
            Assert.Equal(new[] { "KEY-C" }, selection.GetKeysReservedForController("127.0.0.2"));
            Assert.Equal(new[] { "KEY-B" }, selection.GetKeysReservedForControllerOtherThan("127.0.0.2"));

            selection.IsSelectLicenseKeysEnabled = false;
            Assert.Empty(selection.GetKeysReservedForController("127.0.0.1"));
        }
    }
}
