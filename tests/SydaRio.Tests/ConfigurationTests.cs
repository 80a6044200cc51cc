/*
 * Checks how Package.Load reads a configuration, from a plain .cfg file or from one inside a zip
 * package, and how its sections read, change, save and load again. Each test writes its input into
 * a temp folder of its own. The constructor makes that folder and Dispose deletes it with all its
 * contents, so tests never see each other's files. The shared Text holds an example of most
 * sections, with '!' before an entry name marking it locked. Several tests load it and check typed
 * values against it.
 */
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using PlcHandlerNet;
using SydaRio.ConfigurationFile;
using SydaRio.ConfigurationFile.LicensesSection;
using SydaRio.ViewModels;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;
using Xunit;

namespace SydaRio.Tests
{
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// ErrorSkip, TargetDirectory and the Limitations CommandPrev carry the '!' lock mark, and
        /// only Controller2 has a login section of its own.
        /// </summary>
        private const string Text = @"; upload to two controllers
[Common]
Workflow=UploadFiles
!ErrorSkip=1
[Controllers]
Controller1=127.0.0.61
Controller2=127.0.0.62
[Controller2]
PlcLoginUsername=admin
PlcLoginPassword=secret
[Upload]
!TargetDirectory=/home/
File1=app.prg
File2=Web
[Download]
File1=/etc/hosts
ZipFile=1
[Limitations]
!CommandPrev=Stop, Reset
[CommandSet1]
Name=Stop and start
CommandPrev=1
CommandPost=32
Default=1
[Licenses]
Target=1
License1=2759-0101;2
License2=2759-0102;-1;5
[InstallIpkAtEnd]
File1=tool.ipk;30
";

        /// <summary>
        /// xUnit makes a new instance for each test, and the Guid makes each folder name unique, so
        /// every test starts with an empty folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ConfigurationTests-" + Guid.NewGuid().ToString("N"));

