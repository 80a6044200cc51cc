/*
 * Drives the Controller methods that the file and command jobs call, in each job's order, against
 * StandInController instances, and checks the results in the controllers' own folders. StartPfc
 * and Start750 start a controller with short reboot and restore times and its own folder. Connect
 * identifies the controller and reads its information as the jobs do. Files, MakeZip and UploadZip
 * build the inputs that the file pages and the upload sequence would give. Backups go into zips
 * whose comment names the order number and firmware, restores read those zips back, and
 * InstallApplicationJobTest reuses these helpers for the install steps on two controllers at once.
 */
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
    /// order, against controller stand-ins on 127.0.0.80-99 and, on a serial line, 127.0.0.110 (the
    /// sequences hold WPF-bound view models, which Mono can't load).
    /// </summary>
    public class JobTests
    {

        internal static StandInController StartPfc(string address, Action<StandInController> setup = null)
        {
            // The folder is named after the address and emptied first, so a rerun starts clean.
            var folder = Path.Combine(Path.GetTempPath(), "jobs-" + address);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            // Short down and restore times keep reboots and restores quick, and the MAC address
            // ends in the last number of the address, so each controller has its own.
            var controller = new StandInController(IPAddress.Parse(address), folder)
            {
                MacAddress = "00:30:DE:00:00:" + address.Split('.').Last(),
                RebootDownTime = TimeSpan.FromMilliseconds(500),
                WbcRestartDownTime = TimeSpan.FromMilliseconds(500),
                RestoreDuration = TimeSpan.FromMilliseconds(300),
            };
            // setup runs after these defaults and before Start, so a caller can override any of
            // them.
            setup?.Invoke(controller);
            // The tmp folder exists before Start, because backups and uploads in these tests write
            // into /tmp.
            Directory.CreateDirectory(Path.Combine(folder, "tmp"));
            controller.Start();
            return controller;
        }

        internal static StandInController Start750(string address, Action<StandInController> setup = null)
        {
            return StartPfc(address, c =>
            {
                // Marks the controller as not a PFC, gives it another order number and
                // description, and adds an S: drive folder in its root.
                c.IsPfc = false;
                c.OrderNumber = "750-890";
                c.Description = "ETHERNET Controller G4";
                Directory.CreateDirectory(Path.Combine(c.RootFolder, "S:"));
                // The caller's own setup runs last, so it can change these values too.
                setup?.Invoke(c);
            });
        }

        /// <summary>A controller identified and read as the sequences find it, trusting every host key.</summary>
        internal static Controller Connect(string address, string password = "wago", bool sftp = true)
        {
            var security = new SecurityManager(null, null);
            security.HandleSecurity += (s, e) => { e.Choice = AcceptHostKeyChoice.AcceptTemporarily; e.Handled = true; };
            var settings = new CommunicationSettings(new TestLoginHandler("admin", password), new FtpSettings { UseSftpIfSupported = sftp }, security);
            var controller = new Controller(settings) { Address = address, ConnectionType = ControllerConnectionType.Ethernet };
            // The file system model needs a dispatcher, and the test thread's own one is used.
            FileSystemModel.Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            Assert.True(controller.FetchControllerIdentification());
            // The second argument is true only for controllers whose BaseSeries is not Pfc.
            controller.Information.ReadInformation(true, controller.Information.BaseSeries != BaseSeries.Pfc, false);
            return controller;
        }

        private static string NewFolder(string name)
        {
            // Deleted if present and then created again, so the folder holds only this run's
            // output.
            var folder = Path.Combine(Path.GetTempPath(), "jobs-" + name);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static void WriteFile(string path, string text)
        {
            // Creates any missing parent folders first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void ABackupOfAPfcRestoresOntoAnotherPfcThatKeepsItsOwnIpSettings()
        {
            // The two controllers have different gateways, and only the source has retain data and
            // an installed package, so the assertions can tell what was copied from what was kept.
            using (var source = StartPfc("127.0.0.80", c => { c.WbcGateway = "127.0.0.1"; c.RetainData = new byte[] { 1, 2, 3 }; }))
            using (var target = StartPfc("127.0.0.81", c => c.WbcGateway = "127.0.0.2"))
            {
                WriteFile(Path.Combine(source.RootFolder, "PLC", "default.prg"), "program");
                source.InstalledPackages.Add("tool");
                var folder = NewFolder("pfc-backup");

                // CreateBackupControllerSequence: the firmware backup with retain, then the files into a zip
                var controller = Connect("127.0.0.80");
                // The four firmware_backup files downloaded next are the ones this call leaves in
                // /tmp.
                Assert.True(controller.InitPfcBackup(true, true));
                // Each name becomes a ControllerFileObject under a /tmp root, and the download
                // writes them into one zip in the folder.
                controller.DownloadFiles(new[] { "firmware_backup_settings", "firmware_backup_codesys.tgz", "firmware_backup_rootfs.tgz", "firmware_backup_retain" }
                    .Select(x => new ControllerFileObject(ControllerFileSystemModel.CreateRoot("/tmp") as ControllerFileObject, x, null, null, false)).Cast<FileObject>().ToList(),
                    true, true, true, folder, true);
                // The zip is named after the controller's address.
                var zip = Path.Combine(folder, "127.0.0.80.zip");
                // The zip comment holds the order number and the firmware version, joined by ';'.
                Assert.Equal("750-8202;03.10.08(22)", ZipFileHelper.ExtractComment(zip));

                // RestoreControllerSequence with "keep IP": the settings get the target's own addresses
                var restore = Connect("127.0.0.81");
                // The keys are paths inside the zip, and the values are the local paths of the
                // extracted files.
                var files = ZipFileHelper.ExtractZipFile(zip);
                Assert.Equal(new[] { "tmp/firmware_backup_codesys.tgz", "tmp/firmware_backup_retain", "tmp/firmware_backup_rootfs.tgz", "tmp/firmware_backup_settings" }, files.Keys.OrderBy(x => x));
                // Rewrites the extracted settings file so that it carries the restore target's own
                // IP settings rather than the source's.
                SettingsManipulator.ReplaceIpSettingsInFile(files.Single(x => x.Key.EndsWith("tmp/firmware_backup_settings")).Value, true, restore.Information);
                // The key list is taken before the upload and then tells InitPfcRestore which
                // files to restore.
                var keys = files.Keys.ToList();
                restore.UploadBackupFiles(files, true);
                Assert.True(restore.InitPfcRestore(true, false, keys));

                Assert.Equal("program", File.ReadAllText(Path.Combine(target.RootFolder, "PLC", "default.prg")));
                // The retain data, the program and the installed package all come from the source.
                Assert.Equal(new byte[] { 1, 2, 3 }, target.RetainData);
                Assert.Equal(new[] { "tool" }, target.InstalledPackages);
                Assert.Equal("127.0.0.81", target.WbcConfiguredIp);
                // The target keeps its own gateway, not the source's.
                Assert.Equal("127.0.0.2", target.WbcGateway);
            }
        }
        [Fact]
        public void ABackupOfA750WithDrivesRestoresOntoAnother750WithItsOwnIpSettings()
        {
            using (var source = Start750("127.0.0.82"))
            using (var target = Start750("127.0.0.83"))
            {
                // The program on drive A and a log on drive S give one file per drive to follow
                // through the backup and the restore.
                WriteFile(Path.Combine(source.RootFolder, "A:", "PLC", "default.prg"), "program");
                WriteFile(Path.Combine(source.RootFolder, "S:", "data", "log.txt"), "log");
                var folder = NewFolder("750-backup");

                // CreateBackupControllerSequence, full backup: the internal data through PLC browser commands, then S: and A:
                var controller = Connect("127.0.0.82", sftp: false);
                Assert.True(controller.InitInternalDataBackup(false));
                // Polls every 100 ms, and the test fails once 10 s pass without the backup
                // finishing.
                var until = DateTime.Now.AddSeconds(10);
                while (!controller.CheckBackupFinished())
                {
                    Assert.True(DateTime.Now < until);
                    Thread.Sleep(100);
                }
                // Paths on both drives, the program's COPY folder included, go into one zip.
                controller.DownloadFiles(Files("A:/PLC/default.prg", "A:/COPY/PLC/default.prg", "S:/data/log.txt"), true, true, true, folder, true);
                var zip = Path.Combine(folder, "127.0.0.82.zip");
                Assert.Equal("750-890;03.10.08(22)", ZipFileHelper.ExtractComment(zip));

                // RestoreControllerSequence, full restore keeping the IP settings in a restore.cfg
                var restore = Connect("127.0.0.83", sftp: false);
                var files = ZipFileHelper.ExtractZipFile(zip);
                // The zip keys keep their drive letters, so the restore can put each file back on
                // its drive.
                Assert.Contains("A:/COPY/PLC/default.prg", files.Keys);
                Assert.Contains("S:/data/log.txt", files.Keys);
                var cfg = Path.GetTempFileName();
                SettingsManipulator.CreateIpSettingsCfgFile(cfg, restore.Information);
                // restore.cfg goes to drive S when the target's backup location is DriveS, and to
                // drive A otherwise.
                files.Add((restore.Information.BackupLocation == BackupLocation.DriveS ? "S" : "A") + ":/backup/restore.cfg", cfg);
                restore.UploadBackupFiles(files, true);
                // The target's program is changed before the restore, so the later assertion shows
                // that the restore wrote it.
                WriteFile(Path.Combine(target.RootFolder, "A:", "PLC", "default.prg"), "other");
                Assert.True(restore.InitInternalDataRestore(false));

                Assert.Equal("program", File.ReadAllText(Path.Combine(target.RootFolder, "A:", "PLC", "default.prg")));
                Assert.Equal("log", File.ReadAllText(Path.Combine(target.RootFolder, "S:", "data", "log.txt")));
                // The one restore.cfg found anywhere under the target's root holds the target's
                // own IP address in its JSON text.
                Assert.Contains("\"ip_address\" : \"127.0.0.83\"", File.ReadAllText(Directory.GetFiles(target.RootFolder, "restore.cfg", SearchOption.AllDirectories).Single()));
            }
        }

        /// <summary>
        /// Files as the file pages select them. Folders can't be listed under Mono: the file system
        /// model adds each child through Dispatcher.Invoke(Action, DispatcherPriority), which Mono's
        /// WindowsBase lacks.
        /// </summary>
        private static List<FileObject> Files(params string[] paths)
        {
            // Each path splits at its last '/': for A:/PLC/default.prg, the root is A:/PLC and the
            // name is default.prg.
            return paths.Select(x => new ControllerFileObject(ControllerFileSystemModel.CreateRoot(x.Substring(0, x.LastIndexOf('/'))) as ControllerFileObject,
                x.Substring(x.LastIndexOf('/') + 1), null, null, false)).Cast<FileObject>().ToList();
        }

        /// <summary>UploadControllerSequence.ExecuteFileUpload with a zip: its files, then its folders.</summary>
        internal static void UploadZip(Controller controller, string zip, string targetDirectory)
        {
            // Each extracted entry maps to a local file, and an empty local path marks a folder
            // entry, which is how the two lists below are split.
            var entries = ZipFileHelper.ExtractZipFile(File.OpenRead(zip)).ToDictionary(x => new RemoteFilePath(x.Key), x => x.Value);
            // Files go first; each gets its full zip path, its path without the drive, and a
            // stream on the extracted copy.
            controller.UploadFiles(entries.Where(x => x.Value != "").Select(x => new UploadFileData
            {
                File = new LocalFileObject(x.Key.Path, x.Key.WithoutDrive.Path, false),
                Stream = File.OpenRead(x.Value)
            }).ToList(), targetDirectory, CancellationToken.None);
            // Folders follow and have no stream, so even empty folders in the zip appear on the
            // controller.
            controller.UploadFolders(entries.Where(x => x.Value == "").Select(x => new UploadFileData
            {
                File = new LocalFileObject(x.Key.Path, x.Key.WithoutDrive.Path, true)
            }).ToList(), targetDirectory, CancellationToken.None);
        }

        internal static string MakeZip(string name, params string[] entries)
        {
            var path = Path.Combine(NewFolder(name), name + ".zip");
            using (var zip = new Ionic.Zip.ZipFile())
            {
                // A name ending in '/' becomes an empty directory, and any other name gets
                // "content of" plus itself, so b.txt holds "content of b.txt".
                foreach (var entry in entries)
                    if (entry.EndsWith("/")) zip.AddDirectoryByName(entry); else zip.AddEntry(entry, "content of " + entry);
                zip.Save(path);
            }
            return path;
        }

        [Fact]
        public void FilesAndFoldersAreUploadedOntoAPfcBySftpWithTheirDirectoriesCreated()
        {
            using (var pfc = StartPfc("127.0.0.84"))
            {
                // The zip holds a nested file, a top-level file and an empty folder, all placed
                // under /home/user.
                UploadZip(Connect("127.0.0.84"), MakeZip("upload-pfc", "app/conf/a.txt", "b.txt", "app/empty/"), "/home/user");

                Assert.Equal("content of app/conf/a.txt", File.ReadAllText(Path.Combine(pfc.RootFolder, "home", "user", "app", "conf", "a.txt")));
                Assert.Equal("content of b.txt", File.ReadAllText(Path.Combine(pfc.RootFolder, "home", "user", "b.txt")));
                // The empty folder exists too, created by the folder step of UploadZip.
                Assert.True(Directory.Exists(Path.Combine(pfc.RootFolder, "home", "user", "app", "empty")));
            }
        }

        [Fact]
        public void PlcCommandsBeforeAndAfterAnUploadIntoThePlcDirectoryOfA750WithTheLoginARefusedStartAsksFor()
        {
            using (var wago750 = Start750("127.0.0.85"))
            {
                var controller = Connect("127.0.0.85", sftp: false);
                // The PLC commands run inside a UsePlc scope, which ends with the block.
                using (controller.Communication.UsePlc())
                {
                    // Stop before the upload halts the application, and Load follows it
                    // afterwards.
                    Assert.True(controller.SendCommandViaPlcHandler(PlcHandlerNet.PlcCommand.Stop));
                    Assert.False(wago750.ApplicationRunning);
                    // The zip's PLC/upload.prg ends up as A:/PLC/default.prg, as the final
                    // assertion shows.
                    UploadZip(controller, MakeZip("upload-750", "PLC/upload.prg", "data/d.txt"), "A:/");
                    Assert.True(controller.SendCommandViaPlcHandler(PlcHandlerNet.PlcCommand.Load));
                }
                // ControllerSequence.ExecuteCommands: a refused Start is sent again after a login
                wago750.PlcCommandsNeedLogin = true;
                wago750.WbcActiveRuntimeSystem = 2;
                // The Controller is connected anew after commands start needing a login and the
                // runtime system is set to 2.
                controller = Connect("127.0.0.85", sftp: false);
                using (controller.Communication.UsePlc())
                {
                    Assert.False(controller.SendCommandViaPlcHandler(PlcHandlerNet.PlcCommand.Start));
                    Assert.Equal(PlcHandlerNet.LoginState.LoggedIn, controller.Login(false));
                    // The same Start succeeds once logged in.
                    Assert.True(controller.SendCommandViaPlcHandler(PlcHandlerNet.PlcCommand.Start));
                    Assert.True(controller.Logout());
                }

                // The application runs again after that Start, with both uploaded files in place.
                Assert.True(wago750.ApplicationRunning);
                Assert.Equal("content of PLC/upload.prg", File.ReadAllText(Path.Combine(wago750.RootFolder, "A:", "PLC", "default.prg")));
                Assert.Equal("content of data/d.txt", File.ReadAllText(Path.Combine(wago750.RootFolder, "A:", "data", "d.txt")));
            }
        }

        /// <summary>A file path on drive A, with or without a leading slash, as the transfers choose PLC handler or FTP by it.</summary>
        [Theory]
        [InlineData("A:/PLC/default.prg")]
        [InlineData("/A:/PLC/default.prg")]
        public void AFileInThePlcDirectoryIsKnownWithOrWithoutALeadingSlash(string path)
        {
            var file = new RemoteFilePath(path);
            // Both forms drop the drive and keep the leading slash on the rest of the path.
            Assert.Equal("/PLC/default.prg", file.WithoutDrive.Path);
            Assert.True(file.IsInPlcDirectory);
        }

        [Fact]
        public void FilesAreDownloadedIntoZipsThatGetANewNumberUnlessOverwritten()
        {
            using (var pfc = StartPfc("127.0.0.86"))
            {
                WriteFile(Path.Combine(pfc.RootFolder, "home", "user", "a", "x.txt"), "x");
                WriteFile(Path.Combine(pfc.RootFolder, "home", "user", "y.txt"), "y");
                var folder = NewFolder("download");
                var controller = Connect("127.0.0.86");
                Func<List<FileObject>> files = () => Files("/home/user/a/x.txt", "/home/user/y.txt");

                // (into a folder, the paths are joined with backslashes, which only Windows takes)
                controller.DownloadFiles(files(), false, true, false, folder);
                // These two calls do not overwrite, so each adds a numbered zip, first (1) and
                // then (2).
                controller.DownloadFiles(files(), false, true, false, folder);
                controller.DownloadFiles(files(), false, true, false, folder);
                // With the overwrite flag, the zip with the plain name is replaced, so three zips
                // remain.
                controller.DownloadFiles(files(), false, true, true, folder);

                Assert.Equal(new[] { "127.0.0.86(1).zip", "127.0.0.86(2).zip", "127.0.0.86.zip" },
                    Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(x => x));
                // Any leading slash on the zip keys is trimmed before comparing, and both files
                // keep their folders.
                Assert.Equal(new[] { "home/user/a/x.txt", "home/user/y.txt" },
                    ZipFileHelper.ExtractZipFile(Path.Combine(folder, "127.0.0.86(2).zip")).Keys.Select(x => x.TrimStart('/')).OrderBy(x => x));
            }
        }

        [Fact]
        public void PackagesScriptsRuntimeRetainDataAndPasswordsOfAPfc()
        {
            // Runtime system 2 and one byte of retain data give the runtime switch and the retain
            // delete below something to change.
            using (var pfc = StartPfc("127.0.0.87", c => { c.WbcActiveRuntimeSystem = 2; c.RetainData = new byte[] { 1 }; }))
            {
                var controller = Connect("127.0.0.87");
                // Uploads the text as a file into /tmp/ and returns whether the upload worked.
                Func<string, string, bool> upload = (name, text) => controller.UploadFileWithProgress(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)), name, "/tmp/");

                Assert.True(upload("tool_1.0_arm.ipk", "package"));
                Assert.True(controller.InstallIpkFile("tool_1.0_arm.ipk", TimeSpan.Zero));
                // With HasOpkg false, the second install still succeeds.
                pfc.HasOpkg = false;
                Assert.True(upload("old_1.0_arm.ipk", "package"));
                Assert.True(controller.InstallIpkFile("old_1.0_arm.ipk", TimeSpan.Zero));
                // A file that was never uploaded is not installed, and the call returns false.
                Assert.False(controller.InstallIpkFile("missing.ipk", TimeSpan.Zero));
                // a failure whose output holds braces is logged as it is, and reported as false
                Assert.False(controller.InstallIpkFile("missing{1}.ipk", TimeSpan.Zero));
                // Both packages are installed, in order, and the failed installs add nothing.
                Assert.Equal(new[] { "tool", "old" }, pfc.InstalledPackages);
                // The uploaded .ipk is gone from tmp after its install.
                Assert.False(File.Exists(Path.Combine(pfc.RootFolder, "tmp", "tool_1.0_arm.ipk")));

                // The script's name has a space; the script stops the runtime, which
                // ApplicationRunning then shows.
                Assert.True(upload("stop it.sh", "#!/bin/sh\n/etc/init.d/runtime stop\n"));
                Assert.True(controller.ExecuteScriptFile("stop it.sh", TimeSpan.Zero));
                Assert.False(pfc.ApplicationRunning);
                Assert.True(upload("fail.sh", "exit 3\n"));
                // A nonzero exit status makes the call return false.
                Assert.False(controller.ExecuteScriptFile("fail.sh", TimeSpan.Zero));
                Assert.True(upload("braces.sh", "echo {failed}\nexit 3\n"));
                // Braces in a failing script's output also give false.
                Assert.False(controller.ExecuteScriptFile("braces.sh", TimeSpan.Zero));

                // a CODESYS 2 runtime is switched to CODESYS 3
                Assert.True(controller.VerifyEruntime());
                Assert.Equal(3, pfc.WbcActiveRuntimeSystem);
                // a backup with no part to make reports its progress and succeeds
                Assert.True(controller.InitPfcBackup(false, false));
                // The retain data is emptied.
                Assert.True(controller.DeleteRetain());
                Assert.Empty(pfc.RetainData);

                // A password with a space and single quotes is set exactly as given, and the next
                // Connect logs in with it.
                Assert.True(controller.ChangePassword("admin", "new 'secret'"));
                Assert.Equal("new 'secret'", pfc.Users["admin"]);
                Assert.Equal(BaseSeries.Pfc, Connect("127.0.0.87", "new 'secret'").Information.BaseSeries);
            }
        }

        [Fact]
        public void A750RebootsOverWbcAndAnswersAgain()
        {
            using (var wago750 = Start750("127.0.0.88"))
            {
                var controller = Connect("127.0.0.88", sftp: false);
                // A longer down time than the one StartPfc sets, so the wait can be measured.
                wago750.WbcRestartDownTime = TimeSpan.FromMilliseconds(800);
                var watch = System.Diagnostics.Stopwatch.StartNew();

                Assert.True(controller.Reboot(TimeSpan.FromSeconds(20)));
                // Reboot returned only after the controller had been down for at least 800 ms, so
                // it waited for the controller to come back.
                Assert.True(watch.Elapsed > TimeSpan.FromMilliseconds(800));
                Assert.True(wago750.Online);
                // The controller answers identification again after the reboot.
                Assert.True(controller.FetchControllerIdentification());
            }
        }

        [Fact]
        public void A750OnASerialLineIsFoundAndTakesAndGivesFilesThroughThePlcHandler()
        {
            // a socat pty pair: the stand-in on one end, the program on the other as its COM port
            OblerioTests.OnSerialLine(NewFolder("serial-line"), (controllerEnd, programEnd) =>
            {
                // The controller's serial port is its end of the pair.
                using (var wago750 = Start750("127.0.0.110", c => c.WbcSerialPort = controllerEnd))
                {
                    // SelectControllerViewModel.GetSerialControllerState, then the controller its row makes
                    var settings = new CommunicationSettings(new TestLoginHandler("admin", "wago"), new FtpSettings(), new SecurityManager(null, null));
                    // A serial ControllerCommunication is made directly on the program's end, and
                    // its Information is read as the selection page reads it.
                    var information = new ControllerCommunication(settings) { Type = ControllerConnectionType.Serial, Address = programEnd }.Information;
                    information.ReadIdentification();
                    Assert.Equal(BaseSeries.Standard750, information.BaseSeries);
                    Assert.True(information.Communication.Poke());
                    information.ReadInformation(true, true, false);
                    // The information read shows the SD card as available.
                    Assert.Equal(SdCard.Available, information.SdCard);
                    // The Controller is built from this information, so its transfers use the
                    // serial line.
                    var controller = new Controller(information);

                    // All 256 byte values, to show that binary data crosses the line unchanged.
                    var bytes = Enumerable.Range(0, 256).Select(x => (byte)x).ToArray();
                    // b.txt ends in a carriage return and line feed, which the download check
                    // below compares exactly.
                    controller.UploadFiles(new[] { "a.bin", "b.txt" }.Select(x => new UploadFileData
                    {
                        File = new LocalFileObject("/" + x, x, false),
                        Stream = new MemoryStream(x == "a.bin" ? bytes : System.Text.Encoding.UTF8.GetBytes("text\r\n"))
                    }).ToList(), "A:/data", CancellationToken.None);
                    Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(wago750.RootFolder, "A:", "data", "a.bin")));

                    // the zip is named after the port, here a path, whose folders are made first
                    var folder = NewFolder("serial-download");
                    var zip = Path.Combine(folder, "Controller " + programEnd + ".zip");
                    Directory.CreateDirectory(Path.GetDirectoryName(zip));
                    // The overwrite flag keeps the plain zip name built above.
                    controller.DownloadFiles(Files("A:/data/a.bin", "A:/data/b.txt"), false, true, true, folder);
                    var files = ZipFileHelper.ExtractZipFile(zip);
                    Assert.Equal(bytes, File.ReadAllBytes(files.Single(x => x.Key.EndsWith("a.bin")).Value));
                    Assert.Equal("text\r\n", File.ReadAllText(files.Single(x => x.Key.EndsWith("b.txt")).Value));

                    // a directory removed over the serial line is that one, not its parent
                    Assert.True(information.Communication.CreateDirectory("A:/data/old", false));
                    Assert.True(information.Communication.DeleteDirectory("A:/data/old"));
                    Assert.False(Directory.Exists(Path.Combine(wago750.RootFolder, "A:", "data", "old")));
                    // The file next to the removed directory remains.
                    Assert.True(File.Exists(Path.Combine(wago750.RootFolder, "A:", "data", "a.bin")));
                }
            });
        }
    }

    /// <summary>
    /// InstallApplicationSequence's steps on two PFCs at once, each phase in its own SSH unlock
    /// scope: the settings with the IP kept and the project (both daemonized restores that restart
    /// the controller), the files, the reboot over SSH. Apart, as a PFC's reboot waits a fixed 40 s
    /// before it looks for the controller again.
    /// </summary>
    public class InstallApplicationJobTest
    {
        [Fact]
        public void AnApplicationWithSettingsProjectAndFilesIsInstalledOnTwoPfcs()
        {
            // the targets restore and restart at the stand-in's own pace
            Action<StandInController> pace = c => { c.RebootDownTime = TimeSpan.FromSeconds(2); c.RestoreDuration = TimeSpan.FromSeconds(1); };
            // Only the source has runtime system 2, so finding it on both targets at the end shows
            // what the project restore carried over.
            using (var source = JobTests.StartPfc("127.0.0.90", c => c.WbcActiveRuntimeSystem = 2))
            using (var first = JobTests.StartPfc("127.0.0.91", pace))
            using (var second = JobTests.StartPfc("127.0.0.92", pace))
            {
                JobTests.WriteFile(Path.Combine(source.RootFolder, "PLC", "default.prg"), "program");
                // A backup without retain leaves the firmware_backup files in the source's tmp
                // folder, which the steps below read straight from disk as the package.
                Assert.True(JobTests.Connect("127.0.0.90").InitPfcBackup(false));
                var package = Path.Combine(source.RootFolder, "tmp");
                // A zip with one file for the file step.
                var zip = JobTests.MakeZip("install", "app/a.txt");

                // Both targets run the steps at the same time, each with a Controller of its own.
                System.Threading.Tasks.Parallel.ForEach(new[] { "127.0.0.91", "127.0.0.92" }, address =>
                {
                    var controller = JobTests.Connect(address);
                    // Each phase has its own unlock scope, which ends before the next phase
                    // begins.
                    using (controller.Communication.UnlockSshIfRequired(true))
                    {
                        // The settings stream is rewritten to keep this target's IP settings
                        // before the upload, and both streams are disposed with their blocks.
                        using (var settings = File.OpenRead(Path.Combine(package, "firmware_backup_settings")))
                        using (var kept = SettingsManipulator.ReplaceIpSettingsInStream(settings, true, controller.Information))
                            Assert.True(controller.UploadFileWithProgress(kept, "firmware_backup_settings", "/tmp/"));
                        // Restores from the uploaded settings, and the project follows in the next
                        // scope.
                        Assert.True(controller.InitPfcRestore(false, true, new List<string> { "/tmp/firmware_backup_settings" }));
                    }
                    using (controller.Communication.UnlockSshIfRequired(true))
                    {
                        using (var project = File.OpenRead(Path.Combine(package, "firmware_backup_codesys.tgz")))
                            Assert.True(controller.UploadFileWithProgress(project, "firmware_backup_codesys.tgz", "/tmp/"));
                        Assert.True(controller.InitPfcRestore(false, true, new List<string> { "/tmp/firmware_backup_codesys.tgz" }));
                        // The application files go into /home/user in the same scope as the
                        // project restore.
                        JobTests.UploadZip(controller, zip, "/home/user");
                    }
                    // The reboot runs in a scope of its own and gets up to 120 s.
                    using (controller.Communication.UnlockSshIfRequired(true))
                        Assert.True(controller.Reboot(TimeSpan.FromSeconds(120)));
                });

                foreach (var target in new[] { first, second })
                {
                    // Each target keeps its own address in its configured settings.
                    Assert.Equal(target.Address.ToString(), target.WbcConfiguredIp);
                    Assert.Equal(2, target.WbcActiveRuntimeSystem);
                    Assert.Equal("program", File.ReadAllText(Path.Combine(target.RootFolder, "PLC", "default.prg")));
                    Assert.Equal("content of app/a.txt", File.ReadAllText(Path.Combine(target.RootFolder, "home", "user", "app", "a.txt")));
                    // No reboot marker is left in tmp after the reboot.
                    Assert.False(File.Exists(Path.Combine(target.RootFolder, "tmp", "wupl-reboot-marker")));
                }
            }
        }
    }
}
