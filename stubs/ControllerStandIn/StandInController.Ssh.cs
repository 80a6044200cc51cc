// The controller stand-in's SSH server (Microsoft.DevTunnels.Ssh in process) on port 22 or SshPort:
// password login against Users, exec answered by RunShellCommand, and the sftp subsystem piped to
// Debian's sftp-server over the stand-in's folder. Mono lacks ECDSA and ECDH, so it settles on an
// RSA host key and Diffie-Hellman.
using System;
using System.Diagnostics;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;
using Microsoft.DevTunnels.Ssh.Tcp;
using SshBuffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace ControllerStandIn
{
    public partial class StandInController
    {
        private const string SftpServerPath = "/usr/lib/openssh/sftp-server";

        private SshServer _sshServer;
        private IKeyPair _sshHostKey = new SshRsaHostKey();

        /// <summary>The SSH port; 22 as on the device.</summary>
        public int SshPort { get; set; } = 22;

        /// <summary>The host key's public part as an OpenSSH line ("ssh-rsa base64").</summary>
        public string SshHostKey => "ssh-rsa " + Convert.ToBase64String(_sshHostKey.GetPublicKeyBytes(Rsa.KeyAlgorithmName).ToArray());

        /// <summary>Gives the controller a new host key, as a reinstalled device has; new sessions get it.</summary>
        public void RenewSshHostKey()
        {
            _sshHostKey = new SshRsaHostKey();
            if (_sshServer != null)
                _sshServer.Credentials = new SshServerCredentials(_sshHostKey);
        }

        partial void StartSsh()
        {
            var configuration = new SshSessionConfiguration();
            // DH group 14 alone: the 4096-bit group 16 takes seconds per login under Mono
            configuration.KeyExchangeAlgorithms.Clear();
            configuration.KeyExchangeAlgorithms.Add(SshAlgorithms.KeyExchange.DHGroup14Sha256);
            _sshServer = new SshServer(configuration, new TraceSource("StandInController.Ssh"))
            {
                Credentials = new SshServerCredentials(_sshHostKey),
            };
            _sshServer.SessionOpened += (s, session) =>
            {
                if (!Online) session.Dispose();
            };
            _sshServer.SessionAuthenticating += (s, e) =>
            {
                if (Online && e.AuthenticationType == SshAuthenticationType.ClientPassword
                    && e.Username != null && Users.TryGetValue(e.Username, out var password) && password == e.Password)
                    e.AuthenticationTask = Task.FromResult(new ClaimsPrincipal(new ClaimsIdentity(e.Username)));
            };
            _sshServer.ChannelOpening += (s, e) =>
            {
                var stream = new SshStream(e.Channel);
                e.Channel.Request += (s2, r) =>
                {
                    if (!Online)
                    {
                        e.Channel.Session.Dispose();
                    }
                    else if (r.RequestType == ChannelRequestTypes.Command)
                    {
                        var command = r.Request.ConvertTo<CommandRequestMessage>().Command;
                        r.IsAuthorized = true;
                        r.ResponseContinuation = async _ =>
                        {
                            var result = RunShellCommand(command);
                            await e.Channel.SendAsync(SshBuffer.From(Encoding.UTF8.GetBytes(result.Output)), CancellationToken.None);
                            await e.Channel.CloseAsync((uint)result.ExitStatus, CancellationToken.None);
                        };
                    }
                    // a subsystem request carries its name as one string, laid out as an exec's command
                    else if (r.RequestType == "subsystem" && r.Request.ConvertTo<CommandRequestMessage>().Command == "sftp")
                    {
                        r.IsAuthorized = true;
                        r.ResponseContinuation = _ => { PipeSftpServer(e.Channel, stream); return Task.CompletedTask; };
                    }
                };
            };
            _ = _sshServer.AcceptSessionsAsync(SshPort, Address);
        }

        partial void StopSsh()
        {
            _sshServer?.Dispose();
            _sshServer = null;
        }

        /// <summary>Runs sftp-server over the folder and pipes the channel to it both ways.</summary>
        private void PipeSftpServer(SshChannel channel, SshStream stream)
        {
            var process = Process.Start(new ProcessStartInfo(SftpServerPath, $"-d \"{RootFolder}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            Task.Run(async () =>
            {
                try { await stream.CopyToAsync(process.StandardInput.BaseStream, 32768); }
                catch (Exception) { /* channel closed */ }
                try { process.StandardInput.Close(); } catch (Exception) { }
            });
            Task.Run(async () =>
            {
                try
                {
                    var buffer = new byte[32768];
                    int read;
                    while ((read = await process.StandardOutput.BaseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await stream.WriteAsync(buffer, 0, read);
                        await stream.FlushAsync();
                    }
                    await channel.CloseAsync(CancellationToken.None);
                }
                catch (Exception) { /* channel closed */ }
                finally
                {
                    if (!process.WaitForExit(1000)) process.Kill();
                    process.Dispose();
                }
            });
        }

        /// <summary>An RSA host key that names itself ssh-rsa in its key blob, whatever signature algorithm is used.</summary>
        private sealed class SshRsaHostKey : Rsa.KeyPair, IKeyPair
        {
            public SshRsaHostKey() : base(2048) { }

            SshBuffer IKeyPair.GetPublicKeyBytes(string algorithmName) => GetPublicKeyBytes(Rsa.KeyAlgorithmName);
        }
    }
}