        public ConfigurationTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Deletes recursively, because tests leave cfg files, zips and other files behind.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Writes the text under the test's folder and returns the full path, which is what
        /// Package.Load takes.
        /// </summary>
        private string Write(string name, string text)
        {
            var path = Path.Combine(_folder, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ConfigurationIsReadAsThePagesReadIt()
        {
            // Load reads from the path, and its Configuration gives the typed sections the
            // assertions below work on.
            var configuration = Package.Load(Write("upload.cfg", Text)).Configuration;

            Assert.Equal(MainWorkflow.UploadFiles, configuration.CommonSection.Workflow);
            Assert.True(configuration.CommonSection.ErrorSkip);
            // The '!' before ErrorSkip in Text makes that entry locked, while Parallel, which the
            // file lacks, reads as unlocked.
            Assert.True(configuration.CommonSection.IsEntryLocked("ErrorSkip"));
            Assert.False(configuration.CommonSection.IsEntryLocked("Parallel"));
            Assert.Equal(new[] { "127.0.0.61", "127.0.0.62" }, configuration.ControllersSection.GetControllerAddresses());
            // A controller's key is the number in its entry name: Controller2 holds the second
            // address, so its key is 2.
            Assert.Equal(2, configuration.ControllersSection.GetControllers().Single(x => x.Value == "127.0.0.62").Key);
            Assert.Equal("secret", configuration.GetControllerLoginSections().Single(x => x.Name == "Controller2").PlcLoginPassword);
            Assert.Equal("/home/", configuration.UploadSection.TargetDirectory);
            Assert.True(configuration.UploadSection.IsTargetDirectoryLocked);
            Assert.Equal(new[] { "app.prg", "Web" }, configuration.UploadSection.GetUploadFileNames());
            // The Download file is read at the raw entry level: File1 is a NumberedEntry with
            // BaseName "File".
            Assert.Equal("/etc/hosts", configuration.DownloadSection.Entries.OfType<NumberedEntry>().Single(x => x.BaseName == "File").Value);
            Assert.True(configuration.DownloadSection.IsZipFile);
            Assert.False(configuration.DownloadSection.IsTargetDirectoryLocked);

            var commandSet = configuration.GetCommandSetSections().Single(x => x.IsDefault);
            Assert.Equal(1, commandSet.Number);
            Assert.Equal("Stop and start", commandSet.CommandName);
            Assert.Equal(1, commandSet.CommandPrev);
            // "Stop, Reset" is read as one flags value combining both commands, and CommandPost,
            // which the file lacks, reads as None.
            Assert.Equal(PlcCommand.Stop | PlcCommand.Reset, configuration.LimitationsSection.CommandPrev);
            Assert.True(configuration.LimitationsSection.IsEntryLocked("CommandPrev"));
            Assert.Equal(PlcCommand.None, configuration.LimitationsSection.CommandPost);

            Assert.Equal(LicenseTarget.SdCard, configuration.LicensesSection.Target);
            var licence = configuration.LicensesSection.GetLicenses().Last();
            // "2759-0102;-1;5" splits at ';' into the article number, a count of -1 and 5 points.
            Assert.Equal(new object[] { "2759-0102", -1, 5 }, new object[] { licence.ArticleNumber, licence.Count, licence.Points });

            var ipk = configuration.InstallIpkAtEndSection.GetFileEntries().Single();
            Assert.Equal("tool.ipk", ipk.FileName);
            // The number after ';' in "tool.ipk;30" is read as seconds, so the timeout is 30 s.
            Assert.Equal(TimeSpan.FromSeconds(30), ipk.Timeout);
            Assert.Empty(configuration.ExecuteScriptAtEndSection.GetFileEntries());

            // A missing entry is never null, and a missing section reads as empty.
            var missing = configuration.BackupRestoreSection.GetEntry("File1");
            // The entry the file lacks still knows its section, whose name comes from the section
            // object.
            Assert.Equal("", missing.Value);
            Assert.Equal("BackupRestore", missing.Section.Name);
            Assert.Empty(configuration.BackupRestoreSection.GetBackupFileEntries());
            // The configuration has no firmware entries, so it does not require firmware on the
            // device.
            Assert.False(configuration.RequiresFirmwareOnDevice);
        }

        [Fact]
        public void ChangedConfigurationIsSavedAndLoadedAgain()
        {
            var path = Write("upload.cfg", Text);
            // The edits below change only the loaded object, and nothing reaches the file until
            // Save.
            var configuration = Package.Load(path).Configuration;
            // Besides the new workflow, the next line unlocks TargetDirectory through its
            // UserLockEntry while keeping its value, so Save writes that entry without the '!'
            // mark.
            configuration.CommonSection.Workflow = MainWorkflow.Backup;
            ((UserLockEntry)configuration.UploadSection.GetEntry("TargetDirectory")).IsLocked = false;
            // After the first controller is removed and one is added, the kept address keeps key 2
            // and the new one gets 3, as the assertions after the reload check.
            configuration.ControllersSection.RemoveController("127.0.0.61");
            configuration.ControllersSection.AddController("127.0.0.63");
            configuration.LicensesSection.ClearLicenses();
            configuration.LicensesSection.SetLicense("2759-0103", 3);
            configuration.BackupRestoreSection.AddBackupFile("backup.zip");
            // CommandSet1's CommandPost of 32 is cast straight to PlcCommand, and after the reload
            // it reads as Start.
            configuration.LimitationsSection.CommandPost = (PlcCommand)configuration.GetCommandSetSections().First().CommandPost;
            // Saves over the file it was loaded from, so the reload below sees only what Save
            // wrote.
            configuration.Save(path);

            var loaded = Package.Load(path).Configuration;
            Assert.Equal(MainWorkflow.Backup, loaded.CommonSection.Workflow);
            // ErrorSkip was not touched, so its lock survives the save and reload.
            Assert.True(loaded.CommonSection.IsEntryLocked("ErrorSkip"));
            Assert.False(loaded.UploadSection.IsTargetDirectoryLocked);
            Assert.Equal("/home/", loaded.UploadSection.TargetDirectory);
            Assert.Equal(new[] { "127.0.0.62", "127.0.0.63" }, loaded.ControllersSection.GetControllerAddresses());
            Assert.Equal(3, loaded.ControllersSection.GetControllers().Last().Key);
            Assert.Equal("2759-0103", loaded.LicensesSection.GetLicenses().Single(x => x.Count == 3).ArticleNumber);
            Assert.Equal(new[] { "backup.zip" }, loaded.BackupRestoreSection.GetBackupFileNames());
            Assert.Equal(PlcCommand.Start, loaded.LimitationsSection.CommandPost);
            Assert.Equal(PlcCommand.Stop | PlcCommand.Reset, loaded.LimitationsSection.CommandPrev);
        }

        [Fact]
        public void LockGivenToAnEntryTheFileLacksIsSaved()
        {
            // An empty configuration with no sections yet.
            var configuration = new SydaRio.ConfigurationFile.File();
            // As the configuration mode's lock list and then the target directory page do it.
            new ConfigurationData(configuration.UploadSection.GetEntry("TargetDirectory")).IsLocked = true;
            // Reading an entry of another section neither locks it nor, as the output below shows,
            // makes that section appear in the saved text.
            Assert.False(new ConfigurationData(configuration.BackupRestoreSection.GetEntry("File1")).IsLocked);
            configuration.UploadSection.TargetDirectory = "/home/";
            var writer = new StringWriter();
            configuration.Save(writer);
            // With line ends shown as '|', the output is the section header, the locked entry with
            // its '!' mark, then a blank line after the section.
            Assert.Equal("[Upload]|!TargetDirectory=/home/||", writer.ToString().Replace(Environment.NewLine, "|"));

            // Loading that output again shows that the lock mark Save writes is read back.
            var path = Write("new.cfg", writer.ToString());
            Assert.True(Package.Load(path).Configuration.UploadSection.IsTargetDirectoryLocked);
        }

        [Fact]
        public void PackageFilesAreFoundListedAndRead()
        {
            // The zip holds package.cfg at its root, beside the files its Upload section names,
            // and settings.xml is written outside the zip in the same folder.
            var path = Path.Combine(_folder, "app.appload");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("package.cfg", Text);
                zip.AddEntry("app.prg", "program");
                zip.AddEntry("Web/index.html", "<html/>");
                zip.AddEntry("Web/img/logo.png", new byte[] { 1, 2, 3 });
                zip.Save(path);
            }
            Write("settings.xml", "<settings/>");

            var package = Package.Load(path);
            Assert.True(package.IsZip);
            Assert.Equal(new[] { "app.prg", "Web" }, package.Configuration.UploadSection.GetUploadFileNames());
            Assert.True(package.ContainsInZip("Web"));
            Assert.True(package.IsDirectory("Web"));
            Assert.False(package.IsDirectory("app.prg"));
            Assert.Equal(new[] { Path.Combine("Web", "index.html"), Path.Combine("Web", "img", "logo.png") }, package.GetSubFilePaths("Web").OrderByDescending(x => x));
            using (var reader = new StreamReader(package.GetFile("app.prg")))
                Assert.Equal("program", reader.ReadToEnd());
            // Only logo.png lies under Web/img, and its three bytes give a size of 3.
            Assert.Equal(3, package.GetFileSize(package.GetSubFilePaths("Web/img").ToList()));

            // A name not in the zip is the file next to the package.
            Assert.False(package.ContainsInZip("settings.xml"));
            Assert.True(package.Contains("settings.xml"));
            // MakeAbsolute joins the name with the folder that holds the package.
            Assert.Equal(Path.Combine(_folder, "settings.xml"), package.MakeAbsolute("settings.xml"));
            using (var reader = new StreamReader(package.GetFile("settings.xml")))
                Assert.Equal("<settings/>", reader.ReadToEnd());
        }

        [Fact]
        public void FileThatIsNotAConfigurationIsRefused()
        {
            // Both files load as null: one has an entry before any section header, the other is a
            // .txt file whose section holds a line without '='.
            Assert.Null(Package.Load(Write("notes.cfg", "Controller1=127.0.0.61\n[Controllers]\n")));
            Assert.Null(Package.Load(Write("readme.txt", "[Common]\nsome text\n")));

            var path = Path.Combine(_folder, "other.wupload");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("readme.txt", "no configuration here");
                zip.AddEntry("Sub/package.cfg", Text);
                zip.Save(path);
            }
            // package.cfg only under Sub/ is not taken as the package's configuration, so this zip
            // is refused too.
            Assert.Null(Package.Load(path));
        }

