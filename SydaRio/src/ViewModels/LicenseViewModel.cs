using System.ComponentModel;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Drm;

namespace SydaRio.ViewModels
{
	/// <summary>
	/// One row of the license list on the Manage Licenses page.
	/// </summary>
	public class LicenseViewModel : INotifyPropertyChanged
	{
		public LicenseViewModel(ILicense license)
		{
			License = license;
		}

		public ILicense License { get; private set; }

		/// <summary>
		/// The shortened key, as the license is shown to the user.
		/// </summary>
		public string Key
		{
			get { return License.LicenseKey.ShortenLicenseKey(); }
		}

		/// <summary>
		/// Only licenses registered to a customer can be removed without the license service.
		/// </summary>
		public bool CanRemoveOffline
		{
			get { return License.RegistrationType != LicenseRegistrationType.Anonymous; }
		}

		public void UpdateLicense(ILicense license)
		{
			License = license;
			OnPropertyChanged("License");
			OnPropertyChanged("Key");
			OnPropertyChanged("CanRemoveOffline");
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
