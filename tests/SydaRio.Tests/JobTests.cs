using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ControllerStandIn;
using SydaRio.Communication;
using SydaRio.Communication.Ftp;
using SydaRio.Data;
using SydaRio.ViewModels.Dialogs;
using SydaRio.ViewModels;
using SydaRio.ViewModels.FileSystem;
using Xunit;

namespace SydaRio.Tests
{
    /// <summary>
    /// The file and command jobs, at the Controller calls each sequence makes, in the sequence's
    /// order, against controller stand-ins on 127.0.0.80-99 (the sequences hold WPF-bound view
    /// models, which Mono can't load).
    /// </summary>
    public class JobTests
    {
        internal class TestLoginHandler : ILoginHandler
        {
            private readonly Credentials _credentials;
            private bool _invalidated;

            public TestLoginHandler(string user, string password)
            {
                _credentials = new Credentials(user, password);
            }

            public Credentials GetCredentials(CredentialType type, string controllerString, LoginType loginType) => _invalidated ? null : _credentials;
            public void Invalidate(CredentialType type) => _invalidated = true;
            public void PushCredentials(CredentialType type, Credentials credentials, string controllerString) { }
            public void InitDefaultCredentials() { }
            public bool CanQueryUser => false;
            public void SetKnownGood(CredentialType type, string controllerString, Credentials credentials) { }
            public AcceptHostKeyChoice QueryAcceptHostKey(string address) => AcceptHostKeyChoice.Deny;
        }

        internal static StandInController StartPfc(string address, Action<StandInController> setup = null)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + "start " + address);
            var folder = Path.Combine(Path.GetTempPath(), "jobs-" + address);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            var controller = new StandInController(IPAddress.Parse(address), folder)
            {
                MacAddress = "00:30:DE:00:00:" + address.Split('.').Last(),
                RebootDownTime = TimeSpan.FromMilliseconds(500),
                WbcRestartDownTime = TimeSpan.FromMilliseconds(500),
                RestoreDuration = TimeSpan.FromMilliseconds(300),
            };
            setup?.Invoke(controller);
            Directory.CreateDirectory(Path.Combine(folder, "tmp"));
            controller.Start();
            return controller;
        }

        internal static StandInController Start750(string address)
        {
            return StartPfc(address, c =>
            {
                c.IsPfc = false;
                c.OrderNumber = "750-890";
                c.Description = "ETHERNET Controller G4";
                Directory.CreateDirectory(Path.Combine(c.RootFolder, "S:"));
            });
        }

        /// <summary>A controller identified and read as the sequences find it, trusting every host key.</summary>
        internal static Controller Connect(string address, string password = "wago")
        {
            var security = new SecurityManager(null, null);
            security.HandleSecurity += (s, e) => { e.Choice = AcceptHostKeyChoice.AcceptTemporarily; e.Handled = true; };
            var settings = new CommunicationSettings(new TestLoginHandler("admin", password), new FtpSettings { UseSftpIfSupported = true }, security);
            var controller = new Controller(settings) { Address = address, ConnectionType = ControllerConnectionType.Ethernet };
            Assert.True(controller.FetchControllerIdentification());
            controller.Information.ReadInformation(true, controller.Information.BaseSeries != BaseSeries.Pfc, false);
            controller.ProgressChanged += (s, e) => Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + (e.LogEntry?.Text ?? e.FileStatus?.Status + " " + e.FileStatus?.Path));
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + "connected " + address);
            return controller;
        }

        private static string NewFolder(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "jobs-" + name);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void ABackupOfAPfcRestoresOntoAnotherPfcThatKeepsItsOwnIpSettings()
        {
            using (var source = StartPfc("127.0.0.80", c => { c.WbcGateway = "127.0.0.1"; c.RetainData = new byte[] { 1, 2, 3 }; }))
            using (var target = StartPfc("127.0.0.81", c => c.WbcGateway = "127.0.0.2"))
            {
                WriteFile(Path.Combine(source.RootFolder, "PLC", "default.prg"), "program");
                source.InstalledPackages.Add("tool");
                var folder = NewFolder("pfc-backup");

                // CreateBackupControllerSequence: the firmware backup with retain, then the files into a zip
                var controller = Connect("127.0.0.80");
                var stat = controller.InitPfcBackup(true, true);
                Console.Error.WriteLine(controller.Communication.ExecuteSecureShellCommand("sudo /etc/config-tools/terminate_codesys 15; echo $?"));
                Assert.True(stat);
                controller.DownloadFiles(new[] { "firmware_backup_settings", "firmware_backup_codesys.tgz", "firmware_backup_rootfs.tgz", "firmware_backup_retain" }
                    .Select(x => new ControllerFileObject(ControllerFileSystemModel.CreateRoot("/tmp") as ControllerFileObject, x, null, null, false)).Cast<FileObject>().ToList(),
                    true, true, true, folder, true);
                var zip = Path.Combine(folder, "127.0.0.80.zip");
                Assert.Equal("750-8202;03.10.08(22)", ZipFileHelper.ExtractComment(zip));

                // RestoreControllerSequence with "keep IP": the settings get the target's own addresses
                var restore = Connect("127.0.0.81");
                var files = ZipFileHelper.ExtractZipFile(zip);
                Assert.Equal(new[] { "tmp/firmware_backup_codesys.tgz", "tmp/firmware_backup_retain", "tmp/firmware_backup_rootfs.tgz", "tmp/firmware_backup_settings" }, files.Keys.OrderBy(x => x));
                SettingsManipulator.ReplaceIpSettingsInFile(files.Single(x => x.Key.EndsWith("tmp/firmware_backup_settings")).Value, true, restore.Information);
                var keys = files.Keys.ToList();
                restore.UploadBackupFiles(files, true);
                Assert.True(restore.InitPfcRestore(true, false, keys));

                Assert.Equal("program", File.ReadAllText(Path.Combine(target.RootFolder, "PLC", "default.prg")));
                Assert.Equal(new byte[] { 1, 2, 3 }, target.RetainData);
                Assert.Equal(new[] { "tool" }, target.InstalledPackages);
                Assert.Equal("127.0.0.81", target.WbcConfiguredIp);
                Assert.Equal("127.0.0.2", target.WbcGateway);
            }
        }
    }
}
