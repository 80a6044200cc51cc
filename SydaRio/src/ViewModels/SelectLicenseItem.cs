/*
 * Represents one license article offered for selection. The constructor fixes the quantities the
 * user may pick, based on whether the article is flexible and whether it can be added explicitly.
 * Changing SelectedNumber also announces the warning flag and text. These multiply the chosen
 * quantity by the controller count and compare the total with the available licenses.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Contexts;
using SydaRio.Properties;

namespace SydaRio.ViewModels
{
    public class SelectLicenseItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Multiplier for the selected quantity, since the selection applies to every controller at
        /// once.
        /// </summary>
        private readonly int _controllerCount;
        public SelectLicenseItem(int controllerCount, string articleNumber, string articleDescription, int availableLicenses, bool isFlexible, bool canBeAddedIfExplicit)
        {
            _controllerCount = controllerCount;
            ArticleNumber = articleNumber;
            ArticleDescription = articleDescription;
            AvailableLicenses = availableLicenses;
            IsFlexible = isFlexible;
            if (isFlexible)
            {
                // Allow "user" to install -10 licences
                Numbers = Enumerable.Range(-10, 10 + availableLicenses + 1).ToArray();
                return;
            }

            if (canBeAddedIfExplicit && availableLicenses > 0)
            {
                //User should be able to optionally and explicitly also remove existing licenses
                Numbers = Enumerable.Range(-1, 3).ToArray();
                return;
            }

            //we can only remove unused licenses from a controller - all others have been used and therefore cant be deleted
            Numbers = Enumerable.Range(-1, 2).ToArray();
        }
        public string ArticleNumber { get; }

        public string ArticleDescription { get; private set; }

        public int AvailableLicenses { get; }

        public bool IsFlexible { get; }

        private int _selectedNumber;

        public int SelectedNumber
        {
            get => _selectedNumber;
            set
            {
                // Skipping equal values avoids raising three notifications when nothing changed.
                if (_selectedNumber != value)
                {
                    _selectedNumber = value;
                    OnPropertyChanged(nameof(WarnLicenses));
                    OnPropertyChanged(nameof(WarnLicensesText));
                    OnPropertyChanged(nameof(SelectedNumber));
                }
            }
        }

        public int[] Numbers { get; private set; }
        /// <summary>
        /// For example, selecting 2 with 3 controllers needs 6 licenses, so with 5 available this
        /// is true.
        /// </summary>
        public bool WarnLicenses => SelectedNumber * _controllerCount > AvailableLicenses;

        public string WarnLicensesText
        {
            get
            {
                if (WarnLicenses)
                {
                    // The arguments are the per-controller quantity, the controller count and the
                    // total needed, in that order.
                    return string.Format(Resources.SelectLicensesViewModel_WarnLicenses_NotEnoughLicenses, SelectedNumber, _controllerCount, SelectedNumber * _controllerCount);
                }
                else
                {
                    return "";
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
