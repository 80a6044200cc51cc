using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SydaRio.Dialogs;
using SydaRio.ViewModels;
using SydaRio.ViewModels.Dialogs;

namespace SydaRio.Pages
{
    /// <summary>
    /// The licences in the local repository: add, remove and synchronize them.
    /// </summary>
    public partial class ManageLicensesPage : Page
    {
        public ManageLicensesPage()
        {
            InitializeComponent();
        }

        private ManageLicensesViewModel Model => DataContext as ManageLicensesViewModel;

        private void licensesDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Model.SelectedItems = licensesDataGrid.SelectedItems;
        }

        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            var model = new AddLicensesViewModel(Model);
            var dialog = new AddLicensesDialog(model) { Owner = Window.GetWindow(this) };
            // The model asks to close from a worker thread, so the close goes through the
            // dialog's dispatcher.
            model.WantsToClose += (s, args) => dialog.Dispatcher.Invoke(dialog.Close);
            dialog.ShowDialog();
        }

        private void removeButton_Click(object sender, RoutedEventArgs e)
        {
            Model.RemoveSelectedLicenses(CancellationToken.None);
        }

        private void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            Model.SynchronizeLicenses();
        }
    }
}
