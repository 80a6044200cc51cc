// Stand-in for the maker's DRM client library (Oblerio.DRM): the entry point that starts the library
// for a host program and hands out its services.
using System;
using System.IO;
using System.Threading.Tasks;
using Oblerio.DRM.Client.Contract.Device.Synchronization;
using Oblerio.DRM.Client.Contract.Integration;
using Oblerio.DRM.Client.DeviceSynchronization;
using Oblerio.DRM.Client.DrmService;
using Oblerio.DRM.Client.LicenseManagement;

namespace Oblerio.DRM.Client
{
    public class DrmBootstrapper
    {
        /// <summary>The repository folder when the host names none: the one the host program names as its default.</summary>
        private static readonly string DefaultRepositoryDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBLERIO Software", "e!COCKPIT", "DRM");

        public LicenseManagementServices LicenseManagementServices { get; private set; }

        public RuntimeLicensingServices RuntimeLicensingServices { get; private set; }

        /// <summary>Opens the repository folder of the integration, with its article catalogue and licences.</summary>
        public Task<bool> InitializeAsync(IDrmIntegration integration)
        {
            return Task.Run(() =>
            {
                var logger = integration.LoggerFactory.GetLogger(typeof(DrmBootstrapper));
                var folder = integration.Environment.LicenseRepositoryDataFolder ?? DefaultRepositoryDataFolder;
                Directory.CreateDirectory(folder);
                logger.InfoFormat("Licence repository folder: {0}", folder);

                var articles = new LicenseArticleRepository(Path.Combine(folder, "drm.articles"));
                var service = new DrmServiceSynchronizer(integration.Environment, logger);
                var repository = new LicenseRepository(Path.Combine(folder, "drm.licenses"), articles, service, logger);
                LicenseManagementServices = new LicenseManagementServices(repository, articles, service);
                RuntimeLicensingServices = new RuntimeLicensingServices(new DeviceSynchronizationService(integration, repository, logger));
                return true;
            });
        }

        public void Shutdown()
        {
            LicenseManagementServices = null;
            RuntimeLicensingServices = null;
        }
    }

    public class LicenseManagementServices
    {
        internal LicenseManagementServices(Contract.LicenseManagement.ILicenseRepository repository, LicenseArticleRepository articles, DrmServiceSynchronizer service)
        {
            LicenseRepository = repository;
            LicenseArticleRepository = articles;
            DrmServiceSynchronizer = service;
        }

        public Contract.LicenseManagement.ILicenseRepository LicenseRepository { get; }
        public LicenseArticleRepository LicenseArticleRepository { get; }
        public DrmServiceSynchronizer DrmServiceSynchronizer { get; }
    }

    public class RuntimeLicensingServices
    {
        internal RuntimeLicensingServices(IDeviceSynchronization deviceSynchronization)
        {
            DeviceSynchronization = deviceSynchronization;
        }

        public IDeviceSynchronization DeviceSynchronization { get; }
    }
}
