/*
 * Code-behind for a modal window that adds licenses, binding to the view model it receives and
 * passing every user action to it. Buttons, the license hyperlink and the Escape key each call one
 * model method, so the dialog keeps no logic or state of its own.
 */
using System.Windows;
using System.Windows.Input;
using SydaRio.ViewModels.Dialogs;

namespace SydaRio.Dialogs
{
    /// <summary>
    /// Interaction logic for AddLicensesDialog.xaml
    /// </summary>
    public partial class AddLicensesDialog : Window
    {
        public AddLicensesDialog(AddLicensesViewModel model)
        {
            InitializeComponent();
            this.DataContext = this.Model = model;
            // PreviewKeyDown is a tunneling event, so Escape reaches the handler before the
            // focused input control can consume it.
            PreviewKeyDown += AddLicensesDialog_PreviewKeyDown;
        }

        private void AddLicensesDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Model.Cancel();
        }

        /// <summary>
        /// Set once in the constructor to the same object as DataContext, so bindings and click
        /// handlers act on one model.
        /// </summary>
        private AddLicensesViewModel Model { get; set; }

        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            this.Model.Accept();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Model.Cancel();
        }

        private void checkConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            this.Model.CheckConnection();
        }

        private void licenseHyperlink_Click(object sender, RoutedEventArgs e)
        {
            this.Model.ShowLicense();
        }
    }
}
