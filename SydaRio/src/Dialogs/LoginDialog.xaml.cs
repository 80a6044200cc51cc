using System.Windows;
using System.Windows.Controls;

namespace SydaRio.Dialogs
{
    /// <summary>
    /// Interaction logic for LoginDialog.xaml
    /// </summary>
    public partial class LoginDialog : Window
    {
        public LoginDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Also runs on Enter via IsDefault; ShowDialog then returns true.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // A PasswordBox can't be bound, so its text is handed to the model here.
            ((SydaRio.ViewModels.Dialogs.QueryLoginViewModel)DataContext).Password = PasswordBox.Password;
            DialogResult = true;
            Close();
        }
    }
}
