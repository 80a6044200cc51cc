using System.Windows;
using System.Windows.Controls;
using SydaRio.ViewModels;

namespace SydaRio.Pages
{
    /// <summary>
    /// The log of the running task, with its total progress.
    /// </summary>
    public partial class ExecutionPage : Page
    {
        public ExecutionPage()
        {
            InitializeComponent();
        }

        private void linkHyperlink_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as LogViewModel).OpenWebsite(((FrameworkContentElement)sender).DataContext as LogEntry);
        }
    }
}
