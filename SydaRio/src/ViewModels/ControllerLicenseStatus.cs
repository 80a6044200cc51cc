using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using SydaRio.Communication.Drm;
using SydaRio.ConfigurationFile;
using SydaRio.Drm;

namespace SydaRio.ViewModels
{
    /// <summary>
    /// The license state of one controller and the licenses on it, read for the Synchronize
    /// Licenses workflow. Like <see cref="ControllerUpdateStatus"/>, one shared queue reads one
    /// controller at a time, and PropertyChanged is raised off the UI thread.
    /// </summary>
    public class ControllerLicenseStatus : INotifyPropertyChanged
    {
        private static readonly Queue<ControllerLicenseStatus> _updateQueue = new Queue<ControllerLicenseStatus>();
        private static ControllerLicenseStatus _active;

        private readonly DrmIntegration _drm;
        private LicenseState _state = LicenseState.Unknown;
        private bool _withIdentification;
        private bool _waitingForLicenseState;
        private string _licenseStateText;
        private IEnumerable<KeyValuePair<string, int>> _existingLicenses = new KeyValuePair<string, int>[0];

        private ControllerViewItem Controller { get; set; }

        public ControllerLicenseStatus(ControllerViewItem item, File configurationFile, DrmIntegration drm)
        {
            Controller = item;
            _drm = drm;
        }

        public bool WaitingForLicenseState
        {
            get { return _waitingForLicenseState; }
            private set
            {
                _waitingForLicenseState = value;
                OnPropertyChanged("WaitingForLicenseState");
            }
        }

        /// <summary>
        /// The license state as shown to the user.
        /// </summary>
        public string LicenseStateText
        {
            get { return _licenseStateText; }
            private set
            {
                _licenseStateText = value;
                OnPropertyChanged("LicenseStateText");
            }
        }

        /// <summary>
        /// True for every state except NotSupported, including Unknown before the first query.
        /// </summary>
        public bool IsSupported
        {
            get { return _state != LicenseState.NotSupported; }
        }

        /// <summary>
        /// The number of licenses on the controller per article number.
        /// </summary>
        public IEnumerable<KeyValuePair<string, int>> ExistingLicenses
        {
            get { return _existingLicenses; }
            private set
            {
                _existingLicenses = value;
                OnPropertyChanged("ExistingLicenses");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Queues a query of the license state; with <paramref name="withIdentification"/> the
        /// controller's identification is read again first.
        /// </summary>
        public void QueueUpdate(bool withIdentification = false)
        {
            lock (_updateQueue)
            {
                if (!_updateQueue.Contains(this))
                {
                    _withIdentification = withIdentification;
                    _updateQueue.Enqueue(this);
                    WaitingForLicenseState = true;
                    Next();
                }
            }
        }

        private static void Next()
        {
            ControllerLicenseStatus s = null;
            lock (_updateQueue)
            {
                if (_active != null || _updateQueue.Count == 0)
                    return;
                s = _active = _updateQueue.Dequeue();
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                s.Update();
                lock (_updateQueue)
                {
                    _active = null;
                }
                Next();
            });
        }

        private void Update()
        {
            try
            {
                if (_withIdentification)
                {
                    Controller.Controller.FetchControllerIdentification();
                }
                // The communication registers itself with the DRM integration for its address, so
                // it is disposed before the synchronization creates its own.
                using (var comm = new DrmLicenseCommunication(Controller.Controller.Communication, Controller.Controller.Information, _drm, null))
                {
                    var info = comm.ReadLicenseState();
                    _state = info.State;
                    LicenseStateText = info.ToString();
                    ExistingLicenses = _state == LicenseState.NotSupported
                        ? new KeyValuePair<string, int>[0]
                        : comm.ReadLicenses().GroupBy(l => l.ArticleNumber).Select(g => new KeyValuePair<string, int>(g.Key, g.Count())).ToList();
                }
            }
            catch
            {
                _state = LicenseState.Unknown;
                LicenseStateText = new LicenseStateInfo(System.TimeSpan.Zero, LicenseState.Unknown).ToString();
            }
            finally
            {
                OnPropertyChanged("IsSupported");
                WaitingForLicenseState = false;
            }
        }
    }
}
