using System.Collections.Generic;
using System.Linq;

namespace SydaRio.Workflow
{
    /// <summary>
    /// The license key chosen for each controller and article on the Select License Keys page. An
    /// article without an entry is assigned automatically.
    /// </summary>
    public class LicenseKeySelection
    {
        public class Entry
        {
            public Entry(string controller, string licenseArticle, string selectedKey)
            {
                Controller = controller;
                LicenseArticle = licenseArticle;
                SelectedKey = selectedKey;
            }

            /// <summary>The controller's address.</summary>
            public string Controller { get; }
            public string LicenseArticle { get; }
            public string SelectedKey { get; }
        }

        private readonly List<Entry> _entries = new List<Entry>();

        public bool IsSelectLicenseKeysEnabled { get; set; }

        public IReadOnlyList<Entry> Entries => _entries;

        /// <summary>
        /// The key chosen for the controller and article; null for automatic assignment.
        /// </summary>
        public string Get(string controllerAddress, string articleNumber)
        {
            return _entries.FirstOrDefault(e => e.Controller == controllerAddress && e.LicenseArticle == articleNumber)?.SelectedKey;
        }

        /// <summary>
        /// A null key returns the article to automatic assignment.
        /// </summary>
        public void Set(string controllerAddress, string articleNumber, string key)
        {
            _entries.RemoveAll(e => e.Controller == controllerAddress && e.LicenseArticle == articleNumber);
            if (key != null)
            {
                _entries.Add(new Entry(controllerAddress, articleNumber, key));
            }
        }

        public void Clear()
        {
            _entries.Clear();
        }

        /// <summary>
        /// The keys chosen for this controller; none while key selection is off.
        /// </summary>
        public IEnumerable<string> GetKeysReservedForController(string address)
        {
            return IsSelectLicenseKeysEnabled ? _entries.Where(e => e.Controller == address).Select(e => e.SelectedKey) : Enumerable.Empty<string>();
        }

        /// <summary>
        /// The keys chosen for all other controllers; none while key selection is off.
        /// </summary>
        public IEnumerable<string> GetKeysReservedForControllerOtherThan(string address)
        {
            return IsSelectLicenseKeysEnabled ? _entries.Where(e => e.Controller != address).Select(e => e.SelectedKey) : Enumerable.Empty<string>();
        }
    }
}
