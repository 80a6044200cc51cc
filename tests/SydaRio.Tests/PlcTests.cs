/*
 * Exercises the PlcHandler wrapper against a StandInController that runs as a non-PFC controller
 * with a 500 ms reset downtime, each test on its own loopback address with a freshly emptied
 * folder. Connect builds an Ethernet handler and asserts that its connect returns Ok. The tests
 * cover credential retry on connect, browser login levels, file and directory handling, run-state
 * commands with a reset, and a connect that fails through both PlcHandler and
 * ControllerCommunication. LoginHandlerStub feeds logins from a queue, so each test fixes exactly
 * which credentials are tried and in what order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ControllerStandIn;
using PlcHandlerNet;
using SydaRio.Communication;
using SydaRio.Communication.PlcHandler;
using SydaRio.Data;
using SydaRio.ViewModels.Dialogs;
using Xunit;

namespace SydaRio.Tests
{
    /// <summary>The PLC handler wrapper against the controller stand-in's PLC runtime (a 750 with drives).</summary>
    public class PlcTests
    {
        private static StandInController StartController(string address)
        {
            // The folder is deleted first so files from an earlier run at the same address don't
            // show up in directory listings.
            var folder = Path.Combine(Path.GetTempPath(), "plc-tests", address);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            // A 500 ms ResetDownTime is what the reset test waits out with its 1-second sleep.
            var controller = new StandInController(IPAddress.Parse(address), folder)
            {
                IsPfc = false,
                ResetDownTime = TimeSpan.FromMilliseconds(500)
            };
            controller.Start();
            return controller;
        }

        private static IPlcHandler Connect(string address, LoginHandlerStub logins = null)
        {
            var handler = new PlcHandler(address, ControllerConnectionType.Ethernet);
            // Connect reports refusal as an Error value rather than throwing; the settings carry
            // only the login handler, with the other two arguments null.
            Assert.Equal(Error.Ok, handler.Connect(new CommunicationSettings(logins ?? new LoginHandlerStub(), null, null)));
            return handler;
        }

        [Fact]
        public void Runtime3ConnectAsksAgainAfterRefusedCredentialsAndKeepsTheGoodOnes()
        {
            using (var controller = StartController("127.0.0.30"))
            {
                // The wrong password comes first, then the controller's real admin password; the
                // handler must invalidate the refused one, try the next, and report the working
                // one through SetKnownGood.
                var logins = new LoginHandlerStub(new Credentials("admin", "wrong"), new Credentials("admin", controller.Users["admin"]));
                using (var handler = new PlcHandler("127.0.0.30", ControllerConnectionType.Ethernet, true))
                {
                    Assert.Equal(Error.Ok, handler.Connect(new CommunicationSettings(logins, null, null)));
                    Assert.Equal(controller.Users["admin"], logins.KnownGood.Password);
                }

                // The login handler has nothing more to offer: the connect gives up.
                var refused = new LoginHandlerStub(new Credentials("admin", "wrong"));
                using (var handler = new PlcHandler("127.0.0.30", ControllerConnectionType.Ethernet, true))
                {
                    // After the single refusal the queue is empty, so GetCredentials returns null
                    // and Connect ends with ErrorCommunication without ever calling SetKnownGood.
                    Assert.Equal(Error.ErrorCommunication, handler.Connect(new CommunicationSettings(refused, null, null)));
                    Assert.Null(refused.KnownGood);
                }
            }
        }

        [Fact]
        public void BrowserLoginGivesAdminRightsOnlyForTheRuntimeCredentials()
        {
            using (var controller = StartController("127.0.0.31"))
            using (var handler = Connect("127.0.0.31"))
            {
                // A wrong password gives InvalidCredentials, the user entry gets guest level, and
                // only the controller's admin entry gets admin level.
                Assert.Equal(LoginState.InvalidCredentials, handler.ExecuteLogin("admin", "wrong"));
                Assert.Equal(LoginState.BROWSER_GUEST, handler.ExecuteLogin("user", controller.Users["user"]));
                Assert.Equal(LoginState.BROWSER_ADMIN, handler.ExecuteLogin("admin", controller.Users["admin"]));
            }
        }

        [Fact]
        public void UploadedFileIsListedReadBackAndDeleted()
        {
            using (var controller = StartController("127.0.0.32"))
            using (var handler = Connect("127.0.0.32"))
            {
                var local = Path.GetTempFileName();
                // The content includes 0 and 255 bytes, and the download below is compared with it
                // byte for byte.
                File.WriteAllBytes(local, new byte[] { 1, 2, 3, 0, 255 });
                Assert.Equal(Error.Ok, handler.UploadFile(local, "/PLC/program.prg"));

                // The upload used /PLC/... and the listing uses A:/PLC, so paths with and without
                // the A: prefix name the same folder.
                Assert.Equal(new[] { "program.prg" }, handler.GetDirectoryContents("A:/PLC").Select(x => x.Name).ToArray());
                Assert.True(handler.GetDirectoryContents("A:").Single(x => x.Name == "PLC").IsDirectory);

                var copy = Path.GetTempFileName();
                Assert.Equal(Error.Ok, handler.DownloadFile("A:/PLC/program.prg", copy));
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(copy));

                Assert.Equal(Error.Ok, handler.DeleteFile("A:/PLC/program.prg"));
                // After the delete, the /PLC listing is empty and a download of the removed file
                // doesn't return Ok.
                Assert.Empty(handler.GetDirectoryContents("/PLC"));
                Assert.NotEqual(Error.Ok, handler.DownloadFile("/PLC/program.prg", copy));
                // Listing S: on this controller returns null rather than an empty list.
                Assert.Null(handler.GetDirectoryContents("S:"));
                File.Delete(local);
                File.Delete(copy);
            }
        }

        [Fact]
        public void DirectoryIsCreatedByBrowserCommandAndRemoved()
        {
            using (var controller = StartController("127.0.0.33"))
            using (var handler = Connect("127.0.0.33"))
            {
                // Creation succeeds under an existing folder but returns ErrorGeneral when the
                // parent /missing doesn't exist.
                Assert.Equal(Error.Ok, handler.CreateDirectory("/PLC/data"));
                Assert.True(handler.DirectoryExists("/PLC/data"));
                Assert.Equal(Error.ErrorGeneral, handler.CreateDirectory("/missing/data"));

                Assert.Equal(Error.Ok, handler.DeleteDirectory("/PLC/data"));
                Assert.False(handler.DirectoryExists("/PLC/data"));
            }
        }

        [Fact]
        public void CommandsChangeTheRunStateAndAResetDropsTheLinkForAMoment()
        {
            using (var controller = StartController("127.0.0.34"))
            using (var handler = Connect("127.0.0.34"))
            {
                // After each command, IsApplicationRunning confirms the run state.
                Assert.Equal(Error.Ok, handler.SendCommand(PlcCommand.Stop));
                Assert.False(handler.IsApplicationRunning());
                Assert.Equal(Error.Ok, handler.SendCommand(PlcCommand.Run));
                Assert.True(handler.IsApplicationRunning());

                // The cold-start reset is accepted, then the controller is down for ResetDownTime,
                // so an immediate GetStatus fails; after 1 s the same handler answers Ok and is
                // connected again without a new Connect call.
                Assert.Equal(Error.Ok, handler.SendCommand(PlcCommand.RESET_COLDSTART));
                Assert.Equal(Error.ErrorCommunication, handler.GetStatus());
                Thread.Sleep(1000);
                Assert.Equal(Error.Ok, handler.GetStatus());
                Assert.True(handler.IsConnected);
            }
        }

        [Fact]
        public void AHandlerThatCannotConnectIsDisposedAndLeavesItsAddressToTheNextUser()
        {
            // a connection type without a PLC handler ini: Connect throws before it makes a Plc
            using (var handler = new PlcHandler("127.0.0.35", ControllerConnectionType.None))
            {
                // For the None type, Connect throws ArgumentNullException, and the handler must
                // still dispose cleanly afterwards.
                Assert.Throws<ArgumentNullException>(() => handler.Connect(new CommunicationSettings(new LoginHandlerStub(), null, null)));
            }

            var communication = new ControllerCommunication(new CommunicationSettings(new LoginHandlerStub(), null, null)) { Address = "127.0.0.36", Type = ControllerConnectionType.None };
            // ControllerCommunication fails the same way from Poke. A second Poke on another
            // thread must also throw within 10 seconds, which shows the failed attempt doesn't
            // keep the address held and block the next caller.
            Assert.Throws<ArgumentNullException>(() => communication.Poke());
            var other = System.Threading.Tasks.Task.Run(() => Assert.Throws<ArgumentNullException>(() => communication.Poke()));
            Assert.True(other.Wait(TimeSpan.FromSeconds(10)));
        }

        /// <summary>Hands out the given credentials in turn, then none.</summary>
        private sealed class LoginHandlerStub : ILoginHandler
        {
            /// <summary>
            /// Holds the pending logins, front first; GetCredentials peeks without removing, so the
            /// same login is offered again until Invalidate drops it.
            /// </summary>
            private readonly Queue<Credentials> _credentials;

            public LoginHandlerStub(params Credentials[] credentials)
            {
                _credentials = new Queue<Credentials>(credentials);
            }

            /// <summary>
            /// Holds the last credentials given to SetKnownGood, or null if none were.
            /// </summary>
            public Credentials KnownGood { get; private set; }

            public bool CanQueryUser => false;

            public Credentials GetCredentials(CredentialType type, string controllerString, LoginType loginType)
            {
                // Once the queue is empty this returns null, and the handler under test treats
                // that as having no more logins to try.
                return _credentials.Count > 0 ? _credentials.Peek() : null;
            }

            public void Invalidate(CredentialType type)
            {
                // This dequeues the front without checking the count, so a call on an empty queue
                // throws InvalidOperationException.
                _credentials.Dequeue();
            }

            public void SetKnownGood(CredentialType type, string controllerString, Credentials credentials)
            {
                KnownGood = credentials;
            }

            public void PushCredentials(CredentialType type, Credentials credentials, string controllerString)
            {
            }

            public void InitDefaultCredentials()
            {
            }

            public AcceptHostKeyChoice QueryAcceptHostKey(string address)
            {
                // Every host-key question is answered with DenyAll.
                return AcceptHostKeyChoice.DenyAll;
            }
        }
    }
}
