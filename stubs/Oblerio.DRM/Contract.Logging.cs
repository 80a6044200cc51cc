// Stand-in for the maker's DRM client library (Oblerio.DRM): the logging contract that the program
// implements and that the stand-in writes to.
using System;

namespace Oblerio.DRM.Contract.Logging
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void InfoFormat(string message, params object[] args);
        void Warn(string message);
        void Error(string message, Exception exception);
    }

    public interface ILoggerFactory
    {
        ILogger GetLogger(Type type);
    }
}

namespace Oblerio.DRM.Contract.Data
{
    /// <summary>The operations for which the library asks whether it may contact the licence service.</summary>
    public enum OnlineOperation
    {
        ActivateLicense,
        ReturnLicense,
        SynchronizeRepository,
    }
}
