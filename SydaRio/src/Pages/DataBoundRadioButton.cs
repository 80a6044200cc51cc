/*
 * Radio button that never checks itself; a click flips the bound SelectControllerViewModel between
 * Ethernet and COM, so the checked state comes only from the view model flags.
 */
using System.Windows;
using System.Windows.Controls;
using SydaRio.ViewModels;

namespace SydaRio.Pages
{
    public class DataBoundRadioButton : RadioButton
    {
        protected override void OnChecked(RoutedEventArgs e)
        {
            // prevent default automatic checkbox selection
        }

        protected override void OnToggle()
        {
            SelectControllerViewModel viewModel = DataContext as SelectControllerViewModel;
            // Switching to COM needs CanSelectCom; if COM isn't selected either, the click changes
            // nothing.
            if (viewModel.IsEthernetSelected && viewModel.CanSelectCom)
            {
                viewModel.IsComSelected = true;
            } else if (viewModel.IsComSelected)
            {
                viewModel.IsEthernetSelected = true;
            }
        }
    }
}
