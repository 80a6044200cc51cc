using System.Windows.Controls;

namespace SydaRio.Pages
{
    /// <summary>
    /// The licence key each controller gets, per licence.
    /// </summary>
    public partial class SelectLicenseKeysPage : Page
    {
        public SelectLicenseKeysPage()
        {
            InitializeComponent();
        }
    }
}
