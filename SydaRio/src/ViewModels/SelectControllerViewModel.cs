/*
 * Drives a wizard page on which the user picks the controllers for the current mode, either by
 * searching Ethernet addresses through a ControllerPing, by probing one serial port, or by letting
 * a BootP/DHCP server hand out addresses. Init configures the ping and seeds Controllers from the
 * fixed addresses in the configuration. ApplyFilter queues DoFindControllersViaFilter on the
 * thread pool, and each answer arrives in _ping_ControllerResponded, which inserts or replaces
 * items and starts their update, license, security and port authentication checks.
 * Controllers_CollectionChanged hooks every added item and, online, checks it against the
 * limitations; item and state changes then flow into CheckSelectedCount and UpdateButtons, which
 * decide whether Next is offered. Accept validates the selection and writes it to Workflow.Data,
 * or to the controllers section of the configuration when offline, and most options read and write
 * those shared configuration sections directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SydaRio.Communication;
using SydaRio.Communication.Ftp;
using SydaRio.ConfigurationFile;
using SydaRio.Dialogs;
using SydaRio.ViewModels.Dialogs;
using SydaRio.ViewModels.Sequences;
using SydaRio.Workflow;
using static SydaRio.Communication.BootP;
using System.Runtime.CompilerServices;
using SydaRio.ViewModels;
using SydaRio.Properties;

namespace SydaRio.ViewModels
{
	/// <summary>
	/// Implements IDataErrorInfo so that the bound port text boxes get their validation messages
	/// from the string indexer further down. Most option properties store straight into
	/// Workflow.Data, so a value chosen here is still in place when later steps run.
	/// </summary>
	public class SelectControllerViewModel : SydaRioPageViewModel, IDataErrorInfo
	{
		/// <summary>
		/// Controller model of the device found by the last serial probe in
		/// GetSerialControllerState. UpdateButtons reads its backup support, and Accept uses it for
		/// a COM selection or builds a fresh serial Controller when it is still null.
		/// </summary>
		private Controller _serialController;
		/// <summary>
		/// Probe flag for the serial connection. GetSerialControllerState waits while Active is
		/// set, sets Active for its own probe and clears it again in its finally block.
		/// </summary>
		private Status _flags;
		/// <summary>
		/// Backing field for the lazily created Ping property. Init sets it to null, so every visit
		/// to the page gets a new instance built from the current communication settings.
		/// </summary>
		private ControllerPing _ping;
		/// <summary>
		/// Created once with the view model and never replaced in this class, so the event handlers
		/// wired in the constructor stay attached across visits, unlike the ping.
		/// </summary>
		private BootP _bootP = new BootP();

		public bool IsFullBackupVisible
		{
			get
			{
				return Mode==SelectControllerMode.Backup || Mode == SelectControllerMode.Restore;
			}
		}

		public string FullBackupCaption
		{
			get
			{
				return Mode==SelectControllerMode.Backup? Properties.Resources.SelectControllerViewModel_FullBackup_Caption:Properties.Resources.SelectControllerViewModel_FullRestore_Caption;
			}
		}

		public string FullBackupToolTip
		{
			get
			{
				return Mode == SelectControllerMode.Backup ? Resources.SelectControllerViewModel_FullBackup_ToolTip : Resources.SelectControllerViewModel_FullRestore_ToolTip;
			}
		}

		public bool IsKeepIpSettingsVisible
		{
			get
			{
				return Mode == SelectControllerMode.Restore;
			}
		}
		
		public bool IsKeepIpSettingsEnabled
		{
			get
			{
				return Mode==SelectControllerMode.Restore && IsEthernetSelected;
			}
		}
		
		/// <summary>
		/// Reads and writes the restore flag in Workflow.Data, so the choice survives leaving and
		/// re-entering the page. Init raises its notification again for that reason.
		/// </summary>
		public bool IsKeepIpSettingsSelected
		{
			get
			{
				return Workflow.Data.RestoreKeepsIpSettings;
			}
			set
			{
				Workflow.Data.RestoreKeepsIpSettings = value;
				OnPropertyChanged("IsKeepIpSettingsSelected");
			}
		}

		public bool IsKeepApplicationVisible
		{
			get
			{
				return Mode == SelectControllerMode.Update;
			}
		}

		public bool IsKeepApplicationSelected
		{
			get
			{
				// Outside Update mode this always reads false, even when the stored flag is true.
				// The setter stores the value in every mode.
				return IsKeepApplicationVisible && Workflow.Data.UpdateKeepsApplication;
			}
			set
			{
				Workflow.Data.UpdateKeepsApplication = value;
				OnPropertyChanged("IsKeepApplicationSelected");
			}
		}


		public bool IsSerialBackupInfoVisible
		{
			get
			{
				return IsComSelected && IsFullBackupVisible;
			}
		}

		public bool IsFullBackupSelected
		{
			get
			{
				// Reads false whenever the option is hidden, so a stored full-backup flag has no
				// effect in other modes. The setter calls UpdateButtons because a full backup adds
				// the CanDoFullBackup requirement to Next.
				return IsFullBackupVisible && Workflow.Data.BackupIncludesInternalData;
			}
			set
			{
				Workflow.Data.BackupIncludesInternalData = value;
				OnPropertyChanged("IsFullBackupSelected");
				UpdateButtons();
			}
		}

		public bool IsUpdateStatusVisible
		{
			get
			{
				return Mode==SelectControllerMode.Update || Mode == SelectControllerMode.InstallApplication;
			}
		}

		public bool IsLicenseStatusVisible
		{
			get
			{
				return Mode == SelectControllerMode.SynchronizeLicenses;
			}
		}

		/// <summary>
		/// Returns true in every mode, so IsSecurityCheckEnabled depends only on HostValidation,
		/// and _ping_ControllerResponded updates the security state of each responding controller.
		/// </summary>
		public bool IsSecurityCheckRequired
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Only license synchronization requires a login. Accept then refuses while any checked
		/// controller has no successful login.
		/// </summary>
		public bool IsLoginRequired
		{
			get
			{
				return Mode == SelectControllerMode.SynchronizeLicenses;
			}
		}

		private string _progressText;
		public string ProgressText
		{
			get
			{
				return _progressText;
			}
			set
			{
				if(_progressText!=value)
				{
					_progressText = value;
					OnPropertyChanged("ProgressText");
				}
			}
		}

		/// <summary>
		/// Port authentication states are only created and checked in upload, backup and restore
		/// modes, and only for Ethernet in Accept.
		/// </summary>
		public bool IsPortAuthenticationCheckRequired
		{
			get
			{
				return Mode==SelectControllerMode.Upload || Mode==SelectControllerMode.Backup || Mode == SelectControllerMode.Restore;
			}
		}
		
		public bool IsSecurityCheckEnabled
		{
			get
			{
				return Workflow.Data.HostValidation && IsSecurityCheckRequired;
			}
			set
			{
				// Changing the host validation setting refreshes the security state of every
				// listed controller and re-evaluates Next, since Accept and the identification
				// both depend on it.
				Workflow.Data.HostValidation = value;
				OnPropertyChanged("IsSecurityCheckEnabled");
				UpdateSecurityIcons();
				UpdateButtons();
			}
		}

		private void UpdateSecurityIcons()
		{
			foreach(ControllerViewItem controller in Controllers)
			{
				UpdateSecurityState(controller);
			}
		}

		private int _selectedComInterfaceIndex;
		public int SelectedComInterfaceIndex
		{
			get
			{
				return _selectedComInterfaceIndex;
			}
			// The setter raises no change notification. It only asks the serial layer to check the
			// port named by the new index, which is null when the index lies past the end of the
			// port list.
			set
			{
				if(_selectedComInterfaceIndex!=value)
				{
					_selectedComInterfaceIndex = value;
					Serial.CheckPort(SelectedComInterface);
				}
			}
		}

		public string SelectedComInterface
		{
			get
			{
				// An index at or beyond the number of port names yields null.
				// GetSerialControllerState returns early on a null or empty name, and Accept would
				// address a new serial Controller with it.
				return SelectedComInterfaceIndex < Serial.PortNames.Count ? Serial.PortNames[SelectedComInterfaceIndex] : null;
			}
		}

		public SerialCommunication Serial
		{
			get;
			private set;
		}

		public string ParallelUploadOptionText
		{
			get
			{
				// The upload and download source steps get their own wording, and every other step
				// falls back to the generic parallel execution text.
				return Step.Type==SydaRioStep.SelectTargetControllersForUpload? Properties.Resources.SelectController_ParallelUpload: Step.Type==SydaRioStep.SelectSourceControllersForDownload? Properties.Resources.SelectController_ParallelDownload: Properties.Resources.SelectController_ParallelExecution;
			}
		}

		IList _selectedItems;
		public IList SelectedItems
		{
			get
			{
				return _selectedItems;
			}
			// Assigned by the view with its current selection. The snapshot in _selected is only
			// refreshed when this property is set again, not when the same list is changed in
			// place.
			set
			{
				_selectedItems = value;
				OnSelectedItemsChanged();
			}
		}

		/// <summary>
		/// Snapshot of the highlighted rows. Clipboard copy, deletion, toggling, host key handling,
		/// port authentication and password changes all act on this list rather than on the checked
		/// items.
		/// </summary>
		private List<ControllerViewItem> _selected = new List<ControllerViewItem>();
		private void OnSelectedItemsChanged()
		{
			// OfType drops anything that is not a ControllerViewItem, and a null selection becomes
			// an empty list, so the commands above then do nothing.
			_selected = SelectedItems != null ? SelectedItems.OfType<ControllerViewItem>().ToList() : new List<ControllerViewItem>();

			OnPropertyChanged("CanChangePasswords");
			OnPropertyChanged("IsTemporaryPortAuthenticationChecked");
		}

		public void CopySelectedTypeTextsToClipboard()
		{
			// Each item's raw type text is separated by an empty line. Two items A and B give A, a
			// newline, an empty line and B.
			string text = string.Join(Environment.NewLine + Environment.NewLine, _selected.Select(x => x.GetRawTypeText()));
			// An empty selection gives an empty string and skips the clipboard; a result of a
			// single character is skipped as well.
			if (text.Length>1)
			{
				// Tries up to three times. Any exception from Clipboard.SetText moves on to the
				// next attempt, a success breaks out, and after three failures nothing is copied
				// and no message appears.
				for (int i=0; i<3; i++)
				{
					try
					{
						Clipboard.SetText(text);
					}
					catch (Exception)
					{
						continue;
					}
					break;
				}
			}
		}


		public void DeleteSelectedControllers()
		{
			// Each highlighted item goes through DeleteController, so nothing is removed while
			// fixed controller addresses apply.
			foreach (ControllerViewItem controller in _selected.ToList())
			{
				DeleteController(controller);
			}
		}

		public void ToggleSelectedChecked()
		{
			foreach (ControllerViewItem controller in _selected)
			{
				// Flips the check mark of each highlighted row. Each IsSelected change reaches
				// controller_PropertyChanged, which recounts the selection and re-evaluates Next.
				controller.IsSelected = !controller.IsSelected;
			}
		}

		public bool IsParallelUploadSelected
		{
			get
			{
				// When the "Parallel" entry is locked, the configured value applies even with one
				// controller. Otherwise parallel upload only counts when more than one controller
				// is selected.
				return (Workflow.Data.Configuration.CommonSection.IsEntryLocked("Parallel") || IsMoreThanOne) && Workflow.Data.Configuration.CommonSection.ParallelUpload;
			}
			set
			{
				if (Workflow.Data.Configuration.CommonSection.ParallelUpload != value)
				{
					Workflow.Data.Configuration.CommonSection.ParallelUpload = value;

					// The range is rechecked with the new mode because switching to parallel can
					// make an existing range too small. The value is stored even when the message
					// box appears.
					if (!IsPortRangeValidForParallelExecution(Convert.ToInt32(LowestPort), Convert.ToInt32(HighestPort), value, IsLimitationOptionForLocalPortsSelected, _selectedControllersCount))
					{
						ShowErrorMessageBox(Properties.Resources.SelectController_ErrorMessagePortRangeTooSmall + " " + Properties.Resources.SelectController_ErrorMessageCorrectInput);
					}

					// Turning parallel off hides the delay option, because IsDelayCommandsVisible
					// requires IsParallelUploadSelected, so the bound delay values are refreshed.
					if (!value)
					{
						OnPropertyChanged("IsDelayCommandsSelected");
						OnPropertyChanged("IsDelayCommandsVisible");
					}
					OnPropertyChanged("IsDelayCommandsEnabled");
					OnPropertyChanged("IsDelayCommandsVisible");
					// Raising the port properties makes WPF query the validation indexer again,
					// and its range check depends on the parallel flag just changed.
					OnPropertyChanged("LowestPort");
					OnPropertyChanged("HighestPort");
					UpdateButtons();
				}
			}
		}

		public bool IsErrorSkipSelected
		{
			get
			{
				// The setter raises no notification. IsErrorSkipNotSelected is the inverse of the
				// same ErrorSkip setting, and Init raises both names so the bound controls agree.
				return Workflow.Data.Configuration.CommonSection.ErrorSkip;
			}
			set
			{
				Workflow.Data.Configuration.CommonSection.ErrorSkip = value;
			}
		}

		public bool IsErrorSkipNotSelected
		{
			get
			{
				return !IsErrorSkipSelected;
			}
			set
			{
				IsErrorSkipSelected = !value;
			}
		}

		public bool IsDelayCommandsSelected
		{
			get
			{
				// Delay commands only apply with more than one selected controller, whatever the
				// stored setting is.
				return IsMoreThanOne ? Workflow.Data.Configuration.CommonSection.DelayCommands: false;
			}
			// The stored value is kept even with a single controller; the getter hides it until
			// more than one controller is selected.
			set
			{
				Workflow.Data.Configuration.CommonSection.DelayCommands = value;
			}
		}

		public bool IsParallelUploadEnabled
		{
			get
			{
				// Each option is disabled when its configuration entry is locked or when fewer
				// than two controllers are selected.
				return !Workflow.Data.Configuration.CommonSection.IsEntryLocked("Parallel") && IsMoreThanOne;
			}
		}

		public bool IsErrorSkipEnabled
		{
			get
			{
				return !Workflow.Data.Configuration.CommonSection.IsEntryLocked("ErrorSkip") && IsMoreThanOne;
			}
		}

		public bool IsDelayCommandsEnabled
		{
			get
			{
				return !Workflow.Data.Configuration.CommonSection.IsEntryLocked("DelayCommands") && IsMoreThanOne;
			}
		}

		public bool IsDelayCommandsVisible
		{
			get
			{
				// The delay option only appears on the upload and restore target steps, and only
				// while parallel execution counts as selected.
				return (Step.Type == SydaRioStep.SelectTargetControllersForUpload || Step.Type == SydaRioStep.SelectTargetControllersForRestore) && IsParallelUploadSelected;
			}
		}

		private string _statusText;
		public string StatusText
		{
			get
			{
				return _statusText;
			}
			set
			{
				if (_statusText != value)
				{
					_statusText = value;
					OnPropertyChanged("StatusText");
				}
			}
		}

		public override string MainTitle
		{
			get
			{
				return PageTitle;
			}
		}

		public string PageTitle
		{
			get;
			set;
		}

		string _serialToolTipText;
		public string SerialToolTipText
		{
			get
			{
				return _serialToolTipText;
			}
			set
			{
				if (_serialToolTipText != value)
				{
					_serialToolTipText = value;
					OnPropertyChanged("SerialToolTipText");
				}
			}
		}

		public bool IsFtpConfigurationAllowed
		{
			get
			{
				// FTP options only apply to Ethernet and need at least one checked, selectable
				// controller, which is the cached count kept by CheckSelectedCount.
				return !IsComSelected && _selectedControllersCount >= 1;
			}
		}

		public bool IsFtpConfigurationRequired
		{
			get
			{
				// Every step except the clone target step and license synchronization needs the
				// FTP configuration.
				return Step.Type != SydaRioStep.SelectTargetControllersForClone && (Step.Type != SydaRioStep.SelectControllersForLicenseSynchronization);
			}
		}
		
		public bool UseSftpIfSupported
		{
			get
			{
				return Workflow.Data.Configuration.FtpSection.UseSftpIfSupported;
			}
			set
			{
				Workflow.Data.Configuration.FtpSection.UseSftpIfSupported = value;
				OnPropertyChanged("UseSftpIfSupported");
			}
		}

		public bool IsPassiveFtpModeOptionEnabled
		{
			get
			{
				// The passive and active options share the single UseActiveFtp lock entry, so
				// locking it disables both.
				return !Workflow.Data.Configuration.FtpSection.IsEntryLocked("UseActiveFtp");
			}
		}

		public bool IsPassiveFtpModeSelected
		{
			get
			{
				return !Workflow.Data.Configuration.FtpSection.IsActiveFtpSelected;
			}
			set
			{
				// Passive mode is stored as the inverse of the active flag, and this setter only
				// notifies its own name.
				Workflow.Data.Configuration.FtpSection.IsActiveFtpSelected = !value;
				OnPropertyChanged("IsPassiveFtpModeSelected");
			}
		}

		public bool IsActiveModeOptionEnabled
		{
			get
			{
				return !Workflow.Data.Configuration.FtpSection.IsEntryLocked("UseActiveFtp");
			}
		}

		public bool IsActiveFtpModeSelected
		{
			get
			{
				return Workflow.Data.Configuration.FtpSection.IsActiveFtpSelected;
			}
			set
			{
				Workflow.Data.Configuration.FtpSection.IsActiveFtpSelected = value;
				// Leaving active mode also turns off the local port limitation, since that option
				// is only enabled in active mode.
				if (!Workflow.Data.Configuration.FtpSection.IsActiveFtpSelected)
				{
					IsLimitationOptionForLocalPortsSelected = false;
				}
				OnPropertyChanged("IsActiveFtpModeSelected");
				OnPropertyChanged("IsLimitationOptionForLocalPortsSelected");
				OnPropertyChanged("IsLimitationOptionForLocalPortsEnabled");
			}
		}

		public bool IsLimitationOptionForLocalPortsEnabled
		{
			get
			{
				// Limiting local ports is only offered in active mode and while LimitLocalPorts is
				// not locked.
				return !Workflow.Data.Configuration.FtpSection.IsEntryLocked("LimitLocalPorts") && !IsPassiveFtpModeSelected;
			}
		}

		public bool IsLimitationOptionForLocalPortsSelected
		{
			get
			{
				return Workflow.Data.Configuration.FtpSection.IsLimitationOfPortRangeSelected;
			}
			set
			{
				Workflow.Data.Configuration.FtpSection.IsLimitationOfPortRangeSelected = value;
				OnPropertyChanged("IsLimitationOptionForLocalPortsSelected");
				OnPropertyChanged("IsLowerPortEnabled");
				OnPropertyChanged("IsHigherPortEnabled");
				OnPropertyChanged("LowestPort");
				OnPropertyChanged("HighestPort");
			}
		}

		public bool IsLowerPortEnabled
		{
			get
			{
				return !Workflow.Data.Configuration.FtpSection.IsEntryLocked("LowestPort") && IsLimitationOptionForLocalPortsSelected;
			}
		}

		/// <summary>
		/// Smallest lower port that IsLowestPortValid accepts when local ports are limited.
		/// </summary>
		private const int LOWER_PORT_LIMIT = 3000;
		public string LowestPort
		{
			get
			{
				return Workflow.Data.Configuration.FtpSection.LowestPort.ToString();
			}
			set
			{
				// Convert.ToInt32 throws on text that is not a whole number, so the stored port
				// only changes for numeric input. Both port names are raised because each bound is
				// validated against the other.
				Workflow.Data.Configuration.FtpSection.LowestPort = Convert.ToInt32(value);
				OnPropertyChanged("LowestPort");
				OnPropertyChanged("HighestPort");
			}
		}

		public bool IsHigherPortEnabled
		{
			get
			{
				return !Workflow.Data.Configuration.FtpSection.IsEntryLocked("HighestPort") && IsLimitationOptionForLocalPortsSelected;
			}
		}

		/// <summary>
		/// Exclusive upper bound for the higher port: IsHighestPortValid rejects this value and
		/// anything above it.
		/// </summary>
		private const int HIGHER_PORT_LIMIT = 64999;
		public string HighestPort
		{
			get
			{
				return Workflow.Data.Configuration.FtpSection.HighestPort.ToString();
			}
			set
			{
				Workflow.Data.Configuration.FtpSection.HighestPort = Convert.ToInt32(value);
				OnPropertyChanged("HighestPort");
				OnPropertyChanged("LowestPort");
			}
		}

		/// <summary>
		/// This is the IDataErrorInfo indexer. WPF queries it per bound property, and returning
		/// null means the value is valid. Because it calls UpdateButtons, every validation pass
		/// also refreshes the Next button.
		/// </summary>
		public string this[string name]
		{
			get
			{
				string result = null;
				if (name == "LowestPort")
				{
					// The stored integers are turned back into text because the validators take
					// strings. The parallel flag and the selected count feed the range size check.
					var ret = IsLowestPortValid(Workflow.Data.Configuration.FtpSection.LowestPort.ToString(), Workflow.Data.Configuration.FtpSection.HighestPort.ToString(), IsParallelUploadSelected, IsLimitationOptionForLocalPortsSelected);
					if (!ret.IsValid)
					{
						result = ret.Message;
					}
				}
				else if (name == "HighestPort")
				{
					var ret = IsHighestPortValid(Workflow.Data.Configuration.FtpSection.LowestPort.ToString(), Workflow.Data.Configuration.FtpSection.HighestPort.ToString(), IsParallelUploadSelected, IsLimitationOptionForLocalPortsSelected);
					if (!ret.IsValid)
					{
						result = ret.Message;
					}
				}
				UpdateButtons();
				return result;
			}
		}

		/// <summary>
		/// Object-level error required by IDataErrorInfo; only the private setter can change it,
		/// and per-property messages come from the indexer.
		/// </summary>
		public string Error
		{
			get;
			private set;
		}


		private bool _comboboxIsReadOnly;
		/// <summary>
		/// Set by Init when the IP entry is locked and the page is online, and cleared by Unlock.
		/// </summary>
		public bool ComboboxIsReadOnly
		{
			get
			{
				return _comboboxIsReadOnly;
			}
			set
			{
				if (_comboboxIsReadOnly != value)
				{
					_comboboxIsReadOnly = value;
					OnPropertyChanged("ComboboxIsReadOnly");
				}
			}
		}

		private bool _isSerialInfoIconVisible;
		public bool IsSerialInfoIconVisible
		{
			get
			{
				return _isSerialInfoIconVisible;
			}
			set
			{
				if (_isSerialInfoIconVisible != value)
				{
					_isSerialInfoIconVisible = value;
					OnPropertyChanged("IsSerialInfoIconVisible");
				}
			}
		}

		/// <summary>
		/// Written by GetSerialControllerState and announced once after each probe finishes.
		/// </summary>
		public bool IsSerialControllerAvailable
		{
			get;
			private set;
		}

		bool _isComSelected;
		public bool IsComSelected
		{
			get
			{
				return _isComSelected;
			}
			set
			{
				if (_isComSelected != value)
				{
					// Switching to COM is accepted only when no fixed addresses exist and IP is
					// not locked, or when the page is unlocked. Switching back to Ethernet is
					// always accepted. A refused switch leaves _isComSelected unchanged, but the
					// notifications below still fire so the view reverts its radio button.
					if ((value && GetFixedControllerAddresses().Count() <= 0 && !Workflow.Data.Configuration.LimitationsSection.IsEntryLocked("IP")) || (value && IsUnlocked) || !value)
					{
						_isComSelected = value; 
					}

					// The branch follows the field rather than the requested value, so a refused
					// switch to COM runs the Ethernet branch and hides the serial info icon.
					if (_isComSelected)
					{
						// Recounting makes the selected count, the parallel options and Next
						// reflect the new interface before the buttons are re-evaluated below.
						CheckSelectedCount();
						IsSerialInfoIconVisible = true;
						OnPropertyChanged("IsSerialInfoIconVisible");
						OnPropertyChanged("IsFtpConfigurationAllowed");
					}
					else
					{
						IsSerialInfoIconVisible = false;
						OnPropertyChanged("IsSerialInfoIconVisible");
					}
					UpdateButtons();
					OnPropertyChanged("IsComSelected");
					OnPropertyChanged("IsSerialBackupInfoVisible");
					OnPropertyChanged("IsEthernetSelected");
					OnPropertyChanged("IsKeepIpSettingsEnabled");
				}
			}
		}

		public bool IsEthernetSelected
		{
			get
			{
				return !_isComSelected;
			}
			set
			{
				// Ethernet and COM share one backing field, so setting Ethernet to true only acts
				// when COM is currently selected.
				if (_isComSelected==value)
				{
					_isComSelected=!value;

					// Unlike the IsComSelected setter, this setter applies no lock or
					// fixed-address condition before changing the shared field.
					if (!_isComSelected)
					{
						CheckSelectedCount();
						IsSerialInfoIconVisible = false;
						OnPropertyChanged("IsSerialInfoIconVisible");
					}

					UpdateButtons();
					OnPropertyChanged("IsComSelected");
					OnPropertyChanged("IsSerialBackupInfoVisible");
					OnPropertyChanged("IsEthernetSelected");
					OnPropertyChanged("IsKeepIpSettingsEnabled");
				}
			}
		}

		public bool HasNoFixedControllerAddresses
		{
			get
			{
				// Offline or unlocked pages treat the list as free. A list made only of "*"
				// wildcards also counts as having no fixed addresses.
				return IsOffline ? true : IsUnlocked ? true : GetFixedControllerAddresses().Count() == 0 || GetFixedControllerAddresses().All(x => x == "*");
			}
		}

		public bool CanSelectCom
		{
			get
			{
				// Update, license sync and application install never allow COM. Unlocked pages
				// always allow it. Otherwise COM requires online mode, no fixed addresses, an
				// unlocked IP entry, an inactive BootP server and at least one available port.
				return Mode == SelectControllerMode.Update || Mode == SelectControllerMode.SynchronizeLicenses || Mode == SelectControllerMode.InstallApplication ? false : IsUnlocked ? true: IsOffline ? false : GetFixedControllerAddresses().Count() <= 0 && !Workflow.Data.Configuration.LimitationsSection.IsEntryLocked("IP") && IsBootPDeactivated && Serial.PortsAvailable;
			}
		}

		/// <summary>
		/// History of filter entries, loaded from the user settings in the constructor, reordered
		/// by ApplyFilter and written back by Accept.
		/// </summary>
		private readonly ObservableCollection<EthernetEntry> _ethernetEntries = new ObservableCollection<EthernetEntry>();
		/// <summary>
		/// Has no notification of its own; EthernetEntryText raises it when it clears the index.
		/// </summary>
		public int SelectedEthernetEntryIndex
		{
			get;
			set;
		}

		public string EthernetEntryText
		{
			get
			{
				return _ethernetEntryText;
			}
			set
			{
				if (_ethernetEntryText != value)
				{
					// When the IP entry is locked and the page is online, typed text is rejected
					// and the previous text is restored. If there was no previous text, the new
					// value is kept as the starting value. Clearing the selected index stops the
					// combo box from showing a different history entry.
					var isLockedAndOnline = Workflow.Data.Configuration.LimitationsSection.IsEntryLocked("IP") && IsOnline;
					var oldEntryText = string.IsNullOrEmpty(_ethernetEntryText) ? value : _ethernetEntryText;

					if (!isLockedAndOnline || IsUnlocked)
					{
						_ethernetEntryText = value;
					}
					else
					{
						_ethernetEntryText = oldEntryText;
						SelectedEthernetEntryIndex = -1;
						OnPropertyChanged("SelectedEthernetEntryIndex");
					}
					OnPropertyChanged("EthernetEntryText");
				}
			}
		}

		public ObservableCollection<EthernetEntry> EthernetEntries
		{
			get
			{
				return _ethernetEntries;
			}
		}

		string _ethernetEntryText;

		/// <summary>
		/// Sorting is offered everywhere except on the clone source step, and only while fixed
		/// addresses do not apply.
		/// </summary>
		public bool IsSortingRequired
		{
			get
			{
				return (Step.Type != SydaRioStep.SelectSourceControllerForClone )&& HasNoFixedControllerAddresses;
			}
		}

		/// <summary>
		/// Mirror of the server flag that controller_PropertyChanged reads; _bootP_PropertyChanged
		/// raises this name when the server flag changes.
		/// </summary>
		bool IsActivated
		{
			get
			{
				return _bootP != null && _bootP.IsActivated;
			}
		}

		public bool IsRunning
		{
			get
			{
				// Reading this creates the ping if none exists yet, through the lazy Ping
				// property.
				return Ping != null && Ping.IsRunning;
			}
		}

		bool _isCancelling = true;
		public bool IsCancelling
		{
			get
			{
				return _isCancelling;
			}
			set
			{
				if (_isCancelling != value)
				{
					_isCancelling = value;
					OnPropertyChanged("IsCancelling");
				}
			}
		}

		public string FilterButtonText
		{
			get
			{
				// The same button starts a search or cancels it; ApplyFilter uses the same
				// IsRunning test to choose.
				return IsRunning ? Properties.Resources.SelectControllerViewModel_FilterButtonText_Cancel: Properties.Resources.SelectControllerViewModel_FilterButtonText_Filter;
			}
		}

		ControllerPing Ping
		{
			get
			{
				// Built from the current communication settings on first access, with its handlers
				// attached exactly once per instance.
				if (_ping == null)
				{
					_ping = new ControllerPing(Workflow.Data.CommunicationSettings);
					_ping.ProgressChanged += (s, e) => 
					{
						// Progress raises its notification through DoDispatched, so this handler
						// can run on whatever thread the ping reports from.
						Progress = e.Progress;
					};
					_ping.ControllerResponded += _ping_ControllerResponded;
					_ping.PropertyChanged += _ping_PropertyChanged;
				}
				return _ping;
			}
		}

		int _progress;
		public int Progress
		{
			get
			{
				return _progress;
			}
			set
			{
				if (_progress != value)
				{
					_progress = value;
					// The field is written on the calling thread, and only the change notification
					// goes through DoDispatched.
					DoDispatched(() =>
					 {
						 OnPropertyChanged("Progress");
					 });
				}
			}
		}

		/// <summary>
		/// Starts true and is separate from the server flag. CanSelectCom reads it, so COM stays
		/// unavailable while the server runs.
		/// </summary>
		bool _isBootPDeactivated = true;
		public bool IsBootPDeactivated
		{
			get
			{
				return _isBootPDeactivated;
			}
			set
			{
				if (_isBootPDeactivated!=value)
				{
					_isBootPDeactivated = value;
					OnPropertyChanged("IsBootPDeactivated");
				}
			}
		}

		/// <summary>
		/// Guards DoFindControllersViaFilter so that searches started in quick succession run one
		/// after another on their worker threads.
		/// </summary>
		object _lock = new object();
		public bool IsBootpActive
		{
			get
			{
				return _bootP.IsActivated;
			}
			set
			{
				if (_bootP.IsActivated != value)
				{
					// The server flag is set before starting, so a failing start is undone in the
					// catch block below.
					_bootP.IsActivated = value;

					if (_bootP.IsActivated)
					{
						IsBootPDeactivated = false;
						OnPropertyChanged("CanSelectCom");
						// Configured MAC to IP pairs come from the BootP section when IsBootP is
						// set, otherwise from the DHCP section, and are loaded before the server
						// starts.
						foreach (var pair in (_bootP.IsBootP?Workflow.Data.Configuration.BootPSection:Workflow.Data.Configuration.DhcpSection).GetPairs())
						{
							_bootP.AddPairToDictionary(pair.Key, pair.Value);
						}

						try
						{
							_bootP.ActivateBootPServer();
						}
						catch (Exception e)
						{
							// ShowErrorMessageBox already clears the server flag; the following
							// lines also restore IsBootPDeactivated so COM can be chosen again.
							ShowErrorMessageBox(String.Format(Properties.Resources.MessageBox_Text_BootPError, e.Message, _bootP.TypeString));
							_bootP.IsActivated = false;
							IsBootPDeactivated = true;
						}
					}
					else
					{
						// Switching off stops the server, abandons every pending IP change shown
						// on the items, then drops the collected address pairs.
						_bootP.DeactivateBootPServer();
						IsBootPDeactivated = true;

						foreach (var controller in Controllers.Where(x => x.IsUpdatingIpAddress))
						{
							controller.IsUpdatingIpAddress = false;
							controller.IpStatusText = "";
						}

						_bootP.ClearAddresses();

						OnPropertyChanged("CanSelectCom");
					}
					// An active server removes Next, so the buttons are re-evaluated whichever way
					// the flag changed.
					UpdateButtons();
					OnPropertyChanged("BootPButtonText");
				}
			}
		}

		public string BootPButtonText
		{
			get
			{

				return string.Format(IsBootpActive ? Properties.Resources.SelectController_BootPButtonText_Active : Properties.Resources.SelectController_BootPButtonText_Inactive, _bootP.SelectedIp.IPAddress, _bootP.TypeString);
			}
		}

		public IEnumerable<BootPIpInterfaceEntry> BootPEntries
		{
			get
			{
				// The selectable network interfaces are a static list on BootP and are not tied to
				// this instance.
				return BootP.AvailableIpAddresses;
			}
		}

		public bool IsBootPChecked
		{
			get
			{
				return _bootP.IsBootP;
			}
			set
			{
				// Switching between BootP and DHCP changes TypeString, so every text that includes
				// it is refreshed.
				_bootP.IsBootP = value;
				OnPropertyChanged("IsBootPChecked");
				OnPropertyChanged("IsDhcpChecked");
				OnPropertyChanged("BootPButtonText");
				OnPropertyChanged("BootPInfoTooltip");
			}
		}
		public bool IsDhcpChecked
		{
			get
			{
				return !IsBootPChecked;
			}
			set
			{
				IsBootPChecked = !value;
			}
		}

		public string BootPInfoTooltip
		{
			get
			{
				return String.Format(Properties.Resources.BootP_InfoTooltip, _bootP.TypeString);
			}
		}

		public string SubnetMaskText
		{
			get
			{
				// The null-conditional guards a missing interface, and a null mask yields null
				// instead of a formatted text.
				return _bootP.SelectedIp?.SubnetMask == null ? null : String.Format(Properties.Resources.SelectController_BootPMenu_SubnetMask, _bootP.SelectedIp.SubnetMask);
			}
		}

		public string GatewayText
		{
			get
			{
				return _bootP.SelectedIp?.Gateway == null ? null : String.Format(Properties.Resources.SelectController_BootPMenu_Gateway, _bootP.SelectedIp.Gateway);
			}
		}

		public bool IsMoreThanOne
		{
			get
			{
				// Based on the cached count from CheckSelectedCount, not on a live count of the
				// list.
				return _selectedControllersCount > 1;
			}
		}

		/// <summary>
		/// Counts items that are both checked and selectable; only CheckSelectedCount writes it.
		/// </summary>
		int _selectedControllersCount;
		public int SelectedControllersCount
		{
			get
			{
				return _selectedControllersCount;
			}
		}

		public ObservableCollection<ControllerViewItem> Controllers
		{
			get;
			private set;
		}

		public ControllerViewItem SerialController
		{
			get;
			private set;
		}

		public SelectControllerMode Mode
		{
			get;
			private set;
		}

		public SelectControllerViewModel(SelectControllerMode mode, bool isForSource)
		{
			Mode = mode;
			// Mode is fixed for the lifetime of the view model, while isForSource only chooses the
			// page title.
			PageTitle = isForSource? Properties.Resources.Wizard_MainTitle_SelectSourceController: Properties.Resources.Wizard_MainTitle_SelectTargetController;

			Serial = new SerialCommunication();

			// Serial_PropertyChanged forces Ethernet when no ports remain and re-evaluates the
			// buttons while a serial probe runs.
			Serial.PropertyChanged += Serial_PropertyChanged;

			Controllers = new ObservableCollection<ControllerViewItem>();
			// Hooked before any item is added, so every item gets controller_PropertyChanged and
			// its first limitation check.
			Controllers.CollectionChanged += Controllers_CollectionChanged;

			// A missing history setting is replaced by an empty collection, so Accept can always
			// clear and refill it.
			if(Properties.Settings.Default.EthernetEntryHistory==null)
			{
				Properties.Settings.Default.EthernetEntryHistory = new StringCollection();
			}

			// Non-string entries in the stored history are skipped.
			foreach (var entry in Properties.Settings.Default.EthernetEntryHistory.OfType<string>())
			{
				_ethernetEntries.Add(new EthernetEntry(entry));
			}

			// These handlers stay attached for the life of the view model, since _bootP is only
			// assigned once.
			_bootP.PropertyChanged += _bootP_PropertyChanged;
			_bootP.MacAddressFound += _bootP_MacAddressFound;
			_bootP.MessageRequired += _bootP_MessageRequired;
			_bootP.BootpProcessChanged += _bootP_BootpProcessChanged;
		}

		/// <summary>
		/// The iterator builds fresh entries on each enumeration. These eleven entries decide the
		/// lock icon and fill its tooltip, and callers enumerate them repeatedly.
		/// </summary>
		public override IEnumerable<ConfigurationData> GetConfigurationEntries()
		{
			yield return new ConfigurationData(Workflow.Data.Configuration.CommonSection.GetEntry("DelayCommands"));
			yield return new ConfigurationData(Workflow.Data.Configuration.CommonSection.GetEntry("Parallel"));
			yield return new ConfigurationData(Workflow.Data.Configuration.CommonSection.GetEntry("ErrorSkip"));
			yield return new ConfigurationData(Workflow.Data.Configuration.LimitationsSection.GetEntry("IP"));
			yield return new ConfigurationData(Workflow.Data.Configuration.LimitationsSection.GetEntry("MAC"));
			yield return new ConfigurationData(Workflow.Data.Configuration.LimitationsSection.GetEntry("FW"));
			yield return new ConfigurationData(Workflow.Data.Configuration.LimitationsSection.GetEntry("CTRL"));
			yield return new ConfigurationData(Workflow.Data.Configuration.FtpSection.GetEntry("UseActiveFtp"));
			yield return new ConfigurationData(Workflow.Data.Configuration.FtpSection.GetEntry("LimitLocalPorts"));
			yield return new ConfigurationData(Workflow.Data.Configuration.FtpSection.GetEntry("LowestPort"));
			yield return new ConfigurationData(Workflow.Data.Configuration.FtpSection.GetEntry("HighestPort"));
		}

		public override void Init(Step<SydaRioStep> step)
		{
			// The ping is dropped so the next access rebuilds it with the current communication
			// settings and fresh event handlers.
			_ping = null;

			base.Init(step);

			// Runs after base.Init and before anything touches the ping, so the freshly created
			// Ping gets the PLC and security requirements for this mode.
			SetIdentificationSettings();
			
			IsSerialInfoIconVisible = false;

			// Security states from an earlier visit are reset before the identification settings
			// take effect.
			Workflow.Data.CommunicationSettings.Security.ResetAll();

			// Buttons are set early from the current state; CheckSelectedCount at the end of Init
			// evaluates them again after the list is rebuilt.
			UpdateButtons();

			// The fixed-address handling runs when COM cannot be used or the page is offline, and
			// never on an unlocked page. Otherwise only a COM selection refreshes the port list.
			if ((!CanSelectCom || IsOffline) && !IsUnlocked)
			{
				// Fixed address lists holding only "*" or empty entries behave like no list at
				// all.
				var hasFixedAddressesExceptStar = GetFixedControllerAddresses().Count() > 0 && !GetFixedControllerAddresses().All(x => x == "*" || string.IsNullOrEmpty(x));

				// In InstallApplication mode a real fixed-address list is always searched again
				// from an empty list.
				if(hasFixedAddressesExceptStar && Mode == SelectControllerMode.InstallApplication)
				{
					Controllers.Clear();
				}

				// Online, the list is only seeded when it is empty, so returning to the page keeps
				// already found controllers. Offline, it is rebuilt every time.
				if (hasFixedAddressesExceptStar && (Controllers.Count == 0 || IsOffline))
				{
					if (Step.Type == SydaRioStep.SelectSourceControllerForClone && !Workflow.Data.RunAutomatically)
					{
						if (GetFixedControllerAddresses().Count() > 0)
						{
							if (!GetFixedControllerAddresses().All(x => string.IsNullOrEmpty(x)))
							{
								// Only the first address that is neither empty nor "*" is
								// searched. A fixed list of "*", A and B searches A only.
								ApplyFilter(new EthernetEntry(GetFixedControllerAddresses().FirstOrDefault(x => !string.IsNullOrEmpty(x) && !x.Equals("*"))));
							}
						}
						UpdateButtons();
					}
					else if (Step.Type == SydaRioStep.SelectTargetControllersForClone && !Workflow.Data.RunAutomatically)
					{
						if (GetFixedControllerAddresses().Count() > 0)
						{
							// This condition can only be true for an entry that is both empty and
							// "*", which never happens, so the branch below always runs.
							if (!GetFixedControllerAddresses().All(x => string.IsNullOrEmpty(x) && x.Equals("*")))
							{
								// The first fixed address belongs to the clone source, so the
								// targets start from the second one.
								foreach (var address in GetFixedControllerAddresses().Skip(1))
								{
									// One placeholder per target address keeps the index of an
									// address in the skipped list equal to its index in
									// Controllers, which _ping_ControllerResponded relies on when
									// replacing.
									if (IsOnline)
									{
										//Add empty controllers, which will be filled with ApplyFilter
										Controllers.Add(new ControllerViewItem());
									}
									// Each address gets its own queued search, not initiated by
									// the user, so a running ping is not cancelled.
									ApplyFilter(new EthernetEntry(address));
								}
							}
						}
						UpdateButtons();
					}
					else if (!Workflow.Data.RunAutomatically)
					{
						if (IsOffline)
						{
							// Offline, the configured addresses are the only source, so previous
							// entries are discarded before they are added again.
							Controllers.Clear();
						}

						// Empty entries are skipped, while "*" entries are still passed on as
						// filters.
						foreach (var address in GetFixedControllerAddresses().Where(x => !string.IsNullOrEmpty(x)))
						{
							try
							{
								if (IsOnline)
								{
									// One busy count per address online;
									// DoFindControllersViaFilter releases it when that address's
									// search ends.
									AddBusy();
									//Add empty controllers, which will be filled with ApplyFilter
									var controller = new ControllerViewItem();
									// Marks the placeholder as waiting until a response replaces
									// it at the index of its fixed address.
									controller.IsWaitingForIdentification = true;
									Controllers.Add(controller);
								}

								ApplyFilter(new EthernetEntry(address));
							}
							catch
							{
								// No search started for this address, so its busy flag is taken back.
								if (IsOnline)
								{
									RemoveBusy();
								}
							}
						}
					}
				}
				else if (!hasFixedAddressesExceptStar && Controllers.Count > 0 && IsOffline)
				{
					Controllers.Clear();
				}
			}
			else if (IsComSelected)
			{
				// With COM already chosen, the port list is refreshed instead of any addresses
				// being searched.
				Serial.InvalidatePorts();
				UpdateButtons();
			}

			ComboboxIsReadOnly = Workflow.Data.Configuration.LimitationsSection.IsEntryLocked("IP") && IsOnline;
			// Offline pages start with the "*" wildcard instead of the configured IP.
			EthernetEntryText = IsOnline ? Workflow.Data.Configuration.LimitationsSection.IpAddress : "*";

			// Options stored in Workflow.Data may have changed since the last visit, so each
			// binding is told to read them again.
			OnPropertyChanged("IsParallelUploadSelected");
			OnPropertyChanged("IsErrorSkipSelected");
			OnPropertyChanged("IsErrorSkipNotSelected");
			OnPropertyChanged("IsDelayCommandsSelected");
			OnPropertyChanged("IsFullBackupSelected");
			OnPropertyChanged("IsKeepIpSettingsSelected");
			OnPropertyChanged("IsKeepApplicationSelected");

			ChangeEnabledProperty();
			CheckSelectedCount();

			if (Mode == SelectControllerMode.SynchronizeLicenses)
			{
				// Only license synchronization copies the online permission to the repository.
				Workflow.Drm.LicenseRepository.AllowOnline = Workflow.Drm.AllowOnline;
			}
		}

		private void SetIdentificationSettings()
		{
			// Upload, backup and restore need a PLC during identification; the other modes do not.
			switch (Mode)
			{
				case SelectControllerMode.Upload:
				case SelectControllerMode.Backup:
				case SelectControllerMode.Restore:
					// Upload, backup and restore need a PLC during identification. The other modes
					// do not.
					Ping.RequirePlc = true;
					break;
				case SelectControllerMode.Download:
				case SelectControllerMode.Update:
				case SelectControllerMode.SynchronizeLicenses:
				case SelectControllerMode.InstallApplication:
					Ping.RequirePlc = false;
					break;
			}

			// Follows HostValidation, because IsSecurityCheckRequired returns true.
			Ping.RequireSecurity = IsSecurityCheckEnabled;

			switch (Mode)
			{
				case SelectControllerMode.Update:
				case SelectControllerMode.SynchronizeLicenses:
				case SelectControllerMode.InstallApplication:
					// Update, license and install modes fall back to Wbm, while all other modes
					// fall back to Ssh.
					Workflow.Data.CommunicationSettings.AllowSecuredPortFallbacks = AllowSecuredPortFallback.Wbm;
					break;
				default:
					Workflow.Data.CommunicationSettings.AllowSecuredPortFallbacks = AllowSecuredPortFallback.Ssh;
					break;
			}
		}


		public override void FinishInit()
		{
			base.FinishInit();
			// Controllers kept from an earlier visit need their firmware, application or license
			// state queried again, which normally happens when a controller responds.
			if (Mode == SelectControllerMode.Update || Mode == SelectControllerMode.SynchronizeLicenses || Mode == SelectControllerMode.InstallApplication)
			{
				if (Controllers.Count > 0)
				{
					// Update existing controller for firmware, license and/or application
					var controllers = Controllers.Where(x => x.BaseSeries != BaseSeries.Standard750).ToList();
					// The busy count blocks every button until the background task ends; the
					// finally block releases it through DoDispatched even when a state update
					// throws.
					AddBusy();
					Task.Factory.StartNew(
						() =>
						{
							try
							{
								foreach (var controller in controllers)
								{
									if (Mode == SelectControllerMode.Update || Mode == SelectControllerMode.InstallApplication)
									{
										// Update firmware and/or applications
										UpdateUpdateState(controller, true);
									}
									else if (Mode == SelectControllerMode.SynchronizeLicenses)
									{
										// Update licenses
										UpdateLicenseState(controller);
									}
								}
							}
							finally
							{
								DoDispatched(() =>
								{
									RemoveBusy();
								});
							}
						});
				}
			}
		}


		public override bool IsLockIconVisible
		{
			get
			{
				// The lock icon shows when some configuration entry is locked, or when fixed
				// addresses exist that are not all "*". It never shows offline or once the page is
				// unlocked.
				return IsOffline ? false : IsUnlocked ? false : !GetConfigurationEntries().Any(x => x.IsLocked) ? GetFixedControllerAddresses().Any() ? GetFixedControllerAddresses().Any(x => x != "*") : false : true;
			}
		}

		public override string LockIconToolTipText
		{
			get
			{
				return GetToolTipTextForLockIcon();
			}
		}

		public override string GetToolTipTextForLockIcon()
		{
			// The tooltip has up to two sections: the distinct fixed addresses, then each locked
			// entry with its localized name and value. A locked IP entry with value X gives the
			// text of the Limitations_IP resource followed by ": X".
			var entries = GetConfigurationEntries().Where(x => x.IsLocked).ToArray();
			var sb = new StringBuilder();
			if (GetFixedControllerAddresses().Any())
			{
				sb.AppendLine(Properties.Resources.SelectControllerViewModel_LockIconToolTip_ControllersToSelect);
				foreach (var address in GetFixedControllerAddresses().Distinct())
				{
					sb.AppendLine(String.Format("Controller {0}", address));
				}
			}

			if (entries.Length > 0)
			{
				sb.AppendLine(Properties.Resources.SelectControllerViewModel_LockIconToolTip_MatchConditions);
				for (int i = 0; i < entries.Length; i++)
				{
					// ResourceManager.GetString returns null for a name with no resource, which
					// leaves the line starting with the colon.
					sb.AppendLine(String.Format("{0}: {1}", Properties.Resources.ResourceManager.GetString(String.Format("Limitations_{0}", entries[i].EntryName), Properties.Resources.Culture), entries[i].Entry.Value));
				}
			}
			return sb.ToString();
		}

		public bool AreMultipleTypesSelected
		{
			get
			{
				// Counts distinct series among checked items, ignoring Unknown and whether an item
				// is selectable. Pfc, Pfc and Unknown give one series; Pfc and Standard750 give
				// two and block Next.
				return Controllers.Where(x => x.IsSelected).Select(x => x.BaseSeries).Distinct().Where(x => x != BaseSeries.Unknown).Count() > 1;
			}
		}

		public override void UpdateButtons()
		{
			// The tooltip is cleared on every pass, so only the reason found in this pass is
			// shown.
			NextToolTip = null;

			if (IsOffline)
			{
				// Offline pages get no buttons from this method.
				RemoveButton(PageButtons.All);
			}
			else
			{
				// An invalid local port range blocks Next before any other check runs, so the
				// BootP tooltip and busy states are never reached while the range is wrong.
				if (!IsLowestPortValid(Workflow.Data.Configuration.FtpSection.LowestPort.ToString(), Workflow.Data.Configuration.FtpSection.HighestPort.ToString(), IsParallelUploadSelected, IsLimitationOptionForLocalPortsSelected).IsValid
					|| !IsHighestPortValid(Workflow.Data.Configuration.FtpSection.LowestPort.ToString(), Workflow.Data.Configuration.FtpSection.HighestPort.ToString(), IsParallelUploadSelected, IsLimitationOptionForLocalPortsSelected).IsValid)
				{
					RemoveButton(PageButtons.Next);
					return;
				}

				// An active BootP/DHCP server disables Next. Accept and PrepareClosing switch it
				// off, so it never outlives the page.
				if (_bootP != null && _bootP.IsActivated)
				{
					NextToolTip = String.Format(Properties.Resources.SelectControllerViewModel_NextDisabledBootP, _bootP.TypeString);
					RemoveButton(PageButtons.Next);
					return;
				}

				// While a serial probe or a search is running, every button is removed, including
				// Back and Cancel.
				if (Serial.IsBusy || IsBusy)
				{
					RemoveButton(PageButtons.All);
					return;
				}
				else
				{
					// Back and Cancel return once nothing is busy; Next is decided by the
					// step-specific checks below.
					AddButton(PageButtons.Back | PageButtons.Cancel);
				}

				// Backup is the only step that may mix controller series. BaseSeries.Unknown items
				// are ignored when counting the distinct series.
				if (Step.Type != SydaRioStep.SelectSourceControllersForBackup && AreMultipleTypesSelected)
				{
					RemoveButton(PageButtons.Next);
					NextToolTip = Properties.Resources.SelectControllerViewModel_NextDisabledMultipleControllerGroups_ToolTip;
				}
				else
				{
					if (Step.Type == SydaRioStep.SelectSourceControllerForClone)
					{
						// The clone source step needs exactly one checked, selectable controller.
						SetButton(PageButtons.Next, Controllers.Where(x => x.CanSelect && x.IsSelected).Count() == 1 && !IsBusy);
					}
					else if (Step.Type == SydaRioStep.SelectTargetControllersForClone)
					{
						// The clone target step needs at least one checked, selectable controller.
						SetButton(PageButtons.Next, Controllers.Count > 0 && Controllers.Any(x => x.CanSelect && x.IsSelected) && !IsBusy);
					}
					else
					{
						// Starts disabled, so a COM page without a serial controller or an
						// Ethernet page without a checked controller keeps Next off.
						bool enable = false;

						if (IsComSelected)
						{
							if (IsSerialControllerAvailable)
							{
								// On a serial connection, steps other than backup or restore
								// always enable Next. Backup and restore need partial or full
								// support for a normal backup, or CanDoFullBackup for a full one.
								enable = (Step.Type != SydaRioStep.SelectSourceControllersForBackup && Step.Type != SydaRioStep.SelectTargetControllersForRestore) ||
								((_serialController.BackupRestoreSupport == BackupRestoreSupport.PartialSupport || _serialController.BackupRestoreSupport == BackupRestoreSupport.FullSupport) && !IsFullBackupSelected) ||
								(_serialController.Information.CanDoFullBackup && IsFullBackupSelected);
							}
						}
						else
						{
							if (IsEthernetSelected)
							{
								// Ethernet needs at least one checked, selectable controller and a
								// controller list that passes VerifyControllerList.
								if (SelectedControllersCount > 0)
								{
									if (VerifyControllerList())
									{
										enable = true;

										if ((Step.Type == SydaRioStep.SelectSourceControllersForBackup || Step.Type == SydaRioStep.SelectTargetControllersForRestore) && IsFullBackupSelected)
										{
											// For a full backup or restore, one checked,
											// selectable controller without CanDoFullBackup is
											// enough to disable Next.
											foreach (var controller in Controllers)
											{
												if (controller.IsSelected && controller.CanSelect)
												{
													if (!controller.Information.CanDoFullBackup)
													{
														enable = false;
														break;
													}
												}
											}
										}
										else if (Mode == SelectControllerMode.Update || Mode == SelectControllerMode.InstallApplication)
										{
											// A firmware requirement counts as set when either the
											// index is non-zero or the version text is non-empty.
											var requiresSourceVersion = Workflow.Data.Configuration.InstallApplicationSection.RequiredFirmwareIndex != 0 || !string.IsNullOrEmpty(Workflow.Data.Configuration.InstallApplicationSection.RequiredFirmwareVersion);
											// For InstallApplication without a firmware file, or
											// without a required source version, unsupported
											// update states do not block Next.
											var ignore = Mode == SelectControllerMode.InstallApplication && (string.IsNullOrWhiteSpace(Workflow.Data.Configuration.CommonSection.FirmwareUpdateFile) || !requiresSourceVersion);
											// Items without an update state, such as non-Pfc
											// controllers or ones not queried yet, do not block
											// Next.
											if (Controllers.Any(x => x.IsSelected && x.CanSelect && x.UpdateState!=null && (!x.UpdateState.IsSupported && !ignore)))
											{
												enable = false;
											}
											else if (Workflow.Data.Configuration.RequiresFirmwareOnDevice)
											{
												String installedVersionString;
												String requiredVersionString = "";
												// Any stops at the first mismatch, so the tooltip
												// shows the required version reported by the first
												// mismatching controller.
												if (Controllers.Where(x => x.IsSelected && x.CanSelect).Any(x => !InstallApplicationSequence.MatchesFirmware(Workflow.Data, x.Controller, out requiredVersionString, out installedVersionString)))
												{
													enable = false;
													NextToolTip = String.Format(Properties.Resources.SelectControllerViewModel_NextDisabledFirmwareMismatch_ToolTip, requiredVersionString);
												}
											}
										}
										else if (Mode == SelectControllerMode.SynchronizeLicenses)
										{
											// An unsupported license state on any checked,
											// selectable controller blocks Next; items without a
											// license state do not.
											if (Controllers.Any(x => x.IsSelected && x.CanSelect && x.LicenseState!=null && !x.LicenseState.IsSupported))
											{
												enable = false;
											}
										}
									}
								}
							}
						}
						SetButton(PageButtons.Next, enable);
					}
				}
			}
		}

		public override void PrepareClosing()
		{
			// Only stops the server; the view model flags are left as they are.
			if (_bootP != null && _bootP.IsActivated)
			{
				_bootP.DeactivateBootPServer();
			}
		}

		public void GetSerialControllerState()
		{
			// Probes the selected COM port on the calling thread and blocks it until
			// identification ends. Offline pages never probe.
			if (IsOffline) return;

			IsSerialInfoIconVisible = false;

			// This spins until a serial probe already in progress clears the Active flag.
			while (_flags == Status.Active)
			{
				// Sleep(0) gives up the rest of the time slice while another probe holds the
				// Active flag.
				System.Threading.Thread.Sleep(0);
			}

			// Availability is reset before the port test, so an empty port name leaves it false
			// without raising a notification.
			IsSerialControllerAvailable = false;

			if (String.IsNullOrEmpty(SelectedComInterface))
			{
				return;
			}

			// A previous serial controller is dropped, so Accept builds a new one from the port
			// name when this probe finds none.
			_serialController = null;
			SerialController = null;
			OnPropertyChanged("SerialController");
			// Serial.IsBusy makes UpdateButtons remove every button until the finally block
			// releases it and re-evaluates the buttons.
			Serial.AddBusy();

			try
			{
				// Active is the only set bit, so this has the same effect as assigning Active.
				_flags |= Status.Active;
				StatusText = Properties.Resources.SelectControllerViewModel_StatusText_SearchingForController;
				var comm = new ControllerCommunication(Workflow.Data.CommunicationSettings) { Type = ControllerConnectionType.Serial, Address = SelectedComInterface };
				IControllerInformation information = comm.Information;
				IsSerialControllerAvailable = false;
				bool notSupported = false;

				try
				{
					information.ReadIdentification();
					if (information.Identification != null)
					{
						// Pfc controllers are reported as not supported on the serial connection
						// and are never poked.
						notSupported = information.BaseSeries == BaseSeries.Pfc;
						if (!notSupported)
						{
							// Poke decides availability, but the information is read and a
							// SerialController is created even when Poke returns false.
							IsSerialControllerAvailable = information.Communication.Poke();
							information.ReadInformation(true, true, false);

							SerialController = new ControllerViewItem()
							{
								Information = information
							};
							_serialController = SerialController.Controller;
							OnPropertyChanged("SerialController");
						}
					}
				}
				catch
				{
					// A controller whose information could not be read is not available.
					IsSerialControllerAvailable = false;
				}

				OnPropertyChanged("IsSerialControllerAvailable");
				// The status text prefers the not supported case, then connected, then not
				// connected.
				if (notSupported)
				{
					StatusText = String.Format(Properties.Resources.SelectControllerViewModel_StatusText_NotSupported, information.Identification.OrderNumber);
					IsSerialInfoIconVisible = true;
					SerialToolTipText = information.GetControllerIdentificationWithDescription();
				}
				else if (IsSerialControllerAvailable)
				{
					StatusText = String.Format(Properties.Resources.SelectControllerViewModel_StatusText_Connected, _serialController.Type);
					IsSerialInfoIconVisible = true;
					SerialToolTipText = _serialController.Information.GetControllerIdentificationWithDescription();
				}
				else
				{
					StatusText = Properties.Resources.SelectControllerViewModel_StatusText_NotConnected;
				}
			}
			finally
			{
				Serial.RemoveBusy();
				_flags &= ~Status.Active;
				UpdateButtons();
			}
		}

		public void MoveController(ControllerViewItem selectedItem, bool isUpSelected)
		{
			// Items are matched by IP address, so with duplicate addresses the first match moves.
			var entryToMove = Controllers.FirstOrDefault(x => x.IpAddress == selectedItem.IpAddress);
			if (entryToMove != null)
			{
				var entryIndex = Controllers.IndexOf(entryToMove);
				if (isUpSelected)
				{
					if (entryIndex != 0)
					{
						Controllers.Remove(entryToMove);
						Controllers.Insert(entryIndex - 1, entryToMove);
					}
				}
				else
				{
					if (entryIndex < Controllers.Count - 1)
					{
						Controllers.Remove(entryToMove);
						Controllers.Insert(entryIndex + 1, entryToMove);
					}
				}
			}
		}

		public void DeleteController(ControllerViewItem selectedItem)
		{
			// Deleting is ignored while fixed controller addresses apply.
			if (HasNoFixedControllerAddresses)
			{
				// An item that is not in the list is ignored.
				if (Controllers.Contains(selectedItem))
				{
					Controllers.Remove(selectedItem);
				}
			}
		}

		public void ApplyFilter()
		{
			// The filter button doubles as cancel while a search is running.
			if (Ping.IsRunning)
			{
				CheckCancelPing();
			}
			else
			{
				if (EthernetEntryText != null)
				{
					// Kept so the finally block can restore the typed text after the history
					// selection changes it.
					string bak = EthernetEntryText;
					try
					{
						// The entry is built before AddBusy, so text that makes the constructor
						// throw shows the message without leaving a busy count behind.
						var entry = new EthernetEntry(EthernetEntryText);

						AddBusy();

						// The entry moves to the top of the history. An entry with the same IP
						// replaces the older one instead of being listed twice.
						var oldEntry = _ethernetEntries.FirstOrDefault(x => x.IpAddress == entry.IpAddress);
						if (oldEntry != null)
						{
							_ethernetEntries.Remove(oldEntry);
						}
						// The newest entry is always first, and the stale entry with the same IP
						// has been removed above.
						_ethernetEntries.Insert(0, entry);

						// Is changing EthernetEntries.SelectedIndex
						ApplyFilter(true, entry);

						// Offline ApplyFilter finishes synchronously without reaching a worker
						// that removes the busy flag, so it is removed here.
						if(IsOffline)
						{
							RemoveBusy();
						}
					}
					catch
					{
						MessageBox.Show(Properties.Resources.MessageBox_Text_EnterIpAddress, Properties.Resources.MessageBox_Caption_InvalidIp, MessageBoxButton.OK, MessageBoxImage.Error);
					}
					finally
					{
						// The typed text is put back because changing the history selection
						// overwrites it.
						EthernetEntryText = bak;
					}
				}
				else
				{
					MessageBox.Show(Properties.Resources.MessageBox_Text_EnterIpAddress, Properties.Resources.MessageBox_Caption_InvalidIp, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		public void SetBootPEntry(BootPIpInterfaceEntry entry)
		{
			// The interface can only be changed while the server is off; while it runs the call
			// does nothing.
			if (!_bootP.IsActivated)
			{
				_bootP.SelectedIp = entry;
				OnPropertyChanged("BootPButtonText");
				OnPropertyChanged("SubnetMaskText");
				OnPropertyChanged("GatewayText");
			}
		}

		public void ShowErrorMessageBox(string text)
		{
			MessageBox.Show(text, Properties.Resources.MessageBox_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
			// Every error message also switches BootP off, including port range messages.
			_bootP.IsActivated = false;
		}

		public void UpdateControllerStatus(ControllerViewItem item, bool isUpdatingIpAddress, bool hasBootPError, bool isBootPInfoIconVisible, string statusText, LogEntryStatus logEntryStatus, LogEntryType logEntryType = LogEntryType.Other)
		{
			// Sets the BootP display fields of one item and writes the same text to the log with
			// the given status and type.
			item.HasBootPError = hasBootPError;
			item.IsUpdatingIpAddress = isUpdatingIpAddress;
			item.IsBootPInfoIconVisible = isBootPInfoIconVisible;
			item.BootPStatusText = statusText;
			WriteBootpEntryToLogFile(new LogEntry() { Type = logEntryType, Status = logEntryStatus, Text = statusText });
		}

		public void WriteBootpEntryToLogFile(LogEntry entry)
		{
			// The log entry is added through DoDispatched, since BootP events that call this may
			// come from another thread.
			DoDispatched(() =>
			{
				Log.AddEntry(entry);
			});
		}

		public override bool Accept()
		{
			// Offline, Accept only stores the checked addresses in the configuration and always
			// returns true.
			if (IsOffline)
			{
				if (IsEthernetSelected)
				{
					if (Step.Type == SydaRioStep.SelectSourceControllerForClone)
					{
						// Offline clone source: the configured list is rebuilt. The selected first
						// item goes in first, followed by the previous addresses minus that item's
						// address when it is not selected.
						var newSourceController = Controllers.FirstOrDefault();
						var addresses = Workflow.Data.Configuration.ControllersSection.GetControllerAddresses().ToList();
						Workflow.Data.Configuration.ControllersSection.RemoveControllers();

						if (newSourceController != null && newSourceController.CanSelect && newSourceController.IsSelected)
						{
							Workflow.Data.Configuration.ControllersSection.AddController(newSourceController.IpAddress);
						}
						else if (newSourceController != null)
						{
							var oldAddress = addresses.FirstOrDefault(x => x.Equals(newSourceController.IpAddress));
							if (oldAddress != null)
							{
								addresses.Remove(oldAddress);
							}
						}

						if (addresses != null)
						{
							foreach (var address in addresses)
							{
								Workflow.Data.Configuration.ControllersSection.AddController(address);
							}
						}
					}
					else
					{
						// The target clone step keeps the stored list and only adds or removes the
						// shown addresses.
						if (Step.Type != SydaRioStep.SelectTargetControllersForClone)
						{
							Workflow.Data.Configuration.ControllersSection.RemoveControllers();
						}

						foreach (var controller in Controllers)
						{
							if (controller.IsSelected)
							{
								Workflow.Data.Configuration.ControllersSection.AddController(controller.IpAddress);
							}
							else
							{
								Workflow.Data.Configuration.ControllersSection.RemoveController(controller.IpAddress);
							}
						}
					}
				}
			}
			else
			{
				if (_bootP != null)
				{
					// Sets the server's flag directly, bypassing the IsBootpActive setter and its
					// item cleanup.
					_bootP.IsActivated = false;
				}

				// The filter history is saved before validation. A refused Accept has already
				// persisted it.
				Properties.Settings.Default.EthernetEntryHistory.Clear();
				Properties.Settings.Default.EthernetEntryHistory.AddRange(EthernetEntries.Select(x => x.ToString()).ToArray());
				Extensions.SaveUnlessLogTemp(Properties.Settings.Default);

				// Read before the controller list in Workflow.Data is cleared; it is placed ahead
				// of the targets further down.
				var sourceControllerForClone = Workflow.Data.SourceControllerForClone;
				if (Workflow.Data.Controllers != null && Workflow.Data.Controllers.Count() > 0)
				{
					// The list is cleared before any check, so every refused Accept below leaves
					// Workflow.Data.Controllers empty.
					Workflow.Data.Controllers.Clear();
				}

				// Only Ethernet selections in upload, backup and restore modes are checked for
				// port authentication.
				if (!IsComSelected && IsPortAuthenticationCheckRequired)
				{
					// Controllers with automatic port authentication disabling but no login block
					// Accept.
					var withoutLogin = Controllers.Where(x => x.PortAuthenticationState != null && x.PortAuthenticationState.AutoEnabledButNoLogin).ToList();
					if (withoutLogin.Count > 0)
					{
						DoDispatched(() =>
						{
							DialogService.Instance.ShowMessage(String.Format(Properties.Resources.SelectController_PlcPortAuthentication_SomeNotLoggedIn, withoutLogin.Count), null, MessageBoxButton.OK, MessageBoxImage.Information);
						});
						return false;
					}
				}

				if (!IsComSelected && (IsSecurityCheckEnabled || IsLoginRequired))
				{
					var security = Workflow.Data.CommunicationSettings.Security;
					var unsecure = new List<ControllerViewItem>();
					var notLoggedIn = new List<ControllerViewItem>();
					var noHostKey = new List<ControllerViewItem>();

					// Only checked, selectable controllers that require security and already have
					// a security state are examined.
					foreach (var controller in Controllers.Where(c => c.IsSelected && c.CanSelect).Where(x => x.RequiresSecurity && x.SecurityState != null))
					{
						var info = security.GetInfo(controller.IpAddress);
						if (info == null || !info.IsLoginSuccessful)
						{
							notLoggedIn.Add(controller);
						}

						// Without security info there is no host key, so the controller counts as
						// insecure and as missing a host key.
						if (info == null)
						{
							unsecure.Add(controller);
							noHostKey.Add(controller);
						}
						else
						{
							switch (info.CurrentState)
							{
								case SecurityManager.SecurityState.New:
								case SecurityManager.SecurityState.NotAccepted:
								case SecurityManager.SecurityState.DefaultKeyLoginNotAccepted:
								case SecurityManager.SecurityState.UnknownKeyLoginNotAccepted:
								case SecurityManager.SecurityState.KeyMismatch:
									unsecure.Add(controller);
									break;
							}
						}
					}

					// The checks run in a fixed order: missing login first, then missing host key,
					// then insecure host keys, and the first failing one refuses Accept.
					if (IsLoginRequired && notLoggedIn.Count > 0)
					{
						DoDispatched(() =>
						{
							DialogService.Instance.ShowMessage(String.Format(Properties.Resources.SelectControllerViewModel_NotLoggedIn_Message, notLoggedIn.Count), null, MessageBoxButton.OK, MessageBoxImage.Information);
						});
						return false;
					}

					if (IsSecurityCheckEnabled && noHostKey.Count > 0)
					{
						DoDispatched(() =>
						{
							DialogService.Instance.ShowMessage(String.Format(Properties.Resources.SelectControllerViewModel_NoHostKey_Message, noHostKey.Count), null, MessageBoxButton.OK, MessageBoxImage.Information);
						});
						return false;
					}

					if (IsSecurityCheckEnabled && unsecure.Count > 0)
					{
						// The dialog runs through DoDispatched and the result is read afterwards.
						// This relies on DoDispatched completing before it returns.
						bool cancel = false;
						DoDispatched(() =>
						{
							if (!HandleHostKeys(unsecure, true))
							{
								cancel = true;
							}
						});
						if (cancel)
						{
							return false;
						}
					}
				}

				List<Controller> controllers;
				if (!IsComSelected)
				{
					// The Ethernet result keeps the order of the list, which the user can change
					// with MoveController.
					controllers = Controllers.Where(c => c.IsSelected && c.CanSelect).Select(c => c.Controller).ToList();
				}
				else
				{
					controllers = new List<Controller>();
					Controller serialController;
					// Without a probed serial controller, a new one is addressed by the selected
					// port name.
					if (_serialController == null)
					{
						serialController = new Controller(Workflow.Data.CommunicationSettings);
						serialController.ConnectionType = ControllerConnectionType.Serial;
						serialController.Address = SelectedComInterface;
					}
					else
					{
						serialController = _serialController;
					}
					controllers.Add(serialController);
				}

				if (Mode == SelectControllerMode.Backup && IsFullBackupSelected)
				{
					// Full backups of Pfc controllers, or of controllers that restore IP settings
					// from a cfg file, need confirmation first.
					int count = controllers.Count(x => x.Information.BaseSeries == BaseSeries.Pfc || x.Information.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile);
					if (count > 0)
					{
						bool cancel = false;
						DoDispatched(() =>
						{
							// Any answer other than Yes cancels.
							if (MessageBoxResult.Yes != DialogService.Instance.ShowMessage(String.Format(Properties.Resources.SelectControllerViewModel_FullBackupRestartsPfcRuntime, count), null, MessageBoxButton.YesNo, MessageBoxImage.Information))
							{
								cancel = true;
							}
						});
						if (cancel)
						{
							return false;
						}
					}
				}

				if (Step.Type == SydaRioStep.SelectTargetControllersForClone && sourceControllerForClone != null)
				{
					// The clone source is placed first in the controller list, ahead of the
					// targets.
					controllers.Insert(0, sourceControllerForClone);
				}

				// This list is only non-empty while the lock icon shows.
				var notConnected = Controllers.Where(c => !c.CanSelect && c.IsSelected && IsLockIconVisible);
				if (notConnected.Count() > 0)
				{
					var viewModel = new IncompatibleControllersViewModel(IncompatibleControllersViewModel.Mode.DisplayControllersWithNoConnection, notConnected.Select(c => c.IpAddress).ToList(), string.Empty);
					var dialog = new IncompatibleControllersDialog() { DataContext = viewModel };
					bool cancel = false;
					DoDispatched(() =>
					{
						dialog.ShowDialog();
						// Only an explicit false result cancels; a dialog closed without a result
						// lets Accept continue.
						if (dialog.DialogResult.HasValue && !dialog.DialogResult.Value)
						{
							cancel = true;
						}
					});
					if (cancel)
					{
						return false;
					}
				}

				// Only reached when every check passed, so the stored list is complete from here
				// on.
				Workflow.Data.Controllers = controllers;

				if (Mode == SelectControllerMode.SynchronizeLicenses)
				{
					UpdateExistingLicenseTypes();
				}

				UpdateFtpSettings();
			}
			return true;
		}

		private void UpdateFtpSettings()
		{
			UpdateFtpSettings(Workflow.Data.FtpSettings, IsActiveFtpModeSelected, UseSftpIfSupported, IsLimitationOptionForLocalPortsSelected, LowestPort, HighestPort, Workflow.Data.Configuration.FtpSection.SshPort);
		}

		/// <summary>
		/// Merges the license counts of all checked, selectable controllers by keeping the highest
		/// count per article rather than adding them. Controller one with X:2 and controller two
		/// with X:5 and Y:1 give X:5 and Y:1.
		/// </summary>
		private void UpdateExistingLicenseTypes()
		{
			var existingLicenses = Workflow.Data.ExistingLicenseArticles;
			existingLicenses.Clear();

			foreach (var licenseState in Controllers.Where(c => c.IsSelected && c.CanSelect).Select(x => x.LicenseState))
			{
				foreach (var license in licenseState.ExistingLicenses)
				{
					int count;
					if (existingLicenses.TryGetValue(license.Key, out count))
					{
						if (count < license.Value)
						{
							existingLicenses[license.Key] = license.Value;
						}
					}
					else
					{
						existingLicenses[license.Key] = license.Value;
					}
				}
			}
		}

		/// <summary>
		/// Copies the FTP choices into the given settings object; ApplyFilter and Accept both call
		/// this with the page's values.
		/// </summary>
		public static void UpdateFtpSettings(FtpSettings settings, bool isActiveFtpSelected, bool useSftpIfSupported, bool isLimitationForLocalPortsSelected, string lowestPort, string highestPort, int? sshPort)
		{
			settings.IsActiveFtpModeSelected = isActiveFtpSelected;
			settings.UseSftpIfSupported = useSftpIfSupported;
			settings.IsLimitationOptionForLocalPortsSelected = isLimitationForLocalPortsSelected;
			settings.LowerFtpPort = lowestPort;
			settings.HighestFtpPort = highestPort;
			// A stored SSH port of 0 means unset and becomes null.
			settings.SshPort = sshPort == 0 ? null : sshPort;
		}

		public override void Unlock()
		{
			// Unlocking lifts the limitations, so every listed controller is checked again and the
			// lock-dependent properties are re-raised before ReInit.
			IsUnlocked = true;
			ComboboxIsReadOnly = false;
			UnlockConfigurationEntries();

			foreach (var controller in Controllers)
			{
				CheckControllerForConfigurationSettings(controller);
			}

			OnPropertyChanged("CanSelectCom");
			OnPropertyChanged("IsLockIconVisible");
			OnPropertyChanged("HasNoFixedControllerAddresses");
			OnPropertyChanged("IsSortingRequired");
			UpdateButtons();
			ReInit();
		}

		public ValidationResult IsLowestPortValid(string lowestPort, string highestPort, bool isParallelUploadSelected, bool isLimitLocalPortsSelected)
		{
			// Unlimited local ports make any text valid. With limits on, 3000 and 3010 pass, 2999
			// fails the lower limit and 3010 with 3010 fails the ordering.
			if (!isLimitLocalPortsSelected)
			{
				return new ValidationResult(true, null);
			}

			int low;
			// The other bound is parsed with Convert.ToInt32, so only this port's text gets the
			// TryParse error message. Convert.ToInt32 returns 0 for null.
			int high = Convert.ToInt32(highestPort);
			if (!int.TryParse(lowestPort, out low))
			{
				return new ValidationResult(false, String.Format(Properties.Resources.SelectController_ErrorMessageLowerPortInvalid, LOWER_PORT_LIMIT));
			}
			// The lower port must be at least LOWER_PORT_LIMIT and strictly below the upper port.
			// An equal pair such as 4000/4000 is rejected here and again in IsHighestPortValid.
			if (low < LOWER_PORT_LIMIT || low >= high)
			{
				return new ValidationResult(false, String.Format(Properties.Resources.SelectController_ErrorMessageLowerPortInvalid, LOWER_PORT_LIMIT));
			}
			if (!IsPortRangeValidForParallelExecution(low, high, isParallelUploadSelected, isLimitLocalPortsSelected, _selectedControllersCount))
			{
				return new ValidationResult(false, Properties.Resources.SelectController_ErrorMessagePortRangeTooSmall);
			}
			return new ValidationResult(true, null);
		}

		public ValidationResult IsHighestPortValid(string lowestPort, string highestPort, bool isParallelUploadSelected, bool isLimitLocalPortsSelected)
		{
			// With limits on, 3000 and 64998 pass, while an upper port of 64999 or one not above
			// the lower port fails.
			if (!isLimitLocalPortsSelected)
			{
				return new ValidationResult(true, null);
			}

			int high;
			int low = Convert.ToInt32(lowestPort);
			if (!int.TryParse(highestPort, out high))
			{
				return new ValidationResult(false, String.Format(Properties.Resources.SelectController_ErrorMessageHigherPortInvalid, HIGHER_PORT_LIMIT));
			}
			// HIGHER_PORT_LIMIT itself is excluded, so the largest accepted upper port is 64998.
			if (high >= HIGHER_PORT_LIMIT || high <= low)
			{
				return new ValidationResult(false, String.Format(Properties.Resources.SelectController_ErrorMessageHigherPortInvalid, HIGHER_PORT_LIMIT));
			}
			if (!IsPortRangeValidForParallelExecution(low, high, isParallelUploadSelected, isLimitLocalPortsSelected, _selectedControllersCount))
			{
				return new ValidationResult(false, Properties.Resources.SelectController_ErrorMessagePortRangeTooSmall);
			}
			return new ValidationResult(true, null);
		}

		public bool IsPortRangeValidForParallelExecution(int lowPort, int highPort, bool isParallelUploadSelected, bool isLimitLocalPortsSelected, int selectedControllers)
		{
			if (!isLimitLocalPortsSelected)
			{
				return true;
			}

			// Each parallel controller needs its own local ports, so the range must span 2n-1.
			// Example: 3 selected controllers need HighestPort - LowestPort >= 5, so 3000..3005
			// passes and 3000..3004 fails.
			int requiredPorts = selectedControllers * 2 - 1;
			// This only fails when parallel upload is on. Sequential execution accepts any range
			// that passed the bound checks.
			if (highPort - lowPort < requiredPorts && isParallelUploadSelected)
			{
				return false;
			}
			return true;
		}

		private IEnumerable<string> GetFixedControllerAddresses()
		{
			// Read from the configuration on every call, so callers that enumerate it several
			// times always see the current list.
			return Workflow.Data.Configuration.ControllersSection.GetControllerAddresses();
		}

		private void ApplyFilter(EthernetEntry entry)
		{
			ApplyFilter(false, entry);
		}

		private void ApplyFilter(bool initiatedByUser, params EthernetEntry[] entries)
		{
			// Offline filters never touch the ping; the online path copies the FTP settings and
			// then queues the search.
			if (IsOffline)
			{
				foreach (var entry in entries)
				{
					// Offline filters only add missing addresses as preselected entries. No
					// network traffic is sent.
					if (!Controllers.Any(x => x.IpAddress == entry.IpAddress))
					{
						// Offline entries take their name from the filter entry as the comment and
						// start checked.
						Controllers.Add(new ControllerViewItem() { IpAddress = entry.IpAddress, UserComment = entry.Name, IsSelected = true });
					}
				}
				return;
			}

			if (Ping.IsRunning && initiatedByUser)
			{
				CheckCancelPing();
			}
			else
			{
				UpdateFtpSettings(Workflow.Data.FtpSettings, IsActiveFtpModeSelected, UseSftpIfSupported, IsLimitationOptionForLocalPortsSelected, LowestPort, HighestPort, Workflow.Data.Configuration.FtpSection.SshPort);

				// The search runs on a thread-pool thread; the busy count taken by the caller is
				// released by the worker when the search ends.
				ThreadPool.QueueUserWorkItem(state => DoFindControllersViaFilter(entries));
			}
		}

		private void CheckCancelPing()
		{
			// A repeated cancel request while cancellation is under way shows no second question.
			// Yes marks the ping as cancelling and releases one busy count at once.
			if (!Ping.IsCancelling)
			{
				if (MessageBox.Show(Properties.Resources.MessageBox_Text_Cancel, Properties.Resources.MessageBox_Caption_Cancel, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
				{
					Ping.IsCancelling = true;
					RemoveBusy();
				}
			}
		}

		private void DoFindControllersViaFilter(params EthernetEntry[] entries)
		{
			// The lock makes searches run one at a time. Each one waits on Finished until the ping
			// signals completion, and then releases the busy flag.
			lock (_lock)
			{
				// A fresh countdown per search, which the ping is expected to signal when it
				// finishes.
				Ping.Finished = new CountdownEvent(1);
				bool start = false;
				// Preparation runs on a task that is waited for, and a false result skips both
				// StartPing and the wait.
				System.Threading.Tasks.Task.Factory.StartNew(() => start = Ping.PreparePingExecution(entries)).Wait();
				if (start)
				{
					System.Threading.Tasks.Task.Factory.StartNew(() => Ping.StartPing());

					// Blocks this worker, and through the lock any later search, until the ping
					// signals Finished.
					Ping.Finished.Wait();
				}
				DoDispatched(() =>
				{
					RemoveBusy();
				});
			}
		}

		void _ping_ControllerResponded(object sender, ControllerRespondedEventArgs e)
		{
			// Runs through DoDispatched because the ping reports from worker threads. New
			// addresses are inserted or dropped according to the fixed addresses, known addresses
			// are replaced in place, and the mode-specific state checks follow.
			DoDispatched(() =>
			{
				if (!Controllers.Any(x => x.IpAddress == e.Controller.IpAddress))
				{
					var fixedAddresses = GetFixedControllerAddresses().ToList();

					// While fixed addresses apply and the page is locked, responses only replace
					// placeholders at the index of their fixed address. Responses from other
					// addresses are ignored, except for the clone source step.
					if (fixedAddresses.Count > 0 && !IsUnlocked)
					{
						if (Step.Type != SydaRioStep.SelectSourceControllerForClone && Step.Type != SydaRioStep.SelectTargetControllersForClone)
						{
							if (!fixedAddresses.All(x => x == "*"))
							{
								if (fixedAddresses.Contains(e.Controller.IpAddress))
								{
									int index = fixedAddresses.IndexOf(e.Controller.IpAddress);
									// With fixed addresses A, B and C, the placeholders sit at 0,
									// 1 and 2, and a response from B replaces index 1 and is
									// checked.
									Controllers.RemoveAt(index);
									Controllers.Insert(index, e.Controller);
									e.Controller.IsSelected = true;
								}
							}
						}
						else
						{
							if (Step.Type == SydaRioStep.SelectSourceControllerForClone)
							{
								// On the clone source step every new response is added, whatever
								// the fixed addresses say.
								Controllers.Add(e.Controller);
							}
							else if (Step.Type == SydaRioStep.SelectTargetControllersForClone)
							{
								if (!fixedAddresses.All(x => x == "*"))
								{
									// The target placeholders start after the source address, so
									// indices are counted from the second fixed address.
									fixedAddresses = fixedAddresses.Skip(1).ToList();

									if (fixedAddresses.Contains(e.Controller.IpAddress))
									{
										int index = fixedAddresses.IndexOf(e.Controller.IpAddress);
										Controllers.RemoveAt(index);
										Controllers.Insert(index, e.Controller);
									}
								}
							}
						}
					}
					else
					{
						// Without fixed addresses, only responses whose controller exists are
						// added, and the others are dropped.
						if (e.ControllerExists)
						{
							Controllers.Add(e.Controller);
						}
					}
				}
				else
				{
					// A repeated response replaces the existing item in place, which keeps the
					// user's ordering.
					var controller = Controllers.FirstOrDefault(x => x.IpAddress == e.Controller.IpAddress);
					if (controller != null)
					{
						int index = Controllers.IndexOf(controller);

						Controllers.RemoveAt(index);
						Controllers.Insert(index, e.Controller);
					}
				}

				// Only existing controllers get update or license queries, and each runs in the
				// background through the state's QueueUpdate.
				if ((Mode == SelectControllerMode.Update || Mode == SelectControllerMode.InstallApplication) && e.ControllerExists)
				{
					UpdateUpdateState(e.Controller);
				}
				else if (Mode == SelectControllerMode.SynchronizeLicenses && e.ControllerExists)
				{
					UpdateLicenseState(e.Controller);
				}

				if (IsSecurityCheckRequired || IsLoginRequired)
				{
					UpdateSecurityState(e.Controller);
				}
				// Port authentication state is only tracked in upload, backup and restore modes.
				if (IsPortAuthenticationCheckRequired)
				{
					UpdatePortAuthenticationState(e.Controller);
				}
			});
		}

		private void UpdateUpdateState(ControllerViewItem controller, bool withVersion = false)
		{
			// Update states are tracked only for Pfc controllers.
			if (controller.Information != null && controller.Controller.Information != null && controller.Controller.Information.BaseSeries == BaseSeries.Pfc)
			{
				// One state object per item, created on first use. Its changes call UpdateButtons,
				// so a finished query can enable or block Next.
				if (controller.UpdateState == null)
				{
					controller.UpdateState = new ControllerUpdateStatus(controller, Workflow.Data.Configuration);
					controller.UpdateState.PropertyChanged += updateState_PropertyChanged;
				}

				controller.UpdateState.QueueUpdate(withVersion);
			}
		}

		private void UpdateLicenseState(ControllerViewItem controller)
		{
			if (controller.LicenseState == null)
			{
				controller.LicenseState = new ControllerLicenseStatus(controller, Workflow.Data.Configuration, Workflow.Drm);
				controller.LicenseState.PropertyChanged += updateState_PropertyChanged;
			}
			controller.LicenseState.QueueUpdate(false);
		}

		/// <summary>
		/// Shared by update, license and security states; any of their changes re-evaluates Next.
		/// </summary>
		private void updateState_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			UpdateButtons();
		}

		private void UpdateSecurityState(ControllerViewItem controller)
		{
			// Created once per item; the delegate reads IsLoginRequired on each evaluation rather
			// than capturing its current value.
			if (controller.SecurityState == null)
			{
				controller.SecurityState = new ControllerSecurityStatus(controller, Workflow.Data.CommunicationSettings.Security, () => IsLoginRequired);
				controller.SecurityState.PropertyChanged += updateState_PropertyChanged;
			}
			controller.SecurityState.UpdateState();
		}

		private void UpdatePortAuthenticationState(ControllerViewItem controller)
		{
			// Port authentication states get their own handler, and each update raises the
			// temporary option so its check mark follows.
			if (controller.PortAuthenticationState == null)
			{
				controller.PortAuthenticationState = new ControllerPortAuthenticationStatus(controller);
				controller.PortAuthenticationState.PropertyChanged += PortAuthenticationState_PropertyChanged;
			}
			controller.PortAuthenticationState.UpdateState();

			OnPropertyChanged("IsTemporaryPortAuthenticationChecked");
		}

		private void PortAuthenticationState_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}

		public void HandleHostKeys()
		{
			// Non-final mode for the highlighted rows, and the result is ignored.
			HandleHostKeys(_selected, false);
		}

		private bool HandleHostKeys(IEnumerable<ControllerViewItem> list, bool finalAcceptanceMode)
		{
			var security = Workflow.Data.CommunicationSettings.Security;
			var securityRequired = list.Where(x => x.RequiresSecurity).ToList();

			// Also true for an empty list or for controllers without a security state, so no
			// dialog appears.
			if (securityRequired.All(x => x.SecurityState == null))
			{
				//AcceptHostKeyDialog is not required
				return true;
			}

			var ipAddresses = securityRequired.Select(x => x.IpAddress).ToArray();
			if (ipAddresses.Length>0)
			{
				var choice = finalAcceptanceMode ?
					DialogService.Instance.QueryRemainingHostKeys(ipAddresses) :
					DialogService.Instance.QueryChangeHostKey(ipAddresses);

				if (choice != AcceptHostKeyChoice.DisableSecurity)
				{
					var reload = new List<ControllerViewItem>();
					foreach (var viewItem in securityRequired)
					{
						var info = security.GetInfo(viewItem.IpAddress);

						// Controllers without host info and without a login are accepted with a
						// null key. They are then reloaded so that a fresh identification runs.
						if (info == null && !finalAcceptanceMode && !viewItem.SecurityState.LoginSuccessful)
						{
							//Default user with default password
							if (choice == AcceptHostKeyChoice.AcceptPermanently || choice == AcceptHostKeyChoice.AcceptTemporarily)
							{
								security.Accept(viewItem.IpAddress, null, choice == AcceptHostKeyChoice.AcceptPermanently);
								reload.Add(viewItem);
							}
						}
						else if (info != null && IsLoginRequired && !finalAcceptanceMode && !viewItem.SecurityState.LoginSuccessful
							&& (choice == AcceptHostKeyChoice.AcceptPermanently || choice == AcceptHostKeyChoice.AcceptTemporarily))
						{
							//Default user with personalized password
							security.Accept(viewItem.IpAddress, null, choice == AcceptHostKeyChoice.AcceptPermanently);
							reload.Add(viewItem);
						}
						else if (info != null)
						{
							//Default user or logged in user or no login and personalized password
							if (choice == AcceptHostKeyChoice.AcceptPermanently || choice == AcceptHostKeyChoice.AcceptTemporarily)
							{
								security.Accept(viewItem.IpAddress, info.Key, choice == AcceptHostKeyChoice.AcceptPermanently);
							}
							else if (choice == AcceptHostKeyChoice.Deny)
							{
								security.Deny(viewItem.IpAddress, info.Key);
							}
						}

						if (viewItem.SecurityState != null)
						{
							viewItem.SecurityState.UpdateState();
						}
					}

					if (reload.Count > 0)
					{
						ReloadControllers(reload);
					}
				}
				else
				{
					// Disabling security turns off server validation in the shared security
					// manager rather than for these controllers only.
					security.DisableServerValidation();
				}
				// In final acceptance, only Deny cancels. Disabling security or accepting lets
				// Accept continue.
				return finalAcceptanceMode ? choice != AcceptHostKeyChoice.Deny : true;
			}
			else
			{
				return true;
			}
		}

		public bool IsTemporaryPortAuthenticationChecked
		{
			get
			{
				// No highlighted rows read as unchecked.
				if(_selected.Count == 0)
				{
					return false;
				}
				else
				{
					// The option reads as checked only when every selected controller has
					// automatic disabling turned on.
					if (_selected.Count(x => x.Controller.Communication.AutomaticallyDisablePortAuthentication) == _selected.Count)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
			}
			set
			{
				if (value)
				{
					var confirmation = DialogService.Instance.ShowMessage(Properties.Resources.SelectController_PlcPortAuthenticationRequiresRebootLater, Properties.Resources.MessageBox_Caption_Info, MessageBoxButton.YesNo, MessageBoxImage.Warning);
					if (confirmation != MessageBoxResult.Yes)
					{
						// Declining raises a notification so the view unticks the checkbox again.
						OnPropertyChanged("IsTemporaryPortAuthenticationChecked");
						return;
					}
				}

				// Only controllers whose flag differs are changed. Enabling triggers a check
				// before the state is refreshed.
				foreach (var controller in _selected.Where(x => x.Controller.Communication.AutomaticallyDisablePortAuthentication!=value))
				{
					controller.Controller.Communication.AutomaticallyDisablePortAuthentication = value;
					if (value)
					{
						controller.PortAuthenticationState.TriggerCheck();
					}
					UpdatePortAuthenticationState(controller);
				}

				OnPropertyChanged("IsTemporaryPortAuthenticationChecked");
			}
		}

		public void DisablePortAuthenticationNow()
		{
			// Only rows with a port authentication state are affected. One confirmation covers all
			// of them when any needs a reboot, and declining changes none.
			var controllers = _selected.Where(x => x.PortAuthenticationState != null).ToList();

			if (controllers.Any(x => x.PortAuthenticationState.RequiresReboot))
			{
				var confirmation = DialogService.Instance.ShowMessage(SydaRio.Properties.Resources.SelectController_PlcPortAuthenticationRequiresReboot, Properties.Resources.MessageBox_Caption_Info, MessageBoxButton.YesNo, MessageBoxImage.Warning);
				if (confirmation != MessageBoxResult.Yes)
				{
					return;
				}
			}

			foreach (var controller in controllers)
			{
				controller.PortAuthenticationState.DisableNow();
			}
		}

		public void EnablePortAuthenticationNow()
		{
			// Mirrors DisablePortAuthenticationNow: one confirmation when any row needs a reboot,
			// and no change if it is declined.
			var controllers = _selected.Where(x => x.PortAuthenticationState != null).ToList();

			if (controllers.Any(x => x.PortAuthenticationState.RequiresReboot))
			{
				var confirmation = DialogService.Instance.ShowMessage(SydaRio.Properties.Resources.SelectController_PlcPortAuthenticationRequiresReboot, Properties.Resources.MessageBox_Caption_Info, MessageBoxButton.YesNo, MessageBoxImage.Warning);
				if (confirmation != MessageBoxResult.Yes)
				{
					return;
				}
			}

			foreach (var controller in controllers)
			{
				controller.PortAuthenticationState.EnableNow();
			}
		}

		public bool CanChangePasswords
		{
			get
			{
				// Refreshed through OnSelectedItemsChanged, since it depends only on the
				// highlighted rows.
				return _selected.Any(x => x.BaseSeries == BaseSeries.Pfc);
			}
		}

		public void ChangePasswords()
		{
			var controllers = _selected.Where(x => x.BaseSeries == BaseSeries.Pfc).ToList();
			if(controllers.Count>0)
			{
				// The dialog is modal, so the security states are refreshed only after it closes.
				new ChangePasswordsDialog(new ChangePasswordsViewModel(controllers.Select(x => x.Controller), DialogService.Instance)).ShowDialog();
				foreach (var controller in controllers)
				{
					controller.SecurityState.UpdateState();
				}
			}
		}
		
		private void CheckSelectedCount()
		{
			// Recounts checked, selectable items and notifies the count-dependent properties. A
			// positive new count adds Next, and the UpdateButtons call at the end may remove it
			// again.
			var count = Controllers.Count(c => c.IsSelected && c.CanSelect);
			var oldCount = _selectedControllersCount;
			if (_selectedControllersCount != count)
			{
				_selectedControllersCount = count;
				OnPropertyChanged("SelectedControllersCount");
				OnPropertyChanged("IsParallelUploadSelected");
				OnPropertyChanged("IsDelayCommandsSelected");
				OnPropertyChanged("IsFtpConfigurationAllowed");
				if (count > 0)
				{
					AddButton(PageButtons.Next);
				}
			}
			// Crossing the one-controller threshold changes the parallel options, so their enabled
			// states are refreshed.
			if (oldCount <= 1 && count > 1 || (oldCount > 1 && count <= 1))
			{
				OnPropertyChanged("IsMoreThanOne");
				OnPropertyChanged("IsParallelUploadSelected");
				OnPropertyChanged("IsDelayCommandsSelected");
				ChangeEnabledProperty();
			}
			UpdateButtons();
		}

		private void ChangeEnabledProperty()
		{
			// Raises every enabled flag of the option panel so the view reads them again after a
			// lock or count change.
			OnPropertyChanged("IsParallelUploadEnabled");
			OnPropertyChanged("IsErrorSkipEnabled");
			OnPropertyChanged("IsDelayCommandsEnabled");
			OnPropertyChanged("IsActiveModeOptionEnabled");
			OnPropertyChanged("IsPassiveFtpModeOptionEnabled");
			OnPropertyChanged("IsLimitationOptionForLocalPortsEnabled");
			OnPropertyChanged("IsLowerPortEnabled");
			OnPropertyChanged("IsHigherPortEnabled");
		}

		private bool VerifyControllerList()
		{
			// Unlocked pages accept any list. Otherwise a locked page rejects a fixed address
			// whose identified controller does not match, and the remaining checks decide on fixed
			// addresses.
			if (IsUnlocked)
			{
				return true;
			}
			if (IsLockIconVisible)
			{
				var fixedAddresses = GetFixedControllerAddresses();
				// With a lock, a fixed address whose controller was identified but does not match
				// the limitations blocks Next.
				if (fixedAddresses.Any(x => Controllers.Any(c => c.CurrentIpAddress == x && !c.FetchingTypeFailed && c.Status != MatchStatus.Match)))
				{
					return false;
				}
			}
			// Any selectable item with an IP passes at once, so the fixed-address checks below
			// only run when no selectable item has an address.
			if (Controllers.FirstOrDefault(x => x.CanSelect && !string.IsNullOrEmpty(x.IpAddress)) != null)
			{
				return true;
			}
			// Without fixed addresses, a non-empty list passes.
			if (GetFixedControllerAddresses().Count() == 0 && Controllers != null && Controllers.Count > 0)
			{
				return true;
			}
			// Each distinct fixed address must have a checked item at that current address, or the
			// list fails.
			foreach (var address in GetFixedControllerAddresses().Distinct())
			{
				if (!Controllers.Any(c => c.IsSelected && c.CurrentIpAddress == address))
				{
					return false;
				}
			}
			if (Controllers.Where(x => x.CanSelect).Count() != GetFixedControllerAddresses().Distinct().Count())
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Overwritten by each call of CheckControllerForConfigurationSettings, so it holds the
		/// limitations of the last controller checked.
		/// </summary>
		public ControllerLimitations Limitations
		{
			get;
			set;
		}

		public void CheckControllerForConfigurationSettings(ControllerViewItem controller)
		{
			// Decides CanSelect, IsSelected and Status of one item from its information. Items
			// without information can never be selected.
			if (controller.Information != null)
			{
				bool matches = true;
				Limitations = new ControllerLimitations(Workflow.Data, controller.Information);

				var isSupported = Limitations.IsControllerSeriesSupported();

				if (isSupported)
				{
					// A MAC address error counts as a mismatch even when all limitations match.
					matches = Limitations.MatchesLimitations() && !controller.MacAddressHasError;
				}

				controller.CanSelect = isSupported && matches;

				// A controller that cannot be selected is unchecked, unless its address is fixed.
				// Fixed entries stay checked so they can be reported as not connected.
				if (!controller.CanSelect && !GetFixedControllerAddresses().Any(x => x == controller.CurrentIpAddress))
				{
					controller.IsSelected = false;
				}

				// Unsupported series give NotSupported, supported but mismatching ones NoMatch,
				// and all others Match.
				controller.Status = isSupported ? (matches ? MatchStatus.Match : MatchStatus.NoMatch) : MatchStatus.NotSupported;

				// These modes accept only Pfc controllers, so other series are forced to
				// NotSupported and unchecked, even fixed ones.
				if (Mode == SelectControllerMode.Update || Mode == SelectControllerMode.InstallApplication)
				{
					if (controller.BaseSeries != BaseSeries.Pfc)
					{
						controller.Status = MatchStatus.NotSupported;
						controller.CanSelect = false;
						controller.IsSelected = false;
					}
				}
				if(Mode==SelectControllerMode.SynchronizeLicenses)
				{
					if (controller.BaseSeries != BaseSeries.Pfc)
					{
						controller.Status = MatchStatus.NotSupported;
						controller.CanSelect = false;
						controller.IsSelected = false;
					}
				}
			}
			else
			{
				// A controller without information stays checked only if its address is fixed, and
				// it can never be selected.
				controller.IsSelected = GetFixedControllerAddresses().Any(x => x == controller.CurrentIpAddress);
				controller.CanSelect = false;
				controller.Status = MatchStatus.NoMatch;
			}
		}

		private void Serial_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "PortsAvailable" && !Serial.PortsAvailable)
			{
				// Losing every port switches to Ethernet through IsComSelected, whose setter
				// always accepts false.
				IsComSelected = false;
			}
			else if (e.PropertyName == "IsBusy")
			{
				UpdateButtons();
			}
		}

		void _ping_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "IsRunning")
			{
				OnPropertyChanged("IsRunning");
				OnPropertyChanged("FilterButtonText");
				// The progress text is cleared once the ping stops.
				if (!_ping.IsRunning)
				{
					ProgressText = "";
				}
			}
			else if (e.PropertyName == "IsCancelling")
			{
				OnPropertyChanged("IsCancelling");
			}
			else if(e.PropertyName == "ProgressText")
			{
				ProgressText = _ping.ProgressText;
			}
		}

		private void _bootP_MessageRequired(object sender, MessageEventArgs e)
		{
			// The server flag is cleared before the message box, so the server counts as off while
			// the message is shown; a null message shows as "-".
			_bootP.IsActivated = false;

			IsBootPDeactivated = true;
			ShowErrorMessageBox(String.Format(Properties.Resources.MessageBox_Text_BootPError, e.Message ?? "-", _bootP.TypeString));
		}

		private void _bootP_MacAddressFound(object sender, BootPEventArgs e)
		{
			// Runs through DoDispatched. A MAC not yet listed gets a new item that is checked but
			// not selectable until an IP assignment succeeds.
			DoDispatched(() =>
			{
				try
				{
					// Null items and null MAC addresses are read as empty, so a search never
					// throws. MAC addresses are compared without regard to case.
					var controller = (Controllers ?? new ObservableCollection<ControllerViewItem>()).FirstOrDefault(x => ((x ?? new ControllerViewItem()).MacAddress ?? string.Empty).Equals(e.MacAddress, StringComparison.InvariantCultureIgnoreCase));
					if (controller == null)
					{
						controller = new ControllerViewItem();
						// On the clone source step with a non-empty list, the new item is filled
						// in below but never added.
						if (Step.Type == SydaRioStep.SelectSourceControllerForClone)
						{
							// On the clone source step, a controller found by BootP is only added
							// when the list is empty.
							if (Controllers.Count == 0)
							{
								Controllers.Add(controller);
							}
						}
						else
						{
							Controllers.Add(controller);
						}
						controller.CanSelect = false;
						controller.IsSelected = true;
						// The information object is built from a communication without settings
						// and holds only the reported MAC address.
						controller.Information = new ControllerInformation(new ControllerCommunication((CommunicationSettings)null));
						controller.Information.SetMacAddress(e.MacAddress);
						controller.IpAddress = e.Ip;
						controller.FoundBy = ControllerFoundBy.BootP;
						OnPropertyChanged("FoundBy");
						// Afterwards CurrentIpAddress equals IpAddress, so only a later edit of
						// IpAddress looks like a change to controller_PropertyChanged.
						controller.CurrentIpAddress = controller.IpAddress;
					}

					if (e.IsReadyForStaticConfiguration)
					{
						// Once a controller is ready for static configuration, its MAC is removed
						// from the fixed pairs so it is not served again.
						_bootP.FixedBootpPairs.Remove(e.MacAddress);
					}
				}
				catch (Exception)
				{
				}
			});
		}

		private void _bootP_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "IsActivated")
			{
				OnPropertyChanged("IsActivated");
				OnPropertyChanged("IsBootpActive");
				UpdateButtons();
			}
		}


		void controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Dispatches item property changes: selection, type, version and failed type fetches
			// recount and re-evaluate Next, IP edits queue a BootP assignment, and FoundBy decides
			// whether the IP can be edited.
			var controller = sender as ControllerViewItem;
			if (e.PropertyName == "IsSelected")
			{
				CheckSelectedCount();
			}
			else if (e.PropertyName == "IpAddress")
			{
				if (IsActivated)
				{
					IPAddress address;
					// With BootP active, editing an item's IP queues a MAC-to-IP assignment, but
					// only when the new value parses and differs from the current address.
					if (controller.CurrentIpAddress != controller.IpAddress && IPAddress.TryParse(controller.IpAddress, out address))
					{
						// The controller's address follows the edited IP before the MAC to IP pair
						// is handed to the server.
						controller.Controller.Address = controller.IpAddress;
						controller.IsUpdatingIpAddress = true;
						_bootP.AddPairToDictionary(controller.MacAddress, controller.IpAddress);
						controller.IpStatusText = Properties.Resources.SelectControllerViewModel_BootP_WaitForRequest;
					}
				}
			}
			else if (e.PropertyName == "IsComSelected" || e.PropertyName == "IsEthernetSelected")
			{
				CheckSelectedCount();
			}
			else if (e.PropertyName == "Type")
			{
				CheckSelectedCount();
				UpdateButtons();
			}
			else if (e.PropertyName == "SoftwareVersion")
			{
				if (controller.SoftwareVersion != null)
				{
					CheckSelectedCount();
					UpdateButtons();
				}
			}
			else if (e.PropertyName == "FetchingTypeFailed")
			{
				// A failed type fetch can only take away the ability to select an item, never
				// grant it.
				controller.CanSelect = (controller.CanSelect ? !controller.FetchingTypeFailed : controller.CanSelect);
				CheckSelectedCount();
				UpdateButtons();
			}
			else if (e.PropertyName == "FoundBy")
			{
				// Only items found by BootP get an editable IP address.
				if (controller.FoundBy == ControllerFoundBy.BootP)
				{
					controller.IsIpAddressReadOnly = false;
				}
				else
				{
					controller.IsIpAddressReadOnly = true;
				}
			}
		}

		public void ReloadSelectedControllers()
		{
			// Re-identifies the highlighted rows by their IP addresses.
			ReloadControllers(_selected);
		}

		private void ReloadControllers(List<ControllerViewItem> controllers)
		{
			// Runs only while no search is running and there is something to reload; offline the
			// busy count is released here because no worker runs.
			if (!Ping.IsRunning && controllers.Count > 0)
			{
				try
				{
					var entries = controllers.Select(x => new EthernetEntry(x.IpAddress)).ToArray();
					AddBusy();

					ApplyFilter(true, entries);

					if(IsOffline)
					{
						RemoveBusy();
					}
				}
				catch
				{

				}
			}
		}

		private void _bootP_BootpProcessChanged(object sender, BootPProcessEventArgs e)
		{
			// Events without a MAC are ignored. The MAC is matched with a case-sensitive Equals,
			// unlike the case-insensitive match in _bootP_MacAddressFound, and unknown MACs are
			// ignored.
			if (!string.IsNullOrEmpty(e.Mac))
			{
				var controller = Controllers.FirstOrDefault(x => e.Mac.Equals(x.MacAddress));
				var type = (sender as BootP)?.TypeString;

				if (controller != null)
				{
					switch (e.Status)
					{
						case Communication.Status.WaitingForBootpRequest:
							controller.IpStatusText = Properties.Resources.SelectControllerViewModel_BootP_WaitForRequest;
							break;
						case Communication.Status.WritingIpAddressToController:
							controller.IpStatusText = Properties.Resources.SelectControllerViewModel_BootP_WriteIpAddress;
							break;
						case Communication.Status.SavingControllerParameters:
							controller.IpStatusText = Properties.Resources.SelectControllerViewModel_BootP_SaveParameters;
							break;
						case Communication.Status.SettingIpAddressToStaticConfig:
							controller.IpStatusText = Properties.Resources.SelectControllerViewModel_BootP_SetStaticIp;
							break;
						case Communication.Status.RestartingController:
							controller.IpStatusText = Properties.Resources.SelectControllerViewModel_BootP_RestartController;
							break;
						case Communication.Status.ReconnectingToController:
							controller.IpStatusText = Properties.Resources.SelectControllerViewModel_BootP_Reconnect;
							break;
						case Communication.Status.Ok:
							controller.IpStatusText = "";
							// Success logs the assignment, makes the item selectable at its new
							// address and searches that address again.
							UpdateControllerStatus(controller, false, false, true, String.Format(Properties.Resources.BootP_EntryText_IPconfigSuccessful, controller.MacAddress, controller.IpAddress, type), LogEntryStatus.Success);
							controller.CurrentIpAddress = controller.IpAddress;
							controller.CanSelect = true;
							OnPropertyChanged("CanSelect");
							OnPropertyChanged("CurrentIpAddress");
							// After a successful assignment, the controller is searched again at
							// its new address.
							ApplyFilter(new EthernetEntry(controller.IpAddress));
							break;
						case Communication.Status.CannotWriteIpAddress:
							controller.IpStatusText = "";
							// Each failure clears the progress text, flags a BootP error on the
							// item and logs the reason as an error.
							UpdateControllerStatus(controller, false, true, true, String.Format(Properties.Resources.BootP_EntryText_Error, controller.MacAddress, Properties.Resources.BootPStatusText_ErrorWriteIpAddress, type), LogEntryStatus.Error, LogEntryType.Error);
							break;
						case Communication.Status.CannotSaveParameter:
							controller.IpStatusText = "";
							UpdateControllerStatus(controller, false, true, true, String.Format(Properties.Resources.BootP_EntryText_Error, controller.MacAddress, Properties.Resources.BootPStatusText_ErrorSaveParameters, type), LogEntryStatus.Error, LogEntryType.Error);
							break;
						case Communication.Status.CannotUseIpFromStaticConfig:
							controller.IpStatusText = "";
							UpdateControllerStatus(controller, false, true, true, String.Format(Properties.Resources.BootP_EntryText_Error, controller.MacAddress, Properties.Resources.BootPStatusText_ErrorUseIpFromStaticConfig, type), LogEntryStatus.Error, LogEntryType.Error);
							break;
						case Communication.Status.ConnectionError:
							controller.IpStatusText = "";
							UpdateControllerStatus(controller, false, true, true, String.Format(Properties.Resources.BootP_EntryText_Error, controller.MacAddress, Properties.Resources.BootPStatusText_ErrorNoConnection, type), LogEntryStatus.Error, LogEntryType.Error);
							break;
						case Communication.Status.CannotRestartController:
							controller.IpStatusText = "";
							UpdateControllerStatus(controller, false, true, true, String.Format(Properties.Resources.BootP_EntryText_Error, controller.MacAddress, Properties.Resources.BootPStatusText_ErrorRestart, type), LogEntryStatus.Error, LogEntryType.Error);
							break;
						case Communication.Status.CannotAssignIpAddressViaBootP:
							controller.IpStatusText = "";
							UpdateControllerStatus(controller, false, true, true, String.Format(Properties.Resources.BootP_EntryText_Error, controller.MacAddress, String.Format(Properties.Resources.BootPStatusText_CannotAssign, type), type), LogEntryStatus.Error, LogEntryType.Error);
							break;
						case Communication.Status.Error:
							controller.IpStatusText = "";
							// A generic error reuses the no-connection text.
							UpdateControllerStatus(controller, false, true, true, String.Format(Properties.Resources.BootP_EntryText_Error, controller.MacAddress, Properties.Resources.BootPStatusText_ErrorNoConnection, type), LogEntryStatus.Error, LogEntryType.Error);
							break;
					}
				}
			}
		}

		private void Controllers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only Add and Remove are handled. Every change ends with a recount, which also
			// re-evaluates Next.
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					foreach (INotifyPropertyChanged item in e.NewItems)
					{
						item.PropertyChanged += controller_PropertyChanged;

						var controller = item as ControllerViewItem;

						// Newly added items are checked against the limitations only online.
						// Offline entries keep the values set when they were added.
						if (IsOnline)
						{
							CheckControllerForConfigurationSettings(controller);
						}
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					foreach (INotifyPropertyChanged item in e.OldItems)
					{
						// Removed items are unhooked, so they no longer change the count or the
						// buttons.
						item.PropertyChanged -= controller_PropertyChanged;
					}
					break;
			}
			CheckSelectedCount();
		}

		/// <summary>
		/// Used as a flag. GetSerialControllerState sets and clears Active around a serial probe.
		/// </summary>
		public enum Status
		{
			Active = 1,
			NotActive = 0
		}
	}
}
