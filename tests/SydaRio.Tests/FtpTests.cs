/*
 * Runs the project's FtpClient against StandInController instances, each on its own address with a
 * fresh root folder. The tests check file transfers over passive FTP, active FTP and SFTP, login
 * retries, SSH commands and host-key handling. Client builds the CommunicationSettings from a
 * Logins handler, FTP settings and a SecurityManager, and StartController records every controller
 * so that Dispose stops them. Logins hands out credentials from a queue and records each host-key
 * question, which lets the tests see whether and for whom the client asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ControllerStandIn;
using SydaRio.Communication;
using SydaRio.Communication.Ftp;
using SydaRio.Data;
using SydaRio.ViewModels.Dialogs;
using Xunit;

namespace SydaRio.Tests
{
    /// <summary>Files by FTP and SFTP, commands by SSH and host-key trust, through the project's FtpClient.</summary>
    public class FtpTests : IDisposable
    {
        /// <summary>
        /// The controllers started by this test, to be disposed after it.
        /// </summary>
        private readonly List<IDisposable> _toDispose = new List<IDisposable>();

        public void Dispose()
        {
            // Disposed in the reverse of the order they were started.
            foreach (var item in Enumerable.Reverse(_toDispose))
                item.Dispose();
        }

        private StandInController StartController(string address)
        {
            // Any folder left by an earlier run is removed, so each controller starts with an
            // empty root.
            var folder = Path.Combine(Path.GetTempPath(), "SydaRio.FtpTests." + address);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            var controller = new StandInController(IPAddress.Parse(address), folder);
            controller.Start();
            _toDispose.Add(controller);
            return controller;
        }

        private FtpClient Client(StandInController controller, Logins logins, SecurityManager security = null, FtpSettings ftpSettings = null)
        {
            // When no SecurityManager is passed, one is made whose first argument returns false,
            // and FtpSettings take their defaults when none are given.
            var settings = new CommunicationSettings(logins, ftpSettings ?? new FtpSettings(), security ?? new SecurityManager(() => false, null));
            return new FtpClient(new Uri("ftp://" + controller.Address), settings);
        }

        [Theory]
        [InlineData("127.0.0.20", false, false)]
        [InlineData("127.0.0.28", false, true)]
        [InlineData("127.0.0.21", true, false)]
        public void UploadListDownloadAndDeleteFileAndDirectory(string address, bool sftp, bool activeFtp)
        {
            var controller = StartController(address);
            // Active mode also turns on the local port limit, which gives the ports 40020 to
            // 40029.
            var ftpSettings = new FtpSettings { IsActiveFtpModeSelected = activeFtp, IsLimitationOptionForLocalPortsSelected = activeFtp, LowerFtpPort = "40020", HighestFtpPort = "40029" };
            var client = Client(controller, new Logins(new Credentials("admin", "wago")), null, ftpSettings);
            // The argument chooses SFTP, and the two checks that follow show the client runs in
            // the mode asked for, active or not.
            Assert.True(client.Connect(sftp));
            Assert.Equal(sftp, client.IsSftp);
            Assert.Equal(activeFtp, client.IsActiveFtp);

            var content = Encoding.UTF8.GetBytes("hello controller");
            Assert.True(client.CreateNewDirectory("/dir", true));
            // The upload reads a.txt from a memory stream into /dir, which the previous line
            // created.
            using (var cancel = new CancellationTokenSource())
                Assert.Equal(FtpResult.Ok, client.UploadFile(new FTPFile(new MemoryStream(content), "a.txt"), "/dir", cancel.Token));
            var entry = client.GetDirectoryContents("/dir").Single();
            Assert.Equal("a.txt", entry.Name);
            Assert.False(entry.IsDirectory);
            Assert.True(client.GetDirectoryContents("/").Single(e => e.Name == "dir").IsDirectory);

            var local = Path.GetTempFileName();
            // Downloads into a temp file and compares bytes, so the round trip is checked exactly.
            Assert.Equal(FtpResult.Ok, client.DownloadFile(new FTPFile("/dir/a.txt", local)));
            Assert.Equal(content, File.ReadAllBytes(local));

            Assert.True(client.DeleteFile("a.txt", "/dir"));
            Assert.True(client.DeleteDirectory("dir", "/"));
            Assert.DoesNotContain(client.GetDirectoryContents("/"), e => e.Name == "dir");
            // The deletion is checked on the controller's disk as well as through the listing.
            Assert.False(Directory.Exists(Path.Combine(controller.RootFolder, "dir")));
            client.Dispose();
        }

        [Fact]
        public void FtpWrongPasswordAsksForOtherCredentials()
        {
            var controller = StartController("127.0.0.22");
            // The first credentials fail, and Logins gives the second pair on the next request.
            var logins = new Logins(new Credentials("admin", "wrong"), new Credentials("admin", "wago"));
            var client = Client(controller, logins);
            var events = new List<bool>();
            client.LoginEventOccurred += (s, e) => events.Add(e.Success);

            Assert.True(client.Connect());
            // One failed and one successful login event, in that order.
            Assert.Equal(new[] { false, true }, events);
            client.Dispose();
        }

        [Fact]
        public void UploadReplacesAFileAndGoesToTheDirectoryAskedForAfterAFailureAndAReconnect()
        {
            var controller = StartController("127.0.0.23");
            Directory.CreateDirectory(Path.Combine(controller.RootFolder, "dir"));
            File.WriteAllText(Path.Combine(controller.RootFolder, "dir", "a.txt"), "old");
            // Two copies: each credentials request takes one from the queue, so a later login,
            // such as the reconnect, still finds one.
            var client = Client(controller, new Logins(new Credentials("admin", "wago"), new Credentials("admin", "wago")));
            Assert.True(client.Connect());
            Func<string, FTPFile> file = name => new FTPFile(new MemoryStream(Encoding.UTF8.GetBytes("new content")), name);

            using (var cancel = new CancellationTokenSource())
                Assert.Equal(FtpResult.Ok, client.UploadFile(file("a.txt"), "/dir", cancel.Token));
            Assert.Equal("new content", File.ReadAllText(Path.Combine(controller.RootFolder, "dir", "a.txt")));

            // An upload into a directory that does not exist fails, twice in a row.
            Assert.Equal(FtpResult.Error, client.UploadFile(file("b.txt"), "/missing"));
            Assert.Equal(FtpResult.Error, client.UploadFile(file("b.txt"), "/missing"));
            // After a new Connect, the next upload still lands in /dir, the directory it names.
            Assert.True(client.Connect());
            Assert.Equal(FtpResult.Ok, client.UploadFile(file("b.txt"), "/dir"));
            Assert.True(File.Exists(Path.Combine(controller.RootFolder, "dir", "b.txt")));
            client.Dispose();
        }

        [Fact]
        public void SshCommandGivesItsOutputAndExitStatus()
        {
            var controller = StartController("127.0.0.24");
            var client = Client(controller, new Logins(new Credentials("root", "wago")));
            Assert.True(client.Connect(true, true));

            // The shell's error text comes back as the command's output, ending newline included.
            Assert.Equal("sh: nosuchtool: not found\n", client.ExecuteSecureShellCommand("nosuchtool --help"));
            // Two commands on one line: the output holds the controller's order number, then the
            // exit status 0 printed by echo $?.
            Assert.Equal(controller.OrderNumber + "\n0\n", client.ExecuteSecureShellCommand("/etc/config-tools/get_typelabel_value ORDER; echo $?"));
            client.Dispose();
        }

        [Theory]
        [InlineData("127.0.0.25", AcceptHostKeyChoice.AcceptTemporarily, true)]
        [InlineData("127.0.0.26", AcceptHostKeyChoice.Deny, false)]
        public void UnknownHostKeyIsOfferedToTheUser(string address, AcceptHostKeyChoice choice, bool connects)
        {
            var controller = StartController(address);
            // The answer the user gives when the unknown key is offered.
            var logins = new Logins(new Credentials("admin", "wago")) { HostKeyChoice = choice };
            var security = new SecurityManager(null, null);
            var client = Client(controller, logins, security);

            Assert.Equal(connects, client.Connect(true));
            // Exactly one question, for this address, whatever the answer is.
            Assert.Equal(new[] { address }, logins.HostKeyQueries);
            // The key is stored in the SecurityManager even when it is denied, and its OpenSSH
            // text plus a newline equals the controller's host key.
            Assert.Equal(controller.SshHostKey + "\n", security.GetInfo(address).Key.ToStringOpenSSH(""));
            // A denied key leaves HostNotValidated as the reason for not connecting.
            if (!connects)
                Assert.Equal(FtpNotConnectedReason.HostNotValidated, client.NotConnectedReason);
            client.Dispose();
        }

        [Theory]
        [InlineData("127.0.0.27", true, "wago")]
        [InlineData("127.0.0.29", false, "oblerio")]
        public void AcceptAllAndDenyAllDecideForANewHostKey(string address, bool acceptAll, string password)
        {
            var controller = StartController(address);
            // The controller's admin password becomes the one this case logs in with.
            controller.Users["admin"] = password;
            var logins = new Logins(new Credentials("admin", password));
            var security = new SecurityManager(null, null);
            // AcceptAll or DenyAll decides for every key, so the assertions below expect no
            // host-key question to reach Logins.
            if (acceptAll)
                security.AcceptAll();
            else
                security.DenyAll();
            var client = Client(controller, logins, security);

            Assert.Equal(acceptAll, client.Connect(true));
            Assert.Empty(logins.HostKeyQueries);
            client.Dispose();
        }

        /// <summary>Hands out the given credentials one after the other and answers the host-key question.</summary>
        private sealed class Logins : ILoginHandler
        {
            private readonly Queue<Credentials> _credentials;

            public Logins(params Credentials[] credentials)
            {
                // Credentials are handed out in the order they were given.
                _credentials = new Queue<Credentials>(credentials);
            }

            /// <summary>
            /// Deny, unless a test sets another choice.
            /// </summary>
            public AcceptHostKeyChoice HostKeyChoice { get; set; } = AcceptHostKeyChoice.Deny;
            public List<string> HostKeyQueries { get; } = new List<string>();
            /// <summary>
            /// Reports that no user can be asked for more credentials.
            /// </summary>
            public bool CanQueryUser => false;

            /// <summary>
            /// Each call removes one set from the queue, and the result is null once the queue is
            /// empty.
            /// </summary>
            public Credentials GetCredentials(CredentialType type, string controllerString, LoginType loginType) =>
                _credentials.Count > 0 ? _credentials.Dequeue() : null;

            public AcceptHostKeyChoice QueryAcceptHostKey(string address)
            {
                HostKeyQueries.Add(address);
                return HostKeyChoice;
            }

            /// <summary>
            /// These members do nothing, and no test here checks them.
            /// </summary>
            public void Invalidate(CredentialType type) { }
            public void PushCredentials(CredentialType type, Credentials credentials, string controllerString) { }
            public void InitDefaultCredentials() { }
            public void SetKnownGood(CredentialType type, string controllerString, Credentials credentials) { }
        }
    }
}
