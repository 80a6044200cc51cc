// Stand-in for the log levels of the commercial FTP/SFTP/SSH client library (EnterpriseDT.Util.Debug).
namespace EnterpriseDT.Util.Debug
{
    public enum LogLevel
    {
        Off,
        Extreme,
    }
}
