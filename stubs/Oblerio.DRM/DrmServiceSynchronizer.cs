// Stand-in for the maker's DRM client library (Oblerio.DRM): the client of the online licence service.
// The service is a licence server; its stand-in refuses every request.
using System;
using System.Threading.Tasks;
using Oblerio.DRM.Client.Contract.Integration;
using Oblerio.DRM.Client.Contract.Integration.Exceptions;
using Oblerio.DRM.Contract.Data;
using Oblerio.DRM.Contract.Logging;

namespace Oblerio.DRM.Client.DrmService
{
    public class DrmServiceSynchronizer
    {
        private readonly IEnvironment _environment;
        private readonly ILogger _logger;

        internal DrmServiceSynchronizer(IEnvironment environment, ILogger logger)
        {
            _environment = environment;
            _logger = logger;
        }

        /// <summary>Brings the repository in line with the licences the service holds for it.</summary>
        public Task SynchronizeLicenseInformationAsync()
        {
            return Task.Run(() =>
            {
                if (!IsOnlineAllowed(OnlineOperation.SynchronizeRepository))
                {
                    throw new ServiceConnectionErrorException("Contacting the licence service is not allowed.");
                }
                Call("synchronize");
            });
        }

        /// <summary>Whether the service may be contacted; the host is asked only while it may not.</summary>
        internal bool IsOnlineAllowed(OnlineOperation operation)
        {
            return _environment.CanContactOnlineService
                   || (_environment.RequestOnlineOperationAgreement(operation) && _environment.CanContactOnlineService);
        }

        /// <summary>Sends one request to the licence service, which refuses it.</summary>
        internal void Call(string request)
        {
            _logger.Info("Licence service request: " + request);
            throw new ServiceConnectionErrorException("The licence service refused the request.");
        }
    }
}
