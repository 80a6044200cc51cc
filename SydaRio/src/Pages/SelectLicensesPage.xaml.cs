using System.Windows;
using System.Windows.Controls;
using SydaRio.ViewModels;

namespace SydaRio.Pages
{
    /// <summary>
    /// The licences to put on the controllers, and where to store them.
    /// </summary>
    public partial class SelectLicensesPage : Page
    {
        public SelectLicensesPage()
        {
            InitializeComponent();
        }

        private void skipButton_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as SelectLicensesViewModel).Skip();
        }
    }
}
