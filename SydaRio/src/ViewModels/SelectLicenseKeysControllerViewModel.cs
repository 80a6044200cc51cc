/*
 * Each instance is one controller's row for choosing a license key. The list always starts with an
 * automatic-assignment entry, which has a null key, followed by one entry per given key. The row
 * preselects the entry matching selectedKey, or the automatic entry when none matches.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SydaRio.Drm;
using SydaRio.Properties;

namespace SydaRio.ViewModels
{
    public class SelectLicenseKeysControllerViewModel : INotifyPropertyChanged
    {
        public class LicenseKeyItem
        {
            public LicenseKeyItem(string licenseKey)
            {
                LicenseKey = licenseKey;
            }

            public string LicenseKey { get; }

            public bool IsAutomatic => (LicenseKey == null);

            public override string ToString()
            {
                // A real key is shown shortened, and the automatic entry shows a bracketed
                // resource text.
                return LicenseKey?.ShortenLicenseKey() ?? $"<{Resources.SelectLicenseKeysViewModel_AutomaticAssignment}>";
            }
        }

        private LicenseKeyItem _selectedLicenseKey;

        public SelectLicenseKeysControllerViewModel(Controller controller, IEnumerable<string> licenseKeys, string selectedKey)
        {
            Name = controller.ToString();
            Address = controller.Address;
            LicenseKeys = new List<LicenseKeyItem>();
            // Because the automatic entry comes first, the First() fallback below selects it. A
            // null selectedKey also matches it.
            LicenseKeys.Add(new LicenseKeyItem(null));
            LicenseKeys.AddRange(licenseKeys.Select(key => new LicenseKeyItem(key)));
            _selectedLicenseKey = LicenseKeys.FirstOrDefault(l => l.LicenseKey == selectedKey) ?? LicenseKeys.First();
        }

        public string Name { get; }
        public string Address { get; }

        public LicenseKeyItem SelectedLicenseKey
        {
            get => _selectedLicenseKey;
            set
            {
                // LicenseKeyItem does not override equality, so this compares references and only
                // an identical item is ignored.
                if (value == _selectedLicenseKey)
                    return;
                _selectedLicenseKey = value;
                OnPropertyChanged();
            }
        }

        public List<LicenseKeyItem> LicenseKeys { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setter passes no argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
