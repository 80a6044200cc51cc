using System.Windows;
using SydaRio.ViewModels.Dialogs;

namespace SydaRio.Dialogs
{
    /// <summary>
    /// Interaction logic for HostKeyDialog.xaml
    /// </summary>
    public partial class HostKeyDialog : Window
    {
        public HostKeyDialog(AcceptHostKeyViewModel model)
        {
            InitializeComponent();
            // The model closes the dialog through WantsToClose once a choice is accepted.
            this.DataContext = model;
        }

        private void choiceButton_Click(object sender, RoutedEventArgs e)
        {
            ((AcceptHostKeyChoiceViewModel)((FrameworkElement)sender).DataContext).Accept();
        }
    }
}
