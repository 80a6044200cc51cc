using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Oblerio.DRM.Client;
using Oblerio.DRM.Client.Contract.Integration;
using Oblerio.DRM.Client.Contract.Integration.Device;
using Oblerio.DRM.Client.Contract.Integration.Exceptions;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using Oblerio.DRM.Client.Contract.Device.Synchronization;
using Oblerio.DRM.Contract.Data;
using Oblerio.DRM.Contract.Logging;
using SydaRio.Drm;
using System.ComponentModel;
using System.Runtime.InteropServices;
using SydaRio.ViewModels;

namespace SydaRio.Communication.Drm
{
    /// <summary>
    /// One object serves every runtime callback interface; the interface properties below all
    /// return this.
    /// </summary>
    public class DrmIntegration : IDrmIntegration, IDeviceCommunicationFactory, IEnvironment, ILoggerFactory, ILicenseAssignmentConflictResolver, INotifyPropertyChanged, ISydaRioDrmIntegration
    {
        #region Static members

        /// <summary>
        /// The machine-wide data folder, shared by all users of the computer.
        /// </summary>
        private static readonly string DefaultAppDataPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "OBLERIO Software", "e!COCKPIT");
        private static readonly string DefaultRepositoryDataFolder = Path.Combine(DefaultAppDataPath, "DRM");

        #endregion

        private Func<bool> _canQueryUser;

        #region Construction

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="canQueryUser">A function returning whether user can be queried for online operation agreement.</param>
        public DrmIntegration(Func<bool> canQueryUser)
        {
            // Loads public key for DRM runtime.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SydaRio.drm.pub"))
            {
#pragma warning disable S6966 // Awaitable method should be used -> if this method is called async, the performance will decrease drastically
                // The array size comes from the length of the embedded resource. A missing
                // resource gives a null stream, and the constructor throws.
                PublicKeyBytes = new byte[s.Length];
                s.Read(PublicKeyBytes, 0, PublicKeyBytes.Length);
#pragma warning restore S6966 // Awaitable method should be used
            }
            // Null is allowed and means the user may always be asked.
            _canQueryUser = canQueryUser;

            // Create locker for licensed functions
            LicenseLocker = new LicenseLocker(this);

            // Create the bootstrapper. This has to be done here (and not in the Init method),
            // to support LoggerFactory.GetLogger in static classes, which are itself referenced in the WPF resource dictionary of AdaptersAndLicenses.xaml,
            // and this AdaptersAndLicenses.xaml has to be loaded before (!) the DrmIntegration instance can be created in App.OnStartup.
            _bootStrapper = new DrmBootstrapper();
        }
        #endregion

        #region IDrmIntegration implementation

        /// <summary>
        /// The communication factory.
        /// </summary>
        public IDeviceCommunicationFactory DeviceCommunicationFactory => this;

        /// <summary>
        /// The license assignment conflict resolver.
        /// </summary>
        public ILicenseAssignmentConflictResolver LicenseAssignmentConflictResolver => this;

        /// <summary>
        /// The environment.
        /// </summary>
        public IEnvironment Environment => this;

        /// <summary>
        /// The logger factory.
        /// </summary>
        public ILoggerFactory LoggerFactory => this;

        /// <summary>
        /// The product license requirement.
        /// </summary>
        public IProductLicenseRequirement ProductLicenseRequirement { get; }

        /// <summary>
        /// The addon license requirement.
        /// </summary>
        public IAddonLicenseRequirementsInfo AddonLicenseRequirementsInfo { get; }

        public IWcfClientConfiguration DrmServiceClientConfiguration { get; }

        #endregion

        /// <summary>
        /// Forces the synchronization with the DRM backend service.
        /// </summary>
        public void SynchronizeWithService()
        {
            Init();
            _bootStrapper.LicenseManagementServices.DrmServiceSynchronizer.SynchronizeLicenseInformationAsync().Wait();
        }

        /// <summary>
        /// Finds all articles that match the specified product code.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns>The list of articles.</returns>
        public IEnumerable<ILicenseArticle> FindArticles(short productCode)
        {
            Init();
            return _bootStrapper.LicenseManagementServices.LicenseArticleRepository.FindLicenseArticles(productCode);
        }

        /// <summary>
        /// Finds the article that match the specified article number.
        /// </summary>
        /// <param name="articleNumber">The article number.</param>
        /// <returns>The article; else null.</returns>
        public ILicenseArticle FindArticle(string articleNumber)
        {
            Init();
            return _bootStrapper.LicenseManagementServices.LicenseArticleRepository.FindLicenseArticle(articleNumber);
        }

