/*
 * Code-behind for a password-change window that binds to its view model and greys out the window's
 * Close command while the model reports it cannot be cancelled. It listens for CanCancel change
 * notifications and switches the Close item of the native system menu through two user32 calls.
 * The only other action is forwarding the change button's click to the model.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using SydaRio.ViewModels.Dialogs;

namespace SydaRio.Dialogs
{
    /// <summary>
    /// Interaction logic for ChangePasswordsDialog.xaml
    /// </summary>
    public partial class ChangePasswordsDialog : Window
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        private const uint MF_ENABLED = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;
        private const uint SC_CLOSE = 0xF060;

        public ChangePasswordsDialog(ChangePasswordsViewModel model)
        {
            InitializeComponent();
            this.DataContext = this.Model = model;
            // The handler only reacts to CanCancel notifications, so the close item follows the
            // model from its first change onward.
            model.PropertyChanged += (s, e) => { if (e.PropertyName == "CanCancel") SetCancel(model.CanCancel); };
        }

        private void SetCancel(bool canCancel)
        {
            var wih = new WindowInteropHelper(this);
            // Creates the native window handle if the window has not been shown yet, so the menu
            // can be changed before the dialog appears.
            wih.EnsureHandle();
            var hwnd = wih.Handle;
            // With bRevert false this returns the window's own system menu, which can be modified
            // in place.
            var hMenu = GetSystemMenu(hwnd, false);
            // Greying SC_CLOSE disables the Close menu item and the title-bar close button
            // together.
            EnableMenuItem(hMenu, SC_CLOSE, canCancel ? MF_ENABLED : MF_GRAYED);
        }

        private ChangePasswordsViewModel Model { get; }

        private void changePasswordsButton_Click(object sender, RoutedEventArgs e)
        {
            this.Model.ChangePasswords();
        }
    }
}
