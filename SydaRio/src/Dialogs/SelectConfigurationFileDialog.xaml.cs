/*
 * Code-behind for a WPF window whose OK click ends the dialog as confirmed.
 */
using System.Windows;
using System.Windows.Controls;

namespace SydaRio.Dialogs
{
    /// <summary>
    /// Interaction logic for SelectConfigurationFileDialog.xaml
    /// </summary>
    public partial class SelectConfigurationFileDialog : Window
    {
        public SelectConfigurationFileDialog()
        {
            InitializeComponent();
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns this true value to the caller; assigning DialogResult throws
            // unless the window was opened with ShowDialog.
            this.DialogResult = true;
            this.Close();
        }
    }
}