        internal void RegisterCommunication(IControllerCommunication controllerComm, DrmLicenseCommunication drmComm)
        {
            // The map is read from runtime callbacks such as CreateDeviceOperatorAsync and
            // Resolve, so all access goes through this lock.
            lock (_communicationByDeviceId)
            {
                var deviceId = GetDeviceId(controllerComm);
                // Add throws if a communication is already registered for this address, so each
                // controller must be unregistered before it registers again.
                _communicationByDeviceId.Add(deviceId, drmComm);
            }
        }

        internal void UnregisterCommunication(IControllerCommunication controllerComm)
        {
            lock (_communicationByDeviceId)
            {
                var deviceId = GetDeviceId(controllerComm);
                // Removing an unknown ID does nothing; the address-to-ID mapping is kept.
                _communicationByDeviceId.Remove(deviceId);
            }
        }

        internal void ClearCommunication()
        {
            lock (_communicationByDeviceId)
            {
                _communicationByDeviceId.Clear();
            }
        }

        private DrmLicenseCommunication GetCommunication(Guid deviceId)
        {
            lock (_communicationByDeviceId)
            {
                return _communicationByDeviceId.TryGetValue(deviceId, out var result) ? result : null;
            }
        }

        #region IDeviceCommunicationFactory implementation

        /// <summary>
        /// Creates a device communication instance.
        /// </summary>
        /// <param name="deviceId">The device ID.</param>
        /// <returns>The device communication instance.</returns>
        public Task<IDeviceCommunication> CreateDeviceOperatorAsync(Guid deviceId)
        {
            // The lookup runs now, not inside the task; the task result is null when no
            // communication is registered for the device.
            var comm = GetCommunication(deviceId);
            return Task<IDeviceCommunication>.Factory.StartNew(() => comm);
        }
        #endregion

        #region IEnvironment implementation

        /// <summary>
        /// Requests whether online operation is allowed.
        /// </summary>
        /// <returns>True if allowed; false otherwise.</returns>
        public bool RequestOnlineOperationAgreement()
        {
            // The dialog appears only while online use is not yet allowed and the user may be
            // asked. A Yes sticks for the lifetime of the instance; a No leaves it false, so the
            // question comes again on the next request.
            if (!AllowOnline && CanQueryUser && MessageBoxResult.Yes == DialogService.Instance.ShowMessage(Properties.Resources.Drm_RequestOnlineMessage, null, MessageBoxButton.YesNo, MessageBoxImage.Information))
            {
                AllowOnline = true;
                // Raised only on the change to true; the value is never set back to false here.
                OnPropertyChanged(nameof(AllowOnline));
            }
            return AllowOnline;
        }

        /// <summary>
        /// Request whether a certain online operation is allowed.
        /// </summary>
        /// <param name="onlineOperation">The online operation.</param>
        /// <returns>True if allowed; false otherwise.</returns>
        public bool RequestOnlineOperationAgreement(OnlineOperation onlineOperation)
        {
            // The kind of operation is ignored; all operations share one agreement.
            return RequestOnlineOperationAgreement();
        }

        /// <summary>
        /// Whether service can be contacted.
        /// </summary>
        public bool CanContactOnlineService => AllowOnline;

        /// <summary>
        /// Folder for license data.
        /// </summary>
        public string LicenseRepositoryDataFolder { get; private set; }

        /// <summary>
        /// DRM runtime folder.
        /// </summary>
        public string DrmRuntimeFolder { get; private set; }

        /// <summary>
        /// Folder for runtime libraries.
        /// </summary>
        public string RuntimeFolder { get; private set; }

        /// <summary>
        /// The public key bytes.
        /// </summary>
        public byte[] PublicKeyBytes { get; private set; }

        /// <summary>
        /// The application ID.
        /// </summary> 
        public Guid ApplicationId { get; }

