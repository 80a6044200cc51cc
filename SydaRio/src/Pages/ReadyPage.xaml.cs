using System.Windows;
using System.Windows.Controls;
using SydaRio.ViewModels;

namespace SydaRio.Pages
{
    /// <summary>
    /// The summary of the task before it runs, with the ways to continue where there are several.
    /// </summary>
    public partial class ReadyPage : Page
    {
        public ReadyPage()
        {
            InitializeComponent();
        }

        private void continueOptionButton_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as ReadyViewModel).Select((ContinueOption)((FrameworkElement)sender).DataContext);
        }
    }
}
