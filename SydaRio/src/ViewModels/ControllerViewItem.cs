/*
 * Holds one controller row for a selection list and exposes it to bindings through
 * INotifyPropertyChanged. The Controller object is built lazily from Information, and each later
 * read copies the current IpAddress into it. The MAC, backup, type and icon properties derive from
 * Information and the shared offline flag of SydaRioPageViewModel; the backup properties fall back
 * to a static ControllerInformation built from null when Information is missing. The IpAddress
 * setter rejects anything but a four-part address and reverts to the last accepted one.
 * PlcConnectionState changes on Information are forwarded through a weak event listener.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows;
using SydaRio.Communication;
using SydaRio.ConfigurationFile;
using SydaRio.Properties;

namespace SydaRio.ViewModels
{
    /// <summary>
    /// Implements IWeakEventListener so that PropertyChangedEventManager can deliver Information's
    /// PlcConnectionState changes without a strong subscription.
    /// </summary>
    public class ControllerViewItem : INotifyPropertyChanged, IWeakEventListener
    {
        private Controller _controller;

        /// <summary>
        /// The first read with Information set creates the Controller and copies UserComment once;
        /// later changes to UserComment are not carried over. Each later read overwrites Address
        /// with IpAddress. While Information is null and nothing has been built yet, the getter
        /// returns null.
        /// </summary>
        public Controller Controller
        {
            get
            {
                if (_controller == null)
                {
                    if (Information == null)
                        return null;
                    _controller = new Controller(Information) {UserComment = UserComment};
                }
                else
                {
                    _controller.Address = IpAddress;
                }
                return _controller;
            }
        }

        /// <summary>
        /// Lets the backup text, short text and icon build a resource key from BackupRestoreSupport
        /// when Information is null.
        /// </summary>
        private static readonly IControllerInformation NoInformation = new ControllerInformation(null);

        private bool _isSelected = true;
        private bool _isWaitingForIdentification;
        private bool _fetchingTypeFailed;
        private bool _canSelect = true;
        private bool _isIpAddressReadOnly = true;

        public bool IsWaitingForIdentification
        {
            get { return _isWaitingForIdentification; }
            set
            {
                if (_isWaitingForIdentification != value)
                {
                    _isWaitingForIdentification = value;
                    OnPropertyChanged("IsWaitingForIdentification");
                }
            }
        }

        /// <summary>
        /// When CanSelect is false, the setter forces false and raises the notification even
        /// without a change, so a checkbox the user ticked snaps back.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (!CanSelect)
                {
                    _isSelected = false;
                    OnPropertyChanged("IsSelected");
                    return;
                }
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public bool CanSelect
        {
            get
            {
                return _canSelect;
            }
            set
            {
                if (_canSelect != value)
                {
                    _canSelect = value;
                    OnPropertyChanged("CanSelect");
                }
            }
        }

        private bool IsOffline
        {
            get { return SydaRioPageViewModel.IsOffline; }
        }

        public string MacAddress
        {
            get
            {
                if (Information == null)
                    return null;
                return Information.Identification.MacAddress;
            }
        }

        /// <summary>
        /// Offline it returns an empty string. Online, it returns the error text when an IP exists
        /// without a MAC, and otherwise the MAC, which is null when there is no Information.
        /// </summary>
        public string MacAddressText
        {
            get
            {
                if (!IsOffline)
                {
                    if (MacAddressHasError)
                    {
                        return Resources.SelectControllerViewModel_MacAddressErrorText;
                    }
                    return MacAddress;
                }
                return "";
            }
        }

        public bool MacAddressHasError
        {
            get
            {
                return !IsOffline && string.IsNullOrEmpty(MacAddress) && !string.IsNullOrEmpty(IpAddress);
            }
        }

        /// <summary>
        /// Builds the resource key from the enum name. FullSupport without full-backup capability
        /// reads "BackupRestoreSupport_PartialSupport_SdCard_Text", and other cases read, for
        /// example, "BackupRestoreSupport_NoSupport_Text". Lookup uses Resources.Culture.
        /// </summary>
        public string BackupStatusText
        {
            get
            {
                if (Information != null && Information.BackupRestoreSupport == BackupRestoreSupport.FullSupport && !Information.CanDoFullBackup)
                {
                    return Resources.ResourceManager.GetString(string.Format("BackupRestoreSupport_{0}_SdCard_Text", "PartialSupport"), Resources.Culture);
                }
                return Resources.ResourceManager.GetString(string.Format("BackupRestoreSupport_{0}_Text", (Information ?? NoInformation).BackupRestoreSupport), Resources.Culture);
            }
        }

        /// <summary>
        /// Calls GetString without a culture, so ResourceManager resolves it with the current UI
        /// culture instead of Resources.Culture.
        /// </summary>
        public string BackupStatusShortText
        {
            get
            {
                return Resources.ResourceManager.GetString(string.Format("BackupRestoreSupport_{0}_ShortText", (Information ?? NoInformation).BackupRestoreSupport));
            }
        }

        public string BackupIconSourceUri
        {
            get
            {
                switch ((Information ?? NoInformation).BackupRestoreSupport)
                {
                    case BackupRestoreSupport.FullSupport:
                        if (Information.CanDoFullBackup)
                            return @"/SydaRio;component/Properties/BackupGood.png";
                        return @"/SydaRio;component/Properties/BackupPartial.png";
                    case BackupRestoreSupport.PartialSupport:
                        return @"/SydaRio;component/Properties/BackupPartial.png";
                    case BackupRestoreSupport.NoSupport:
                        return @"/SydaRio;component/Properties/BackupNotSupported.png";
                    default:
                        return @"/SydaRio;component/Properties/BackupUnknown.png";
                }
            }
        }

        /// <summary>
        /// Reads through the Controller getter, which also refreshes the controller's Address from
        /// IpAddress.
        /// </summary>
        public string SoftwareVersion
        {
            get { return Controller.Information.Identification.SoftwareVersion; }
        }

        public string UserComment { get; set; }

        private IControllerInformation _information;

        /// <summary>
        /// Each assigned object is subscribed for PlcConnectionState through the weak event
        /// manager. A previously assigned object is not unsubscribed, but ReceiveWeakEvent ignores
        /// any sender other than the current _information.
        /// </summary>
        public IControllerInformation Information
        {
            get { return _information; }
            set
            {
                _information = value;
                if (_information != null)
                {
                    PropertyChangedEventManager.AddListener(_information as INotifyPropertyChanged, this,
                        "PlcConnectionState");
                }
            }
        }

        /// <summary>
        /// Returning true tells the event manager the event was handled; events from an older
        /// Information object return false and raise nothing.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (sender == _information)
            {
                OnPropertyChanged("PlcConnectionState");
                return true;
            }
            return false;
        }

        public bool FetchingTypeFailed
        {
            get { return _fetchingTypeFailed; }
        }

        public BaseSeries BaseSeries
        {
            get
            {
                if (Information == null)
                    return BaseSeries.Unknown;
                return Information.BaseSeries;
            }
        }

        /// <summary>
        /// Reading this has side effects: it sets IsInfoIconVisible and may set FetchingTypeFailed
        /// and the tooltip. Offline it gives "-". Without an identification type it gives the
        /// unknown text and marks the fetch as failed. Otherwise it returns the order number, not
        /// the type string. The tooltip is rewritten only when an IP exists and no IP update is
        /// running, and only for the Match, NoMatch and NotSupported statuses.
        /// </summary>
        public string Type
        {
            get
            {
                if (IsOffline)
                {
                    IsInfoIconVisible = false;
                    OnPropertyChanged("IsInfoIconVisible");
                    return "-";
                }
                if (Information == null || Information.Identification == null ||
                    string.IsNullOrEmpty(Information.Identification.Type))
                {
                    IsInfoIconVisible = false;
                    OnPropertyChanged("IsInfoIconVisible");
                    _fetchingTypeFailed = true;
                    OnPropertyChanged("FetchingTypeFailed");
                    return Resources.UnknownValue;
                }
                IsInfoIconVisible = true;
                OnPropertyChanged("IsInfoIconVisible");
                if (!string.IsNullOrEmpty(IpAddress) && !IsUpdatingIpAddress)
                {
                    var controllerIdentificationWithDescription = Information.GetControllerIdentificationWithDescription();
                    if (Status == MatchStatus.NoMatch)
                    {
                        TypeColumnToolTipText = string.Format("{0}\n{1}",
                            Resources.WbcComm_Identification_StatusMessage,
                            controllerIdentificationWithDescription);
                    }
                    else if (Status == MatchStatus.Match)
                    {
                        TypeColumnToolTipText = controllerIdentificationWithDescription;
                    }
                    else if (Status == MatchStatus.NotSupported)
                    {
                        TypeColumnToolTipText = string.Format("{0}\n{1}",
                            Resources.Identification_StatusMessageNotSupported,
                            controllerIdentificationWithDescription);
                    }
                }
                return Information.Identification.OrderNumber.ToString();
            }
        }

        #region Fields only in UI

        /// <summary>
        /// Fallback for rejected input; the IpAddress setter fills it with the previous address
        /// only while it is empty.
        /// </summary>
        public string CurrentIpAddress { get; set; }

        private string _ipAddress;

        public string IpAddress
        {
            get { return _ipAddress; }
            set
            {
                if (_ipAddress != value)
                {
                    if (string.IsNullOrEmpty(CurrentIpAddress))
                    {
                        CurrentIpAddress = _ipAddress;
                    }
                    _ipAddress = value;
                    if (_ipAddress != null)
                    {
                        IPAddress ipAddress;
                        if (IPAddress.TryParse(_ipAddress, out ipAddress) && _ipAddress.Split('.').Length == 4)
                        {
                            OnPropertyChanged("CanSelect");
                            OnPropertyChanged("IpAddress");
                        }
                        else
                        {
                            _ipAddress = CurrentIpAddress;
                            OnPropertyChanged("IpAddress");
                        }
                    }
                    else
                    {
                        _ipAddress = Resources.SelectControllerViewModel_IpAddressErrorText;
                        OnPropertyChanged("IpAddress");
                    }
                }
            }
        }

        private ControllerFoundBy _foundBy;

        public ControllerFoundBy FoundBy
        {
            get { return _foundBy; }
            set
            {
                _foundBy = value;
                OnPropertyChanged("FoundBy");
                OnPropertyChanged("IsIpAddressReadOnly");
            }
        }

        private bool _isUpdatingIpAddress;

        /// <summary>
        /// Raises the three properties whose getters also read this flag, so read-only state and
        /// the BootP indicators follow an IP change in progress.
        /// </summary>
        public bool IsUpdatingIpAddress
        {
            get { return _isUpdatingIpAddress; }
            set
            {
                if (_isUpdatingIpAddress != value)
                {
                    _isUpdatingIpAddress = value;
                    OnPropertyChanged("IsUpdatingIpAddress");
                    OnPropertyChanged("IsIpAddressReadOnly");
                    OnPropertyChanged("IsBootPInfoIconVisible");
                    OnPropertyChanged("HasBootPError");
                }
            }
        }

        private bool _isBootPInfoIconVisible;
        public bool IsBootPInfoIconVisible
        {
            // Shown only when the flag is set, the app is online and no IP update is running.
            get { return !IsUpdatingIpAddress && !IsOffline && _isBootPInfoIconVisible; }
            set
            {
                if (_isBootPInfoIconVisible != value)
                {
                    _isBootPInfoIconVisible = value;
                    OnPropertyChanged("IsBootPInfoIconVisible");
                }
            }
        }

        private bool _hasBootPError;
        public bool HasBootPError
        {
            get { return !IsUpdatingIpAddress && _hasBootPError; }
            set
            {
                if (_hasBootPError != value)
                {
                    _hasBootPError = value;
                    OnPropertyChanged("HasBootPError");
                }
            }
        }

        private string _bootPStatusText;
        public string BootPStatusText
        {
            get { return _bootPStatusText; }
            set
            {
                if (_bootPStatusText != value)
                {
                    _bootPStatusText = value;
                    OnPropertyChanged("BootPStatusText");
                }
            }
        }

        private MatchStatus _status;
        public MatchStatus Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        private string _ipStatusText;
        public string IpStatusText
        {
            get { return _ipStatusText; }
            set
            {
                if (_ipStatusText != value)
                {
                    _ipStatusText = value;
                    OnPropertyChanged("IpStatusText");
                }
            }
        }

        /// <summary>
        /// The getter ORs in the updating flag, while the setter stores only the base flag; setting
        /// false during an IP update therefore still reads true until the update ends.
        /// </summary>
        public bool IsIpAddressReadOnly
        {
            get { return _isIpAddressReadOnly || _isUpdatingIpAddress; }
            set
            {
                if (_isIpAddressReadOnly != value)
                {
                    _isIpAddressReadOnly = value;
                    OnPropertyChanged("IsIpAddressReadOnly");
                }
            }
        }

        private string _typeColumnToolTipText;
        /// <summary>
        /// The getter wraps the stored text in the tooltip format resource, and GetRawTypeText
        /// returns the unwrapped text. Only the Type getter sets it.
        /// </summary>
        public string TypeColumnToolTipText
        {
            get
            {
                return string.Format(Resources.SelectController_Type_ToolTip, _typeColumnToolTipText);
            }
            private set
            {
                if (_typeColumnToolTipText != value)
                {
                    _typeColumnToolTipText = value;
                    OnPropertyChanged("TypeColumnToolTipText");
                }
            }
        }

        public string GetRawTypeText()
        {
            return _typeColumnToolTipText;
        }

        private bool _isInfoIconVisible;

        public bool IsInfoIconVisible
        {
            get { return _isInfoIconVisible; }
            set
            {
                if (_isInfoIconVisible != value)
                {
                    _isInfoIconVisible = value;
                    OnPropertyChanged("IsInfoIconVisible");
                }
            }
        }

        #region INotifyPropertyChanged Members

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        public ControllerUpdateStatus UpdateState { get; set; }

        public ControllerLicenseStatus LicenseState { get; set; }

        public ControllerSecurityStatus SecurityState { get; set; }

        public ControllerPortAuthenticationStatus PortAuthenticationState { get; set; }

        /// <summary>
        /// True only when Information exists and reports SFTP support.
        /// </summary>
        public bool RequiresSecurity { get { return _information != null && _information.SupportsSftp; } }
    }
}
