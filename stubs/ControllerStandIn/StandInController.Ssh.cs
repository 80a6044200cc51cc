// The controller stand-in's SSH server (Microsoft.DevTunnels.Ssh in process) on port 22 or SshPort:
// password login against Users, exec answered by RunShellCommand, and the sftp subsystem piped to
// Debian's sftp-server over the stand-in's folder. Mono lacks ECDSA and ECDH, so it settles on an
// RSA host key and Diffie-Hellman.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
        private TcpListener _sshListener;
        /// <summary>One key for all stand-ins until renewed, as devices share their factory key; made once, as that takes a while.</summary>
        private static readonly Lazy<IKeyPair> FactorySshHostKey = new Lazy<IKeyPair>(() => new SshRsaHostKey());
        private IKeyPair _renewedSshHostKey;

        private IKeyPair SshHostKeyPair => _renewedSshHostKey ?? FactorySshHostKey.Value;

        /// <summary>The SSH port; 22 as on the device.</summary>
        public int SshPort { get; set; } = 22;

        /// <summary>The host key's public part as an OpenSSH line ("ssh-rsa base64").</summary>
        public string SshHostKey => "ssh-rsa " + Convert.ToBase64String(SshHostKeyPair.GetPublicKeyBytes(Rsa.KeyAlgorithmName).ToArray());

        /// <summary>Gives the controller a new host key, as a reinstalled device has; new sessions get it.</summary>
        public void RenewSshHostKey()
        {
            _renewedSshHostKey = new SshRsaHostKey();
            if (_sshServer != null)
                _sshServer.Credentials = new SshServerCredentials(_renewedSshHostKey);
        }

        partial void StartSsh()
        {
            var configuration = new SshSessionConfiguration();
            // DH group 14 alone: the 4096-bit group 16 takes seconds per login under Mono
            configuration.KeyExchangeAlgorithms.Clear();
            configuration.KeyExchangeAlgorithms.Add(SshAlgorithms.KeyExchange.DHGroup14Sha256);
            foreach (var rsa in configuration.PublicKeyAlgorithms.OfType<Rsa>().ToList())
            {
                configuration.PublicKeyAlgorithms.Remove(rsa);
                configuration.PublicKeyAlgorithms.Add(new OneSignatureAtATimeRsa(rsa.Name, rsa.HashAlgorithmName));
            }
            _sshServer = new SshServer(configuration, new TraceSource("StandInController.Ssh"))
            {
                Credentials = new SshServerCredentials(SshHostKeyPair),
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
            // listening before Start returns, so that a client never finds the port closed
            _sshListener = new TcpListener(Address, SshPort);
            _sshListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _sshListener.Start();
            _sshServer.TcpListenerFactory = new StartedListener(_sshListener);
            _ = _sshServer.AcceptSessionsAsync(SshPort, Address);
        }

        partial void StopSsh()
        {
            _sshServer?.Dispose();
            _sshServer = null;
            _sshListener?.Stop();
            _sshListener = null;
        }

        /// <summary>
        /// Runs sftp-server in the folder and pipes the channel to it both ways. sftp-server -d only
        /// starts there, so every path the client names is moved into the folder on the way, and
        /// REALPATH is answered here with the path as the controller sees it.
        /// </summary>
        private void PipeSftpServer(SshChannel channel, SshStream stream)
        {
            var process = Process.Start(new ProcessStartInfo(SftpServerPath, $"-d \"{RootFolder}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            var toClient = new SemaphoreSlim(1);
            Func<byte[], Task> sendToClient = async packet =>
            {
                await toClient.WaitAsync();
                try { await WriteSftpPacketAsync(stream, packet); }
                finally { toClient.Release(); }
            };
            Task.Run(async () =>
            {
                try
                {
                    byte[] packet;
                    while ((packet = await ReadSftpPacketAsync(stream)) != null)
                    {
                        if (packet[0] == SftpRealPath)
                            await sendToClient(SftpRealPathReply(packet));
                        else
                            await WriteSftpPacketAsync(process.StandardInput.BaseStream, MapSftpRequest(packet));
                    }
                }
                catch (Exception) { /* channel closed */ }
                try { process.StandardInput.Close(); } catch (Exception) { }
            });
            Task.Run(async () =>
            {
                try
                {
                    byte[] packet;
                    while ((packet = await ReadSftpPacketAsync(process.StandardOutput.BaseStream)) != null)
                    {
                        // no extensions offered: the paths in their requests would not be moved into the folder
                        if (packet[0] == SftpVersion)
                            Array.Resize(ref packet, 5);
                        await sendToClient(packet);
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

        private const byte SftpVersion = 2, SftpRealPath = 16, SftpName = 104;

        /// <summary>How many paths follow the request id, by SFTP (version 3) packet type.</summary>
        private static int SftpPathCount(byte type)
        {
            switch (type)
            {
                case 3: case 7: case 9: case 11: case 13: case 14: case 15: case 17: case 19: return 1; // OPEN LSTAT SETSTAT OPENDIR REMOVE MKDIR RMDIR STAT READLINK
                case 18: case 20: return 2; // RENAME SYMLINK
                default: return 0;
            }
        }

        private byte[] MapSftpRequest(byte[] packet)
        {
            var count = SftpPathCount(packet[0]);
            if (count == 0) return packet;
            var output = new MemoryStream();
            output.Write(packet, 0, 5); // type and request id
            var offset = 5;
            for (var i = 0; i < count; i++)
                WriteSftpString(output, FtpLocalPath("/", ReadSftpString(packet, ref offset)));
            output.Write(packet, offset, packet.Length - offset);
            return output.ToArray();
        }

        private static byte[] SftpRealPathReply(byte[] request)
        {
            var offset = 5;
            var path = FtpVirtualPath("/", ReadSftpString(request, ref offset));
            var output = new MemoryStream();
            output.WriteByte(SftpName);
            output.Write(request, 1, 4); // request id
            output.Write(new byte[] { 0, 0, 0, 1 }, 0, 4); // one name
            WriteSftpString(output, path);
            WriteSftpString(output, "");
            output.Write(new byte[4], 0, 4); // no attributes
            return output.ToArray();
        }

        private static string ReadSftpString(byte[] packet, ref int offset)
        {
            var length = (packet[offset] << 24) | (packet[offset + 1] << 16) | (packet[offset + 2] << 8) | packet[offset + 3];
            var text = Encoding.UTF8.GetString(packet, offset + 4, length);
            offset += 4 + length;
            return text;
        }

        private static void WriteSftpString(Stream output, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            output.Write(BigEndian(bytes.Length), 0, 4);
            output.Write(bytes, 0, bytes.Length);
        }

        private static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static async Task<byte[]> ReadSftpPacketAsync(Stream input)
        {
            var header = await ReadFullyAsync(input, 4);
            if (header == null) return null;
            return await ReadFullyAsync(input, (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3]);
        }

        private static async Task<byte[]> ReadFullyAsync(Stream input, int length)
        {
            var buffer = new byte[length];
            for (int done = 0, read; done < length; done += read)
                if ((read = await input.ReadAsync(buffer, done, length - done)) == 0)
                    return null;
            return buffer;
        }

        private static async Task WriteSftpPacketAsync(Stream output, byte[] packet)
        {
            await output.WriteAsync(BigEndian(packet.Length), 0, 4);
            await output.WriteAsync(packet, 0, packet.Length);
            await output.FlushAsync();
        }

        /// <summary>Hands the server the listener that is already listening.</summary>
        private sealed class StartedListener : ITcpListenerFactory
        {
            private readonly TcpListener _listener;

            public StartedListener(TcpListener listener)
            {
                _listener = listener;
            }

            public Task<TcpListener> CreateTcpListenerAsync(IPAddress localIPAddress, int localPort, bool canChangePort, TraceSource trace, CancellationToken cancellation)
            {
                return Task.FromResult(_listener);
            }
        }

        /// <summary>RSA that signs with one key for one session at a time: under Mono, a key signing for several sessions at once gives bad signatures.</summary>
        private sealed class OneSignatureAtATimeRsa : Rsa
        {
            public OneSignatureAtATimeRsa(string name, string hashAlgorithmName) : base(name, hashAlgorithmName) { }

            public override ISigner CreateSigner(IKeyPair keyPair) => new Signer(base.CreateSigner(keyPair), keyPair);

            private sealed class Signer : ISigner
            {
                private readonly ISigner _signer;
                private readonly object _key;

                public Signer(ISigner signer, object key)
                {
                    _signer = signer;
                    _key = key;
                }

                public int DigestLength => _signer.DigestLength;

                public void Sign(SshBuffer data, SshBuffer signature)
                {
                    lock (_key)
                        _signer.Sign(data, signature);
                }

                public void Dispose() => _signer.Dispose();
            }
        }

        /// <summary>An RSA host key that names itself ssh-rsa in its key blob, whatever signature algorithm is used.</summary>
        private sealed class SshRsaHostKey : Rsa.KeyPair, IKeyPair
        {
            public SshRsaHostKey() : base(2048) { }

            SshBuffer IKeyPair.GetPublicKeyBytes(string algorithmName) => GetPublicKeyBytes(Rsa.KeyAlgorithmName);
        }
    }
}
