using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using ControllerStandIn;
using Oblerio.DRM.Client.Contract.Device.Synchronization;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Communication;
using SydaRio.Communication.Ftp;
using SydaRio.Communication.Drm;
using SydaRio.Data;
using SydaRio.Drm;
using SydaRio.Properties;
using Xunit;

namespace SydaRio.Tests
{
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// Two article order numbers shared by the tests; only the catalogue files give them a
        /// description.
        /// </summary>
        private const string Runtime = "2759-0213 / 0210-1000";
        private const string Visu = "2759-0213 / 0210-1001";

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own GUID-named
        /// folder and no files are shared between tests.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "LicenceTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects every DrmIntegration built by NewDrm so that Dispose can shut each one down.
        /// </summary>
        private readonly List<DrmIntegration> _drms = new List<DrmIntegration>();

        public LicenceTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            _drms.ForEach(d => d.Shutdown());
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Builds a well-formed test key from seven groups of five c, then a group of four c
        /// followed by n; for example, Key('A', 1) ends in "-AAAA1". Tests vary c and n so that
        /// every key is distinct.
        /// </summary>
        private static string Key(char c, int n) => string.Join("-", Enumerable.Repeat(new string(c, 5), 7)) + "-" + new string(c, 4) + n;

        /// <summary>Places licences into the repository's file: key;article;status;registration;hardware id;MAC;customer.</summary>
        private void PlaceLicenses(params string[] lines)
        {
            // Overwrites the whole file on each call, so only the lines of the latest call remain.
            File.WriteAllLines(Path.Combine(_folder, "drm.licenses"), lines);
        }

