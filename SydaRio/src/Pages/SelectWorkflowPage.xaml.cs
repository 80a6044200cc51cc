/*
 * Passes the main menu's clicks to its SelectWorkflowViewModel: a task button hands over the
 * workflow of the WorkflowTask it is bound to, and the licence button opens licence management.
 */
using System.Windows;
using System.Windows.Controls;
using SydaRio.ViewModels;

namespace SydaRio.Pages
{
    /// <summary>
    /// The main menu: one button per task, and the licence management.
    /// </summary>
    public partial class SelectWorkflowPage : Page
    {
        public SelectWorkflowPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The handlers below need the DataContext to be a SelectWorkflowViewModel, because
        /// otherwise Model is null.
        /// </summary>
        private SelectWorkflowViewModel Model => DataContext as SelectWorkflowViewModel;

        private void taskButton_Click(object sender, RoutedEventArgs e)
        {
            // The DataContext of each task button is its WorkflowTask, so the sender shows which
            // task was clicked.
            Model.Select(((WorkflowTask)((FrameworkElement)sender).DataContext).Workflow);
        }

        private void manageLicensesButton_Click(object sender, RoutedEventArgs e)
        {
            Model.ManageLicenses();
        }
    }
}