        private bool _initialized;
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]string lpFileName);
        private IntPtr _hDrmCoreLibrary = IntPtr.Zero;

        /// <summary>
        /// The DRM file lock timeout.
        /// </summary>
        public int? DrmFileLockTimeout { get; }

        /// <summary>
        /// Whether online is allowed.
        /// </summary>
        public bool AllowOnline { get; set; }

        private Dictionary<string, Guid> _deviceIdByAddress = new Dictionary<string, Guid>();
        private Dictionary<Guid, string> _addressByDeviceId = new Dictionary<Guid, string>();
        private Dictionary<Guid, DrmLicenseCommunication> _communicationByDeviceId = new Dictionary<Guid, DrmLicenseCommunication>();

        /// <summary>
        /// Gets the ID of the device communication instance.
        /// </summary>
        /// <param name="comm">The communication instance.</param>
        /// <returns>The ID.</returns>
        public Guid GetDeviceId(IControllerCommunication comm)
        {
            // One Guid per address for the lifetime of this instance; neither map is cleared on
            // unregister, so a controller reconnecting at the same address gets the same ID. A
            // null address throws from the dictionary.
            if (!_deviceIdByAddress.TryGetValue(comm.Address, out var result))
            {
                result = Guid.NewGuid();
                _deviceIdByAddress.Add(comm.Address, result);
                _addressByDeviceId.Add(result, comm.Address);
            }

            return result;
        }

        private string GetAddress(Guid deviceId)
        {
            if (!_addressByDeviceId.TryGetValue(deviceId, out var result))
            {
                return null;
            }
            return result;
        }

        internal LicenseLocker LicenseLocker { get; private set; }

        /// <summary>
        /// Initialize the DRM integration.
        /// </summary>
        void Init()
        {
            // Serializes Init against Shutdown. Every public accessor calls Init, so the runtime
            // starts lazily on first use and again after a Shutdown.
            lock (this)
            {
                if (!_initialized)
                {
                    RuntimeFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

                    // setup DRM license repository data folder
                    if (System.Environment.GetCommandLineArgs().Contains("--owndrmrepo"))
                    {
                        // Per-user repository; without the flag the folder stays null and the
                        // machine-wide default applies.
                        LicenseRepositoryDataFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DRMRepo");
                    }
                    else
                    {
                        // nothing to do; default path will be used
                    }

                    // Must follow the folder choice above, because ArticlesPath falls back to the
                    // default folder only while LicenseRepositoryDataFolder is null. The bundled
                    // list is copied only when no list exists yet and online use has not been
                    // agreed, and the copy runs after the bootstrapper starts because it reloads
                    // through LicenseManagementServices.
                    bool copyArticlesList = !File.Exists(ArticlesPath) && !AllowOnline;

                    DrmRuntimeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // The handle survives Shutdown, so the native library is loaded by full path
                    // at most once per instance; a failed load leaves zero and is retried on the
                    // next Init.
                    if (_hDrmCoreLibrary == IntPtr.Zero)
                    {
                        _hDrmCoreLibrary = LoadLibrary(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "OBLERIO.DRM.CORE.LICENSEDECRYPT.dll"));
                    }
                    // Blocks until the runtime is initialized. If this throws, _initialized stays
                    // false, so the next accessor that calls Init retries the whole sequence.
                    WaitAndThrow(_bootStrapper.InitializeAsync(this));
                    if (copyArticlesList)
                    {
                        CopyInitialArticlesList();
                    }
                    _repository = new DrmLicenseRepository(_bootStrapper.LicenseManagementServices.LicenseRepository);
                    _sync = _bootStrapper.RuntimeLicensingServices.DeviceSynchronization;
                    _initialized = true;
                }
            }
        }

        private string ArticlesPath => Path.Combine(LicenseRepositoryDataFolder ?? DefaultRepositoryDataFolder, "drm.articles");

        private void CopyInitialArticlesList()
        {
            if (!AllowOnline)
            {
                // File.Create overwrites any existing file, and the reload makes the repository
                // pick up the copied list.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SydaRio.Drm.drm.articles"))
                using (var t = File.Create(ArticlesPath))
                {
                    s.CopyTo(t);
                }
                _bootStrapper.LicenseManagementServices.LicenseArticleRepository.ReloadLicenseArticles();
            }
        }

        /// <summary>
        /// A null delegate counts as permission to ask the user.
        /// </summary>
        private bool CanQueryUser => _canQueryUser == null || _canQueryUser();

        /// <summary>
        /// Unwraps the actual exception from a task's AggregateException.
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="task"></param>
        /// <returns>the task's result</returns>
        /// <exception cref="System.ObjectDisposedException">The exception that is thrown when the object, task, has been disposed.</exception>
        /// <exception cref="InvalidOperationException">The exception that is thrown when invoking a method is not a valid operation for the object's current state.</exception>
        /// <exception cref="TaskCanceledException">The exception that is thrown when the object's task has been cancelled.</exception>
        /// <exception cref="ConnectionDataMissingException">The exception that is thrown if the repository connection data is missing</exception>
        /// <exception cref="InvalidAuthenticationException">The exception that is thrown when the authentication for the drm backend service fails</exception>
        /// <exception cref="ServiceConnectionErrorException">The exception that is thrown when the a connection error occurs, while trying to handle sync with the service</exception>
        static TResult WaitAndThrow<TResult>(Task<TResult> task)
        {
            try
            {
                return task.Result;
            }
            catch (AggregateException e) when (e.InnerException != null)
            {
                // oh well
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Shuts down the DRM integration.
        /// </summary>
        public void Shutdown()
        {
            lock (this)
            {
                if (_initialized)
                {
                    // The bootstrapper is created once in the constructor and reused when Init
                    // runs again after this.
                    _bootStrapper.Shutdown();
                    _initialized = false;
                }
            }
        }
        #endregion

        #region ISydaRioDrmIntegration implementation

        /// <summary>
        /// The DRM license repository.
        /// </summary>
        public SydaRio.Drm.ILicenseRepository LicenseRepository
        {
            get
            {
                Init();
                return _repository;
            }
        }
        SydaRio.Drm.ILicenseRepository _repository;

        /// <summary>
        /// The DRM device synchronization.
        /// </summary>
        /// <remarks>
        /// Represents the managed devices, that exchange DRM licenses. Acd, Car, LoggerConfig etc.
        /// This class should only be called by AcdOperations class (!).
        /// </remarks>
        public IDeviceSynchronization Synchronization
        {
            get
            {
                Init();
                return _sync;
            }
        }
        IDeviceSynchronization _sync;

        #endregion

        #region Implementation of ILoggerFactory

#pragma warning disable S2386
        /// <summary>
        /// Field initializers run before the constructor body, so the logger exists before the
        /// bootstrapper is created. Logging is on when either form of the flag is given.
        /// </summary>
        private readonly Oblerio.DRM.Contract.Logging.ILogger _logger = new DrmLogger(System.Environment.GetCommandLineArgs().Any(arg => arg == "/enabledrmlogging" || arg == "--enabledrmlogging"));
#pragma warning restore S2386

        /// <summary>
        /// Get a logger instance.
        /// </summary>
        public ILogger GetLogger(Type type)
        {
            // Both overloads return the single shared logger, whatever type or name is asked for.
            return _logger;
        }
        /// <summary>
        /// Get a logger instance.
        /// </summary>
        public ILogger GetLogger(string name)
        {
            return _logger;
        }

        private readonly DrmBootstrapper _bootStrapper;

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion

        #region ILicenseAssignmentConflictResolver

        public LicenseAssignmentConflictResolveResult Resolve(IReadOnlyCollection<ILicenseAssignmentConflictResolveInfo> invalidLicenseAssignments)
        {
            // All conflicts in one call are taken to belong to one device. An empty collection
            // gives Guid.Empty, which GetDeviceId never hands out, so comm is null and the logging
            // below is skipped.
            var deviceId = invalidLicenseAssignments.Select(x => x.DeviceId).Distinct().FirstOrDefault();
            var comm = GetCommunication(deviceId);
            comm?.Log(LogEntryStatus.Warning, Properties.Resources.Drm_LicenseAssignmentConflict_WarningStart);
            foreach (var entry in invalidLicenseAssignments)
            {
                // Every conflict is marked resolved, and the result is always Continue.
                entry.ResolveConflict = true;
                // The resource key is built from the enum name, so each ConflictType value needs a
                // matching Drm_LicenseAssignmentConflictType_ entry. With keys A and B this logs
                // "<text>: A, B"; a missing entry gives an empty text and the line starts with ":
                // ".
                comm?.Log(LogEntryStatus.Warning, $"{Properties.Resources.ResourceManager.GetString($"Drm_LicenseAssignmentConflictType_{entry.ConflictType}", Properties.Resources.Culture)}: {string.Join(", ", entry.ConflictLicenseKeys)}");
            }
            comm?.Log(LogEntryStatus.Warning, Properties.Resources.Drm_LicenseAssignmentConflict_WarningEnd);
            return LicenseAssignmentConflictResolveResult.Continue;
        }
        #endregion
    }
}