        [Fact]
        public void ZipSelectedFromThePackageFillsWorkflowData()
        {
            // An inner zip built in memory holds a default program pair of 7 and 5 bytes, and it
            // becomes app.zip inside the package.
            var inner = new MemoryStream();
            using (var zip = new ZipFile())
            {
                zip.AddEntry("PLC/default.prg", new byte[7]);
                zip.AddEntry("PLC/default.chk", new byte[5]);
                zip.Save(inner);
            }
            var path = Path.Combine(_folder, "upload.wupload");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("package.cfg", "[Upload]\nFile1=app.zip\n");
                zip.AddEntry("app.zip", inner.ToArray());
                zip.Save(path);
            }

            // WorkflowData reads its Configuration from the package set here, which the next line
            // relies on.
            var data = new WorkflowData(null) { Package = Package.Load(path) };
            // Selects each upload file name as a LocalFileObject, as the file page would; here the
            // only name is app.zip.
            data.SelectedUploadFiles = data.Configuration.UploadSection.GetUploadFileNames().Select(x => (FileObject)new LocalFileObject(x, x, false)).ToList();
            // Reads the entries of the zip files in the selection just set into ZipEntries.
            data.UpdateZipFileEntries();

            Assert.Equal(new[] { "PLC/default.prg", "PLC/default.chk" }, data.ZipEntries.Select(x => x.Path.Path));
            // The 7 and 5 bytes of the two entries give 12, the size of the contents inside
            // app.zip rather than the size of app.zip itself.
            Assert.Equal(12, data.SizeOfSelectedUploadFiles);
            // The default program inside the zip counts as a complete default program.
            Assert.True(data.HasDefaultFiles(data.SelectedUploadFiles));
        }
    }
}
