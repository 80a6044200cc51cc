using System.Windows;
using System.Windows.Controls;
using SydaRio.ViewModels;

namespace SydaRio.Pages
{
    /// <summary>
    /// The PLC commands sent before and after a transfer, or on their own.
    /// </summary>
    public partial class SelectCommandPage : Page
    {
        public SelectCommandPage()
        {
            InitializeComponent();
        }

        private void skipButton_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as SelectCommandViewModel).Skip();
        }
    }
}
