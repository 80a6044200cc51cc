using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using SydaRio.ViewModels;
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
            Assert.Equal(new[] { "tmp/firmware_backup_settings", "{$DriveA}/PLC", "{$DriveA}/PLC/default.prg" }, all.Keys.OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal("", all["{$DriveA}/PLC"]);
            Assert.Equal("program", File.ReadAllText(all["{$DriveA}/PLC/default.prg"]));

            using (var stream = File.OpenRead(_zipPath))
            {
                var filtered = ZipFileHelper.ExtractZipFile(stream, x => x.EndsWith("settings"));
                Assert.Equal("settings", File.ReadAllText(filtered.Single(x => x.Key == "tmp/firmware_backup_settings").Value));
                foreach (var path in filtered.Values.Concat(all.Values).Where(x => x != ""))
                    File.Delete(path);
            }
        }
    }
}