        private DrmIntegration NewDrm(bool allowOnline = false)
        {
            // AllowOnline is false unless a test asks for it; the tests that do use it to reach
            // the refusing service.
            var drm = new DrmIntegration(() => false) { AllowOnline = allowOnline };
            // As with --owndrmrepo, the repository lies in a folder of its own.
            typeof(DrmIntegration).GetProperty(nameof(DrmIntegration.LicenseRepositoryDataFolder)).SetValue(drm, _folder);
            // The native licence decrypter is a Windows library; Mono has no kernel32 to load it with.
            typeof(DrmIntegration).GetField("_hDrmCoreLibrary", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(drm, new IntPtr(1));
            // Tests may call NewDrm again to get a fresh instance that rereads what an earlier one
            // persisted to the folder.
            _drms.Add(drm);
            return drm;
        }

        [Fact]
        public void RepositoryListsRuntimeLicencesOfItsFolderWithTheirArticles()
        {
            // The third licence belongs to an article of category Engineering and is expected to
            // be left out; only the two Runtime-category licences are listed.
            PlaceLicenses(
                $"{Key('A', 1)};{Runtime};Free;Personal;;;Contoso",
                $"{Key('A', 2)};{Visu};Assigned;Anonymous;0A0B;00:30:DE:00:00:01;",
                $"{Key('A', 3)};9999-0001 / 0001-0001;Free;Anonymous;;;");
            File.WriteAllText(Path.Combine(_folder, "drm.articles"),
                $"{Runtime};213;;0;1;1;Runtime;Runtime PLC\n{Visu};213;;0;1;1;Runtime;Runtime VISU\n9999-0001 / 0001-0001;1;;0;1;1;Engineering;Tool\n");

            // Sorting by key puts A1 at index 0 and A2 at index 1.
            var licenses = NewDrm().LicenseRepository.GetLicenses().OrderBy(l => l.LicenseKey).ToList();

            Assert.Equal(new[] { Key('A', 1), Key('A', 2) }, licenses.Select(l => l.LicenseKey));
            Assert.Equal("Runtime PLC", licenses[0].ArticleInfo.ArticleDescription);
            Assert.Equal(LicenseStatus.Free, licenses[0].Status);
            Assert.Equal("Contoso", licenses[0].CustomerName);
            Assert.Equal(LicenseStatus.Assigned, licenses[1].Status);
            Assert.Equal("0A0B", licenses[1].HardwareId);
        }

        [Fact]
        public void WithoutACatalogueTheShippedOneIsCopied()
        {
            // No drm.articles is written here, so the article info must come from the catalogue
            // copied into the folder.
            PlaceLicenses($"{Key('B', 1)};{Runtime};Free;Personal;;;");

            var drm = NewDrm();

            Assert.NotNull(drm.LicenseRepository.GetLicenses().Single().ArticleInfo);
            Assert.True(File.Exists(Path.Combine(_folder, "drm.articles")));
            Assert.False(drm.FindArticle(Visu).IsFlexible);
        }

        [Fact]
        public void AddingAKeyEndsInTheServicesRefusal()
        {
            PlaceLicenses($"{Key('C', 1)};{Runtime};Free;Personal;;;");
            var repository = NewDrm(allowOnline: true).LicenseRepository;

            // A new key goes to the service and is refused. A key already in the repository is
            // reported as AlreadyExisting, and the short string as InvalidLicenseKey. None of the
            // three changes the repository.
            var refused = repository.Add(Key('C', 2), "Contoso", CancellationToken.None);
            var existing = repository.Add(Key('C', 1), null, CancellationToken.None);
            var invalid = repository.Add("ABCDE-12345", null, CancellationToken.None);

            Assert.Null(refused.License);
            Assert.Equal(Resources.Drm_AddLicenseError_ServiceNotAvailable, refused.ErrorText);
            Assert.Equal(AddLicenseError.AlreadyExisting, existing.Error);
            Assert.Equal(AddLicenseError.InvalidLicenseKey, invalid.Error);
            Assert.Single(repository.GetLicenses());
        }

        [Fact]
        public void RefreshingFromTheServiceIsRefused()
        {
            var drm = NewDrm(allowOnline: true);

            // The service call surfaces as an AggregateException wrapping the connection error, so
            // the inner exception is checked.
            var e = Assert.Throws<AggregateException>(() => drm.SynchronizeWithService());

            Assert.IsType<Oblerio.DRM.Client.Contract.Integration.Exceptions.ServiceConnectionErrorException>(e.InnerException);
        }

        [Fact]
        public void RemovingALicenceDeletesItFromTheFolder()
        {
            PlaceLicenses(
                $"{Key('D', 1)};{Runtime};Free;Personal;;;Contoso",
                $"{Key('D', 2)};{Runtime};Free;Anonymous;;;");
            var repository = NewDrm(allowOnline: true).LicenseRepository;
            var deleted = new List<string>();
            repository.LicensesDeleted += (s, e) => deleted.AddRange(e.AffectedLicenses.Select(l => l.LicenseKey));
            var licenses = repository.GetLicenses().ToList();

            // The personal licence is removed locally without asking the service.
            var removed = repository.Remove(licenses[0], CancellationToken.None);
            // An anonymous licence goes back to the service, which refuses.
            var kept = repository.Remove(licenses[1], CancellationToken.None);

            Assert.Equal(Key('D', 1), removed.License.LicenseKey);
            Assert.Null(kept.License);
            Assert.Equal(Resources.Drm_DeleteLicenseError_ServiceNotAvailable, kept.ErrorText);
            // LicensesDeleted fired only for the licence that was actually removed.
            Assert.Equal(new[] { Key('D', 1) }, deleted);
            // A fresh instance reads the folder, which proves the removal was persisted.
            Assert.Equal(new[] { Key('D', 2) }, NewDrm().LicenseRepository.GetLicenses().Select(l => l.LicenseKey));
        }

        [Fact]
        public void LockerReservesFreeLicencesPerControllerAndWritesTheUsageList()
        {
            PlaceLicenses(
                $"{Key('E', 1)};{Runtime};Free;Personal;;;Contoso",
                $"{Key('E', 2)};{Runtime};Reset;Personal;;;Contoso",
                $"{Key('E', 3)};{Runtime};Assigned;Personal;0A0B;;Contoso",
                $"{Key('E', 4)};{Visu};Free;Anonymous;;;");
            // E3 is assigned to a hardware id and E4 belongs to the other article, so only E1
            // (Free) and E2 (Reset) can satisfy Runtime requirements.
            var locker = NewDrm().LicenseLocker;
            // The test calls Reset and then FetchAvailableArticles before any LockLicenses call.
            locker.Reset();
            locker.FetchAvailableArticles();
            List<LockLicenseRequirement> Require(int count) =>
                new List<LockLicenseRequirement> { new LockLicenseRequirement { OrderNumber = new OrderNumber(Runtime), Count = count } };
            var first = Require(1);
            var second = Require(1);

            // Naming E2 in the third argument leads to E2 being reserved for the first request;
            // the second request then takes E1.
            locker.LockLicenses(first, null, new List<string> { Key('E', 2) }, new List<string>());
            locker.LockLicenses(second, null, new List<string>(), new List<string>());
            // Both reservable Runtime licences are taken, so a third request of one throws.
            Assert.Throws<LicenseLocker.NotEnoughLicensesException>(() => locker.LockLicenses(Require(1), null, new List<string>(), new List<string>()));

            var forFirst = locker.Pull(first[0].LockedLicenses.Single());
            var forSecond = locker.Pull(second[0].LockedLicenses.Single());
            Assert.Equal(Key('E', 2), forFirst.LicenseKey);
            Assert.Equal(Key('E', 1), forSecond.LicenseKey);
            // Each locked licence can be pulled once; after both are pulled, nothing is left for
            // Runtime.
            Assert.Null(locker.Pull(new OrderNumber(Runtime)));

            // Usages are added in the order .42 then .41, yet the list below has .41 in the first
            // row after the header.
            locker.AddUsage("127.0.0.42", "00:30:DE:00:00:02", forSecond);
            locker.AddUsage("127.0.0.41", "00:30:DE:00:00:01", forFirst);
            var csv = new MemoryStream();
            locker.WriteUsageList(csv);
            // Splits on either line ending and drops empty entries, so a trailing newline adds no
            // line.
            var lines = Encoding.UTF8.GetString(csv.ToArray()).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            // One header line plus one row per usage.
            Assert.Equal(3, lines.Length);
            // The list starts with a UTF-8 byte order mark and uses semicolons as separators.
            Assert.StartsWith("\uFEFF" + Resources.SelectController_Column_IP + ";", lines[0]);
            // Row layout: IP, MAC, an empty field, order number, the description from the shipped
            // catalogue, the shortened key, the customer, then a trailing empty field.
            Assert.Equal($"127.0.0.41;00:30:DE:00:00:01;;{Runtime};Runtime PLC 300;{Key('E', 2).ShortenLicenseKey()};Contoso;", lines[1]);
            Assert.StartsWith("127.0.0.42;", lines[2]);
        }

        [Fact]
        public void SynchronizationRemovesALicenceFromTheControllerAndWritesOneFromTheRepository()
        {
            PlaceLicenses(
                $"{Key('F', 1)};{Runtime};Free;Personal;;;Contoso",
                $"{Key('G', 1)};{Visu};Assigned;Personal;;;Contoso");
            var drm = NewDrm();
            var licenses = drm.LicenseRepository.GetLicenses().ToList();
            var statuses = new List<string>();
            // Each status update is recorded as the key's first letter and the new status, for
            // example "F=Assigned".
            drm.LicenseRepository.LicensesStatusUpdated += (s, e) => statuses.AddRange(e.AffectedLicenses.Select(l => $"{l.LicenseKey[0]}={l.Status}"));
            using (var standIn = new StandInController(IPAddress.Parse("127.0.0.40"), Path.Combine(_folder, "controller")))
            {
                // The VISU licence is on the controller, in the licence stand-in's plain block.
                standIn.WbcLicenses[0] = new List<WbcLicense>
                {
                    new WbcLicense("Contoso", Encoding.UTF8.GetBytes($"LICENSE;{Key('G', 1).ShortenLicenseKey()};{Key('G', 1)};{Visu};;Contoso\n"))
                };
                standIn.Start();
                var controller = new Controller(new CommunicationSettings(null, new FtpSettings(), null)) { Address = "127.0.0.40", ConnectionType = ControllerConnectionType.Ethernet };
                // Identification is read before the controller's communication is used for
                // licences.
                controller.Information.ReadIdentification();
                var comm = controller.Communication;

                using (var licensesComm = new DrmLicenseCommunication(comm, controller.Information, drm, null))
                {
                    var onController = licensesComm.ReadLicenses().ToList();
                    // One assignment for the device both adds F1 from the repository and removes
                    // G1 as read from the controller.
                    var assignment = new DrmDeviceLicensesAssignment { DeviceId = drm.GetDeviceId(comm), Storage = StorageLocation.Device };
                    assignment.Add(licenses[0]);
                    assignment.Remove(onController.Single());

                    // Blocks on Result, so any failure surfaces here and the single device result
                    // is inspected.
                    var result = drm.Synchronization.SynchronizeAsync(new[] { assignment }, new RetrySettings()).Result.DeviceSynchronizationResults.Single();

                    Assert.True(result.IsSynchronizationSuccessful, result.FailedReason.ToString());
                    Assert.Equal(Key('G', 1), onController[0].LicenseKey);
                    // After synchronization, the controller holds only F1.
                    Assert.Equal(new[] { Key('F', 1) }, licensesComm.LastReadLicenses.Select(l => l.LicenseKey));
                }
            }

            // F1 became Assigned and the removed G1 became Reset, reported in that order.
            Assert.Equal(new[] { "F=Assigned", "G=Reset" }, statuses);
            var stored = NewDrm().LicenseRepository.GetLicenses().ToList();
            // A fresh instance shows both statuses persisted, and F1 now carries a hardware id.
            Assert.Equal(new[] { LicenseStatus.Assigned, LicenseStatus.Reset }, stored.Select(l => l.Status).ToArray());
            Assert.NotNull(stored[0].HardwareId);
        }
    }
}
