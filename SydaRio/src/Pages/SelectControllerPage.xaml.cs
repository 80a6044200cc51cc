/*
 * Page handlers for choosing controllers; buttons, keys and mouse events forward to the
 * SelectControllerViewModel taken from the DataContext. After an up or down move, the grid
 * selection is set again by row index so it follows the moved controller. Every selection change
 * pushes the grid's selected items into the model, which the delete, copy, toggle and reload
 * commands then run on. Serial controller state is read on a thread-pool thread, off the UI
 * thread.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SydaRio.Communication;
using SydaRio.ViewModels;

namespace SydaRio.Pages
{
    public partial class SelectControllerPage
    {
        public SelectControllerPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Read from DataContext on each access, so it follows DataContext changes; null if the
        /// DataContext is another type.
        /// </summary>
        private SelectControllerViewModel Model => DataContext as SelectControllerViewModel;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Model.ApplyFilter();
        }

        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key.Equals(Key.Return))
            {
                Model.ApplyFilter();
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Captured on the UI thread because DataContext is a dependency property and can only
            // be read there; the worker then uses the captured model directly.
            SelectControllerViewModel model = Model;
            ThreadPool.QueueUserWorkItem(state => model.GetSerialControllerState());
        }

        private void UpButton_Click_1(object sender, RoutedEventArgs e)
        {
            int index = 0;
            if (controllerDataGrid.SelectedItem != null)
            {
                // The row index is taken before the move, so it is the item's old position.
                DataGridRow row = (DataGridRow) controllerDataGrid.ItemContainerGenerator.ContainerFromItem(controllerDataGrid.SelectedItem);
                index = row.GetIndex();
                Model.MoveController((ControllerViewItem) row.Item, true);
                // Selection follows the item one row up and stays at 0 for the top row; e.g. an
                // item at index 3 moves to index 2, and SelectedIndex becomes 2.
                controllerDataGrid.SelectedIndex = index == 0 ? 0 : index - 1;
            }
        }

        private void DownButton_Click_2(object sender, RoutedEventArgs e)
        {
            int index = 0;
            if (controllerDataGrid.SelectedItem != null)
            {
                DataGridRow row = (DataGridRow) controllerDataGrid.ItemContainerGenerator.ContainerFromItem(controllerDataGrid.SelectedItem);
                index = row.GetIndex();
                Model.MoveController((ControllerViewItem) row.Item, false);
                // Selection follows the item one row down but is clamped to the last row; with 5
                // rows, index 4 stays 4 and index 2 becomes 3.
                controllerDataGrid.SelectedIndex = index == controllerDataGrid.Items.Count - 1 ? index : index + 1;
            }
        }

        private void DeleteButton_Click_1(object sender, RoutedEventArgs e)
        {
            Model.DeleteSelectedControllers();
        }

        private void bootPDropDownImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the mouse-down doesn't route any further.
            e.Handled = true;
            // While BootP is active, the menu stays closed.
            if (!Model.IsBootpActive)
            {
                // open context menu programmatically
                bootPButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                bootPButton.ContextMenu.PlacementTarget = bootPButton;
                // A zero-size rectangle at the button's bottom-left edge, with Relative placement,
                // opens the menu right below the button.
                bootPButton.ContextMenu.PlacementRectangle = new Rect(0, bootPButton.ActualHeight, 0, 0);
                bootPButton.ContextMenu.IsOpen = true;
            }
        }

        private void ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            BootPIpInterfaceEntry bootpEntry = (e.OriginalSource as MenuItem).Header as BootPIpInterfaceEntry;
            // Only menu items whose Header is a BootPIpInterfaceEntry set an interface; any other
            // item does nothing here.
            if (bootpEntry != null)
            {
                Model.SetBootPEntry(bootpEntry);
            }
        }

        private void bootPButton_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Blocks the default right-click opening, so the menu opens only from the drop-down
            // image.
            e.Handled = true;
        }

        private void controllerDataGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // Delete takes the same path as the delete button.
                DeleteButton_Click_1(sender, e);
            }
            else if (e.Key == Key.C && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                // Needs exactly Ctrl+Shift; an extra modifier such as Alt skips this branch.
                Model.CopySelectedTypeTextsToClipboard();
            }
            else if (e.Key == Key.Space)
            {
                Model.ToggleSelectedChecked();
            }
            else if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Ctrl+R does the same as the refresh button.
                Model.ReloadSelectedControllers();
            }
        }

        private void resetUpdateStateHyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The hyperlink's content element inherits the row's DataContext; a row that isn't a
            // ControllerUpdateStatus is ignored.
            ControllerUpdateStatus status = (e.OriginalSource as FrameworkContentElement).DataContext as ControllerUpdateStatus;
            if (status != null)
            {
                status.QueueReset();
            }
        }

        private void downloadLogHyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Same lookup as the reset link, but queues a log fetch.
            ControllerUpdateStatus status = (e.OriginalSource as FrameworkContentElement).DataContext as ControllerUpdateStatus;
            if (status != null)
            {
                status.QueueFetchLog();
            }
        }

        // DataGrid zeigt keine ComboBox oder Checkboxen, erstellt DataRows nachträglich --> template columns unmöglich
        // daher keine Datenbindungen möglich,
        // daher Code Behind
        private void controllerDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Hands over the grid's own SelectedItems collection, not a copy, on each change.
            Model.SelectedItems = (sender as DataGrid).SelectedItems;
        }

        private void securityState_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double click handles the security status again.
            if (e.ClickCount == 2)
            {
                ControllerSecurityStatus status = (sender as FrameworkElement).DataContext as ControllerSecurityStatus;
                if (status != null)
                {
                    status.HandleAgain();
                }
            }
        }

        private void changeHostKeyMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            Model.HandleHostKeys();
        }

        private void refreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Model.ReloadSelectedControllers();
        }

        private void disablePortAuthenticationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Model.DisablePortAuthenticationNow();
        }

        private void enablePortAuthenticationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Model.EnablePortAuthenticationNow();
        }

        private void changePasswordsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Model.ChangePasswords();
        }
    }
}
