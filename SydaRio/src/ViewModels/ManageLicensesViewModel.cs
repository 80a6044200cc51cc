/*
 * Shows the DRM license list on one wizard page and lets the user add, remove and synchronize
 * licenses with the service. The three acceptance flags start from application settings, and every
 * change writes them back, saves the settings and pushes the online flag into the DRM integration.
 * Init loads the filtered list and subscribes to repository events. Those events then patch the
 * collection as licenses are added, deleted or change status, or reload it wholesale when the
 * repository is updated. Removal and synchronization run on background tasks and enclose their
 * work in AddBusy and RemoveBusy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using SydaRio.Communication.Drm;
using SydaRio.Drm;
using SydaRio.Workflow;

namespace SydaRio.ViewModels
{
	public class ManageLicensesViewModel : SydaRioPageViewModel
	{
		private bool _acceptLicense;
		private bool _acceptProfessional;
		private bool _acceptOnline;
		/// <summary>
		/// Raw selection list bound from the view; _selected below holds the typed snapshot derived
		/// from it.
		/// </summary>
		private IList _selectedItems;

		private readonly DrmIntegration _drm;

		public override string MainTitle
		{
			get { return Properties.Resources.Wizard_MainTitle_ManageLicenses; }
		}

		/// <summary>
		/// LoadLicenses replaces the whole collection, hence the private setter and the explicit
		/// "Licenses" notification.
		/// </summary>
		public ObservableCollection<LicenseViewModel> Licenses { get; private set; }
		private List<LicenseViewModel> _selected = new List<LicenseViewModel>();

		public ManageLicensesViewModel(DrmIntegration drm)
		{
			_drm = drm;
			// The flags start from the persisted values that UpdateAcceptance writes back on every
			// change.
			_acceptLicense = Properties.Settings.Default.DrmAcceptLicense;
			_acceptProfessional = Properties.Settings.Default.DrmAcceptProfessional;
			_acceptOnline = Properties.Settings.Default.DrmAcceptOnline;

			Licenses = new ObservableCollection<LicenseViewModel>();
		}

		public override void Init(Step<SydaRioStep> step)
		{
			base.Init(step);

			// The list is loaded before the handlers are attached; the handlers only patch this
			// loaded collection.
			LoadLicenses();
			_drm.LicenseRepository.LicensesAdded += LicenseRepository_LicensesAdded;
			_drm.LicenseRepository.LicensesDeleted += LicenseRepository_LicensesDeleted;
			_drm.LicenseRepository.LicensesStatusUpdated += LicenseRepository_LicensesStatusUpdated;
			_drm.LicenseRepository.RepositoryUpdated += LicenseRepository_RepositoryUpdated;

			_drm.PropertyChanged += _drm_PropertyChanged;

			// Synchronization starts on its own only when online use was already accepted in the
			// settings.
			if (_acceptOnline)
			{
				SynchronizeLicenses();
			}
		}

		private void LoadLicenses()
		{
			// A new collection is created rather than refilled, so the view has to rebind through
			// the notification below.
			Licenses = new ObservableCollection<LicenseViewModel>(
				_drm.LicenseRepository.GetLicenses().Where(DisplayLicense).Select(l => new LicenseViewModel(l)));
			OnPropertyChanged("Licenses");
		}

		private void LicenseRepository_RepositoryUpdated(object sender, System.EventArgs e)
		{
			LoadLicenses();
		}

		private void _drm_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Mirrors the integration's AllowOnline into the local flag, then refreshes the
			// dependent properties and settings.
			if (e.PropertyName == "AllowOnline")
			{
				_acceptOnline = _drm.AllowOnline;
				UpdateAcceptance();
			}
		}

		/// <summary>
		/// A license is shown when it has no article info, or when its article is both displayable
		/// and transferable; otherwise it is shown only when its status is Free or Reset. For
		/// example, an Assigned license on a non-transferable article is hidden.
		/// </summary>
		private bool DisplayLicense(Oblerio.DRM.Client.Contract.LicenseManagement.ILicense license)
		{
			if (license.ArticleInfo == null)
			{
				return true;
			}

			if (license.ArticleInfo.Display && license.ArticleInfo.Transferable)
			{
				return true;
			}

			return license.Status == Oblerio.DRM.Client.Contract.LicenseManagement.LicenseStatus.Free
			       || license.Status == Oblerio.DRM.Client.Contract.LicenseManagement.LicenseStatus.Reset;
		}

		private void LicenseRepository_LicensesAdded(object sender, Oblerio.DRM.Client.Contract.LicenseManagement.LicensesChangedEventArgs e)
		{
			DoDispatched(() =>
			{
				// Added licenses pass the same DisplayLicense filter as the initial load.
				foreach (var license in e.AffectedLicenses.Where(DisplayLicense))
				{
					Licenses.Add(new LicenseViewModel(license));
				}
			});
		}

		private void LicenseRepository_LicensesDeleted(object sender, Oblerio.DRM.Client.Contract.LicenseManagement.LicensesChangedEventArgs e)
		{
			DoDispatched(() =>
			{
				foreach (var affected in e.AffectedLicenses)
				{
					// Rows are matched by key through IsTheSameLicense; a deleted license with no
					// row, such as one filtered out, is ignored.
					var model = Licenses.FirstOrDefault(l => l.License.IsTheSameLicense(affected.LicenseKey));
					if (model != null)
					{
						Licenses.Remove(model);
					}
				}
			});
		}

		private void LicenseRepository_LicensesStatusUpdated(object sender, Oblerio.DRM.Client.Contract.LicenseManagement.LicensesChangedEventArgs e)
		{
			DoDispatched(() =>
			{
				foreach (var affected in e.AffectedLicenses)
				{
					var model = Licenses.FirstOrDefault(l => l.License.IsTheSameLicense(affected.LicenseKey));
					if (model != null)
					{
						// A status change can make a license undisplayable, for example an
						// Assigned license on a non-transferable article, so its row is dropped
						// after the update.
						model.UpdateLicense(affected);
						if (!DisplayLicense(model.License))
						{
							Licenses.Remove(model);
						}
					}
				}
			});
		}

		public bool AcceptLicense
		{
			get { return _acceptLicense; }
			set
			{
				_acceptLicense = value;
				UpdateAcceptance();
			}
		}

		public bool AcceptProfessional
		{
			get { return _acceptProfessional; }
			set
			{
				_acceptProfessional = value;
				UpdateAcceptance();
			}
		}

		public bool AcceptOnline
		{
			get { return _acceptOnline; }
			set
			{
				_acceptOnline = value;
				UpdateAcceptance();
				// Turning online use on triggers a synchronization; turning it off does not.
				if (_acceptOnline)
				{
					SynchronizeLicenses();
				}
			}
		}

		/// <summary>
		/// Notifies every acceptance-related property, including CanAdd and CanRefresh. It then
		/// persists all three flags, hands the online flag to the integration and saves through
		/// SaveUnlessLogTemp.
		/// </summary>
		private void UpdateAcceptance()
		{
			OnPropertyChanged("CanAdd");
			OnPropertyChanged("CanRefresh");
			OnPropertyChanged("AcceptLicense");
			OnPropertyChanged("AcceptProfessional");
			OnPropertyChanged("AcceptOnline");
			Properties.Settings.Default.DrmAcceptLicense = _acceptLicense;
			Properties.Settings.Default.DrmAcceptProfessional = _acceptProfessional;
			Properties.Settings.Default.DrmAcceptOnline = _acceptOnline;
			_drm.AllowOnline = _acceptOnline;
			Properties.Settings.Default.SaveUnlessLogTemp();
		}

		public bool CanAdd
		{
			get { return true; }
		}

		public bool CanRemove
		{
			get { return _selected.Count > 0; }
		}

		public bool CanRemoveNow
		{
			// Offline removal needs every selected license to allow it: with two selected and one
			// CanRemoveOffline false, this is false unless online use is accepted.
			get { return CanRemove && (_acceptOnline || _selected.All(x => x.CanRemoveOffline)); }
		}

		public bool CanRefresh
		{
			get { return _acceptOnline; }
		}

		public IList SelectedItems
		{
			get { return _selectedItems; }
			set
			{
				_selectedItems = value;
				OnSelectedItemsChanged();
			}
		}

		private void OnSelectedItemsChanged()
		{
			// OfType drops selected items that are not license rows; a null selection gives an
			// empty list, so CanRemove becomes false.
			_selected = SelectedItems == null ? new List<LicenseViewModel>() : SelectedItems.OfType<LicenseViewModel>().ToList();
			OnPropertyChanged("CanRemove");
			OnPropertyChanged("CanRemoveNow");
		}

		/// <summary>
		/// Guard that keeps SynchronizeLicenses from starting a second run while one is in
		/// progress.
		/// </summary>
		private bool _synchronizing;

		private string _busyText;

		public string BusyText
		{
			get { return _busyText; }
			private set
			{
				_busyText = value;
				OnPropertyChanged("BusyText");
			}
		}

		public void RemoveSelectedLicenses(CancellationToken cancellationToken)
		{
			if (!CanRemoveNow)
			{
				DialogService.Instance.ShowMessage(Properties.Resources.ManageLicensesViewModel_CannotRemoveAnonymousOffline, icon: MessageBoxImage.Information);
				return;
			}

			// Any Assigned license in the selection gets the stronger confirmation, otherwise the
			// generic one is shown; any answer but Yes returns before the busy state starts.
			if (_selected.Any(x => x.License.Status == Oblerio.DRM.Client.Contract.LicenseManagement.LicenseStatus.Assigned))
			{
				if (DialogService.Instance.ShowMessage(Properties.Resources.ManageLicensesViewModel_ConfirmRemoveAssignedLicenses,
					    icon: MessageBoxImage.Information, buttons: MessageBoxButton.YesNo) != MessageBoxResult.Yes)
				{
					return;
				}
			}
			else if (DialogService.Instance.ShowMessage(Properties.Resources.ManageLicensesViewModel_ConfirmRemoveLicenses,
				         icon: MessageBoxImage.Information, buttons: MessageBoxButton.YesNo) != MessageBoxResult.Yes)
			{
				return;
			}

			AddBusy();
			BusyText = Properties.Resources.ManageLicensesViewModel_Removing;

			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				// The loop stops at the first license whose result carries no license, showing its
				// key and error text; licenses removed before it stay removed.
				foreach (var license in _selected.ToList())
				{
					var result = _drm.LicenseRepository.Remove(license.License, cancellationToken);
					if (result.License == null)
					{
						DialogService.Instance.ShowMessage(
							string.Format(Properties.Resources.ManageLicensesViewModel_CannotRemoveLicense, license.Key, result.ErrorText),
							icon: MessageBoxImage.Information);
						return;
					}
				}
			}).ContinueWith(task => DoDispatched(() =>
			{
				// Runs as a continuation, so the busy state is cleared whether the loop finished,
				// stopped early or threw.
				RemoveBusy();
			}));
		}

		public bool AddLicense(string key, string customerName, CancellationToken cancellationToken)
		{
			// Success means the result carries a license; otherwise the key and error text are
			// shown and false is returned.
			var result = _drm.LicenseRepository.Add(key, customerName, cancellationToken);
			if (result != null && result.License != null)
			{
				return true;
			}

			DialogService.Instance.ShowMessage(string.Format(Properties.Resources.ManageLicensesViewModel_CannotAddLicense, key, result.ErrorText),
				icon: MessageBoxImage.Information);
			return false;
		}

		public void SynchronizeLicenses()
		{
			// A call made while a run is active returns at once without adding another busy entry.
			if (_synchronizing)
			{
				return;
			}

			_synchronizing = true;
			AddBusy();
			BusyText = Properties.Resources.ManageLicensesViewModel_Synchronizing;

			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				try
				{
					_drm.SynchronizeWithService();
				}
				catch (System.Exception ex)
				{
					// A refused or unreachable service is shown to the user.
					DialogService.Instance.ShowMessage((ex.InnerException ?? ex).Message, icon: MessageBoxImage.Error);
				}
				// The busy state and the guard are reset on the dispatcher after the service call
				// returns or fails.
				DoDispatched(() =>
				{
					RemoveBusy();
					_synchronizing = false;
				});
			});
		}

		public override bool Cancel(bool withoutAskingUser)
		{
			// The base cancel runs first; then the repository-updated handler is detached, the
			// integration is shut down and the base result is returned.
			var ret = base.Cancel(withoutAskingUser);
			_drm.LicenseRepository.RepositoryUpdated -= LicenseRepository_RepositoryUpdated;
			_drm.Shutdown();
			return ret;
		}
	}
}
