// Stand-in for the exceptions of the commercial FTP/SFTP/SSH client library (EnterpriseDT.Net.Ftp):
// only the members its callers use.
using System;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>An FTP command failed; ReplyCode is the server's reply code (e.g. 550), or the client's own.</summary>
    public class FTPException : Exception
    {
        public FTPException(string message)
            : base(message)
        {
            ReplyCode = -1;
        }

        public FTPException(string message, int lastValidReply, int replyCode)
            : base(message)
        {
            LastValidReply = lastValidReply;
            ReplyCode = replyCode;
        }

        internal FTPException(string message, int replyCode, Exception inner)
            : base(message, inner)
        {
            ReplyCode = replyCode;
        }

        public int LastValidReply { get; }

        public int ReplyCode { get; }
    }

    /// <summary>The FTP server refused the user name or password.</summary>
    public class FTPAuthenticationException : FTPException
    {
        public FTPAuthenticationException(string message, int replyCode)
            : base(message, -1, replyCode)
        {
        }
    }
}

namespace EnterpriseDT.Net.Ftp.Ssh
{
    /// <summary>
    /// An SFTP or SSH operation failed. ReplyCode -1 means the client timed out; the message then
    /// carries what the command had written so far. Other codes are SFTP status codes.
    /// </summary>
    public class SFTPException : Exception
    {
        public SFTPException(string message, int replyCode)
            : base(message)
        {
            ReplyCode = replyCode;
        }

        internal SFTPException(string message, int replyCode, Exception inner)
            : base(message, inner)
        {
            ReplyCode = replyCode;
        }

        public int ReplyCode { get; }
    }

    /// <summary>The SSH server refused the login, or its host key was not accepted.</summary>
    public class SFTPAuthenticationException : SFTPException
    {
        public SFTPAuthenticationException(string message, Exception inner)
            : base(message, SecureFTPConnection.SftpPermissionDenied, inner)
        {
        }
    }
}
