// Stand-in for the public-key types of the commercial FTP/SFTP/SSH client library
// (EnterpriseDT.Net.Ssh.Routrek.PKI): an SSH public key read from and written to an OpenSSH key line.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EnterpriseDT.Net.Ssh.Routrek.PKI
{
    /// <summary>An SSH public key: its algorithm name and its key blob (RFC 4253, 6.6).</summary>
    public class PublicKey
    {
        private readonly byte[] _blob;

        public PublicKey(byte[] blob)
        {
            _blob = (byte[])blob.Clone();
            // the blob starts with the algorithm name as an SSH string
            var length = (_blob[0] << 24) | (_blob[1] << 16) | (_blob[2] << 8) | _blob[3];
            Algorithm = Encoding.ASCII.GetString(_blob, 4, length);
        }

        public string Algorithm { get; }

        public byte[] GetBlob()
        {
            return (byte[])_blob.Clone();
        }

        /// <summary>The key as one OpenSSH line ("type base64 comment"), ending with a line break.</summary>
        public string ToStringOpenSSH(string comment)
        {
            var line = Algorithm + " " + Convert.ToBase64String(_blob);
            if (!string.IsNullOrEmpty(comment))
                line += " " + comment;
            return line + "\n";
        }

        public byte[] ToByteArrayOpenSSH(string comment)
        {
            return Encoding.UTF8.GetBytes(ToStringOpenSSH(comment));
        }

        /// <summary>The fingerprint as OpenSSH shows it: "SHA256:" and the unpadded base64 of the blob's hash.</summary>
        public string GetDisplayFingerprint()
        {
            using (var sha = SHA256.Create())
                return "SHA256:" + Convert.ToBase64String(sha.ComputeHash(_blob)).TrimEnd('=');
        }

        public override bool Equals(object obj)
        {
            return obj is PublicKey other && _blob.SequenceEqual(other._blob);
        }

        public override int GetHashCode()
        {
            return _blob.Aggregate(17, (hash, b) => hash * 31 + b);
        }
    }

    /// <summary>Reads public keys from OpenSSH key lines.</summary>
    public class PublicKeyFactory
    {
        /// <summary>Parses "type base64 [comment]"; the type must match the one in the blob.</summary>
        public PublicKey GeneratePublicKey(byte[] openSshLine)
        {
            var parts = Encoding.UTF8.GetString(openSshLine).Trim()
                .Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                throw new FormatException("Not an OpenSSH public key line");

            var key = new PublicKey(Convert.FromBase64String(parts[1]));
            if (key.Algorithm != parts[0])
                throw new FormatException($"Key type {parts[0]} does not match the key data ({key.Algorithm})");
            return key;
        }
    }
}
