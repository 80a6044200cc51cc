/*
 * Drives the firmware update against StandInController instances. CreatePackage builds a .wup zip
 * whose control.xml sets the version and hardware ranges. Connect wires a Controller and a
 * FirmwareUpdateSequence to one StandInController, and RunUpdate runs the sequence's steps in
 * order. The tests check which controllers a package accepts, that a good update changes the
 * reported version, that a failed one is reported and diagnosed over SSH, and how
 * ControllerUpdateStatus queues and cancels its queries. Every host key is accepted for the
 * session, and credentials come from a TestLoginHandler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ControllerStandIn;
using Ionic.Zip;
using Oblerio.FirmwareUpdate.Series750;
using SydaRio.Communication;
using SydaRio.Communication.Ftp;
using SydaRio.Data;
using SydaRio.FirmwareUpdate;
using SydaRio.ViewModels;
using SydaRio.ViewModels.Dialogs;
using Xunit;

namespace SydaRio.Tests
{
    /// <summary>The firmware update: update packages, the update sequence and the diagnostics (addresses 127.0.0.50-59).</summary>
    public class FirmwareUpdateTests
    {
        /// <summary>A .wup package (a zip with control.xml and an image) for a 750-8202 with hardware index 2-9.</summary>
        private static string CreatePackage()
        {
            // A fresh name on each call, so tests running at the same time never share a package
            // file.
            var path = Path.Combine(Path.GetTempPath(), "fwu-" + Guid.NewGuid().ToString("N") + ".wup");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("control.xml",
                    "<ControlFile><FirmwareDescription Revision=\"03.11.02\" ReleaseIndex=\"23\" />" +
                    "<Device OrderNumber=\"750-8202\" MinHardwareIndex=\"2\" MaxHardwareIndex=\"9\" />" +
                    "<Upgrade MinVersion=\"03.00.00\" MaxVersion=\"03.11.01\" /><Downgrade MinVersion=\"03.11.03\" /></ControlFile>");
                // A zeroed 4096-byte image; the assertions depend only on the values in
                // control.xml.
                zip.AddEntry("firmware.img", new byte[4096]);
                zip.Save(path);
            }
            return path;
        }

        private static StandInController StartPfc(string address)
        {
            // Each controller keeps its files in a temp folder named after its address, and Start
            // brings it up before the caller connects.
            var controller = new StandInController(IPAddress.Parse(address), Path.Combine(Path.GetTempPath(), "fwu-" + address));
            controller.Start();
            return controller;
        }

        [Fact]
        public void PackageIsAcceptedOnlyForTheControllersItNames()
        {
            using (var file = new FirmwareUpdateFile(CreatePackage()))
            {
                Assert.Equal("03.11.02", file.SoftwareRevision);
                Assert.Equal("23", file.SoftwareReleaseIndex);
                // 3.10.8 lies inside the Upgrade range 03.00.00 to 03.11.01, and hardware index 4
                // lies inside 2 to 9, so the update is allowed.
                Assert.True(file.AllowsUpdate(new OrderNumber("750-8202"), new Version(3, 10, 8), 4));
                // 3.12.0 is above the Downgrade minimum 03.11.03, so going back to the package's
                // revision is allowed too.
                Assert.True(file.AllowsUpdate(new OrderNumber("750-8202"), new Version(3, 12, 0), 4));
                // 3.11.2 is the package's own revision and falls in neither range, so it is
                // refused.
                Assert.False(file.AllowsUpdate(new OrderNumber("750-8202"), new Version(3, 11, 2), 4));
                // Each of the two refusals changes one thing from the first case: the order number
                // here, and on the next line a hardware index of 1, below the minimum of 2.
                Assert.False(file.AllowsUpdate(new OrderNumber("750-8212"), new Version(3, 10, 8), 4));
                Assert.False(file.AllowsUpdate(new OrderNumber("750-8202"), new Version(3, 10, 8), 1));
            }
        }


        /// <summary>
        /// One set of seven durations, the first 100 ms and the rest 10 to 30 s, shared by the
        /// update sequence and the diagnostics service.
        /// </summary>
        private static readonly FirmwareUpdateTiming Timing = new FirmwareUpdateTiming(TimeSpan.FromMilliseconds(100),
            TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));

        /// <summary>The program's controller for a PFC stand-in, and the update sequence working through its ControllerImpl.</summary>
        private static Controller Connect(StandInController device, out SecurityManager security, out FirmwareUpdateSequence sequence, List<SequenceErrorInfo> errors)
        {
            security = new SecurityManager(null, null);
            // Answers every host-key question with a temporary accept, so SSH and SFTP connect
            // without a prompt.
            security.HandleSecurity += (s, e) => { e.Choice = AcceptHostKeyChoice.AcceptTemporarily; e.Handled = true; };
            var settings = new CommunicationSettings(new TestLoginHandler("root", "wago"), new FtpSettings { UseSftpIfSupported = true }, security);
            var controller = new Controller(settings) { Address = device.Address.ToString(), ConnectionType = ControllerConnectionType.Ethernet };

            // ControllerImpl wraps the controller for the sequence, and errors raised through
            // Progress are collected into the caller's list so that a failing assertion can print
            // them.
            sequence = new FirmwareUpdateSequence(new ControllerImpl(controller, security, 1), Timing);
            sequence.Progress += (s, e) => { if (e.InfoType == ProgressType.Error) errors.Add(e.ErrorInfo); };
            return controller;
        }

        private static bool RunUpdate(FirmwareUpdateSequence sequence)
        {
            using (var file = new FirmwareUpdateFile(CreatePackage()))
            {
                // Preparation, then download, then Update: a false from either of the first two
                // ends the run before Update. The package is disposed once it has been downloaded.
                if (!sequence.PrepareUpdate(true, default, default) || !sequence.DownloadFirmware(file, default, default))
                    return false;
            }
            return sequence.Update(default, default);
        }

        [Fact]
        public void UpdateInstallsThePackagesFirmwareOnTheController()
        {
            using (var device = StartPfc("127.0.0.50"))
            {
                var errors = new List<SequenceErrorInfo>();
                var controller = Connect(device, out _, out var sequence, errors);

                // The message joins the collected errors, so a failure shows the reason.
                Assert.True(RunUpdate(sequence), string.Join("; ", errors.Select(x => x.ToPrettyString())));
                Assert.True(controller.FetchControllerIdentification());
                // The identification is fetched again after the update and shows the package's
                // revision followed by its release index in brackets.
                Assert.Equal("03.11.02(23)", controller.Information.Identification.SoftwareVersion);
            }
        }

        [Fact]
        public void FailedUpdateIsReportedAndTheDiagnosticsReadAndResetTheControllersState()
        {
            using (var device = StartPfc("127.0.0.51"))
            {
                // Makes the controller fail its update with this text, which the test then looks
                // for in the reported error and in the log.
                device.FirmwareUpdateFailure = "flash write error";
                var errors = new List<SequenceErrorInfo>();
                var controller = Connect(device, out var security, out var sequence, errors);

                Assert.False(RunUpdate(sequence));
                // Exactly one error is reported for the failed update.
                var error = Assert.Single(errors);
                Assert.Equal(SequenceError.UpdateFailed, error.SequenceError);
                Assert.Contains("flash write error", error.ToPrettyString());

                var diagnostics = controller.CreateDiagnosticsService(Timing, security);
                // All the diagnostics calls run inside one SSH unlock scope, which ends with the
                // block.
                using (controller.Communication.UseSshWithUnlock())
                {
                    var info = diagnostics.GetCurrentDiagnosticsInfo();
                    Assert.Equal(FirmwareUpdateDiagnosticsState.Bad, info.DiagnosticsState);
                    Assert.Equal(FirmwareUpdateDeviceState.Error, info.DeviceState);
                    Assert.Contains(diagnostics.GetLogLines(), x => x.EndsWith("update failed (4): flash write error"));

                    // The reset returns the state it leaves through out info, and afterwards the
                    // controller reports its earlier firmware 03.10.08(22).
                    diagnostics.ResetDeviceToDefaultState(out info);
                    Assert.Equal(FirmwareUpdateDiagnosticsState.Good, info.DiagnosticsState);
                    Assert.Equal("03.10.08(22)", diagnostics.GetFirmwareRelatedDeviceInfos().FirmwareVersion);
                }
            }
        }

        /// <summary>
        /// The update state of a controller's row in the controller list. Mono's WindowsBase lacks the weak-event
        /// manager that the row's Information setter asks for after keeping the information.
        /// </summary>
        private static ControllerUpdateStatus UpdateStatus(StandInController device)
        {
            var controller = Connect(device, out var security, out _, new List<SequenceErrorInfo>());
            Assert.True(controller.FetchControllerIdentification());
            var item = new ControllerViewItem { IpAddress = device.Address.ToString() };
            try { item.Information = controller.Information; } catch (NotImplementedException) { }
            item.SecurityState = new ControllerSecurityStatus(item, security, () => false);
            // The configuration given to the status holds only an empty Timings section.
            return new ControllerUpdateStatus(item, ConfigurationFile.File.Load(new StringReader("[Timings]\n")));
        }

        [Fact]
        public void UpdateStatesAreQueriedOneAtATimeAndACancelledQueryIsSkippedUnlessRequestedAgain()
        {
            using (var first = StartPfc("127.0.0.52"))
            using (var second = StartPfc("127.0.0.53"))
            using (var third = StartPfc("127.0.0.54"))
            {
                var a = UpdateStatus(first);
                var b = UpdateStatus(second);
                var c = UpdateStatus(third);

                // b and c are queued before a's query has started on the busy thread pool; they wait
                // behind it, so their cancels (a log fetch, a reset) reach them.
                var busy = new ManualResetEventSlim();
                // 64 work items block on busy and hold the pool threads, so a's query stays queued
                // instead of running at once.
                for (int i = 0; i < 64; i++)
                    ThreadPool.QueueUserWorkItem(_ => busy.Wait());
                a.QueueUpdate();
                b.QueueUpdate();
                c.QueueUpdate();
                b.CancelUpdate();
                c.CancelUpdate();
                busy.Set();
                // Cancelling a queued query clears its waiting flag at once, and queuing it again
                // sets the flag back.
                Assert.False(b.WaitingForUpdateState);
                b.QueueUpdate();
                Assert.True(b.WaitingForUpdateState);

                // a and b get up to 60 s to finish; for b, the query that runs is the one asked
                // for a second time.
                Assert.True(SpinWait.SpinUntil(() => !a.WaitingForUpdateState && !b.WaitingForUpdateState, TimeSpan.FromSeconds(60)));
                Assert.Equal(ControllerUpdateStatus.State.Good, a._state);
                Assert.Equal(ControllerUpdateStatus.State.Good, b._state);
                // c was cancelled and never asked for again, so no state text appears within 2 s,
                // and SpinUntil returning false is the expected result.
                Assert.False(SpinWait.SpinUntil(() => c.UpdateStateText != null, TimeSpan.FromSeconds(2)));
            }
        }
    }
}
