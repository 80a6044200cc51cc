/*
 * Code-behind for a WPF window whose one click handler closes it, reporting success.
 */
using System.Windows;
using System.Windows.Controls;

namespace SydaRio.Dialogs
{
    /// <summary>
    /// Interaction logic for IncompatibleControllersDialog.xaml
    /// </summary>
    public partial class IncompatibleControllersDialog : Window
    {
        public IncompatibleControllersDialog()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Assigning DialogResult on a window shown with ShowDialog closes it and makes that
            // call return true.
            DialogResult = true;
        }
    }
}
