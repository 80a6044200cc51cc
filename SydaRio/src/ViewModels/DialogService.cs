/*
 * Shows WPF dialogs for login, host key acceptance, configuration file selection and messages, and
 * runs dialog creation on the thread of the dispatcher passed to the constructor. Login and
 * single-host key queries share one static lock and first consult the SecurityManager, so a dialog
 * only appears when its state leaves the decision open. Global host key choices are written back
 * to the manager, and RememberLogin carries the user's last setting from one login dialog to the
 * next. Configuration file selection gathers candidates from two directories and stores the last
 * pick in settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using SydaRio.Communication;
using SydaRio.Data;
using SydaRio.Dialogs;
using SydaRio.Properties;
using SydaRio.ViewModels.Dialogs;

namespace SydaRio.ViewModels
{
    internal class DialogService : IDialogService
    {
        public static IDialogService Instance { get; set; }

        private readonly Dispatcher _dispatcher;

        public DialogService(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            // The first login dialog therefore starts with RememberLogin set to true.
            RememberLogin = true;
        }

        private void DoDispatched(Action action)
        {
            // Dispatcher.Invoke is synchronous, so the caller blocks until the dialog closes and
            // the values captured by the lambda are set before they are read.
            if (_dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                _dispatcher.Invoke(action, System.Windows.Threading.DispatcherPriority.DataBind);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// The lock is static, so it is shared by every instance: QueryLogin and QueryAcceptHostKey
        /// show at most one such dialog at a time across threads.
        /// </summary>
        private static readonly object mutex = new object();
        public Credentials QueryLogin(LoginType type, string controllerString, SecurityManager securityManager)
        {
            lock (mutex)
            {
                if (securityManager != null)
                {
                    var si = securityManager.GetInfo(controllerString);
                    // An explicit NotAccepted state refuses the login regardless of DeniesAll.
                    var denied = si != null && si.ConfiguredState == SecurityManager.SecurityState.NotAccepted;

                    // With DeniesAll set, only hosts in state AcceptedOnce or AcceptedPermanently
                    // reach the dialog. For example, an unknown host (si null) returns null, while
                    // AcceptedOnce proceeds.
                    if (((si == null || (si.ConfiguredState != SecurityManager.SecurityState.AcceptedOnce
                        && si.ConfiguredState != SecurityManager.SecurityState.AcceptedPermanently)) && securityManager.DeniesAll) || denied)
                    {
                        // Know this host already - do nothing if not accepted now
                        return null;
                    }
                }
                Credentials res = null;
                var model = new QueryLoginViewModel(type, null, controllerString);
                model.RememberLogin = RememberLogin;
                // Dialog must only be created by UI thread 
                DoDispatched(() => {
                    var dlg = new LoginDialog() { DataContext = model };
                    // A cancelled dialog leaves res null; a null user or password becomes an empty
                    // string.
                    if (dlg.ShowDialog() == true)
                        res = new Credentials(model.User ?? "", model.Password ?? "");
                });
                // Copied back so the next login dialog starts with the user's last choice.
                RememberLogin = model.RememberLogin;

                return res;
            }
        }

        public AcceptHostKeyChoice QueryAcceptHostKey(string address, SecurityManager manager)
        {
            lock (mutex)
            {
                // Manager-wide states are checked in order, so AcceptsAll wins over DeniesAll, and
                // both win over disabled validation. An address without info is denied without
                // asking.
                if (manager.AcceptsAll)
                {
                    return AcceptHostKeyChoice.AcceptAll;
                }
                else if (manager.DeniesAll)
                {
                    return AcceptHostKeyChoice.DenyAll;
                }
                else if (!manager.IsServerValidationEnabled)
                {
                    return AcceptHostKeyChoice.DisableSecurity;
                }
                else if (manager.GetInfo(address) == null)
                {
                    return AcceptHostKeyChoice.Deny;
                }

                var model = new AcceptHostKeyViewModel(address, manager);
                var choice = AcceptHostKeyChoice.Deny;
                DoDispatched(() => {
                    var dlg = new HostKeyDialog(model);
                    // Close goes through DoDispatched so it runs on the UI thread whichever thread
                    // raises WantsToClose.
                    model.WantsToClose += (s, evt) => DoDispatched(() => dlg.Close());
                    dlg.ShowDialog();

                    choice = model.Choice;
                });
                
                // Recording global choices on the manager makes later calls return early at the
                // checks above without a dialog.
                if (choice == AcceptHostKeyChoice.AcceptAll)
                {
                    manager.AcceptAll();
                }
                else if (choice == AcceptHostKeyChoice.DenyAll)
                {
                    manager.DenyAll();
                }
                else if (choice == AcceptHostKeyChoice.DisableSecurity)
                {
                    manager.DisableServerValidation();
                }

                return choice;
            }
        }

        public AcceptHostKeyChoice QueryRemainingHostKeys(string[] addresses)
        {
            return Query(new AcceptHostKeyViewModel(addresses, true));
        }

        public AcceptHostKeyChoice QueryChangeHostKey(string[] addresses)
        {
            return Query(new AcceptHostKeyViewModel(addresses));
        }

        /// <summary>
        /// Unlike QueryAcceptHostKey, this takes no lock and leaves the returned choice for the
        /// caller to apply.
        /// </summary>
        private AcceptHostKeyChoice Query(AcceptHostKeyViewModel model)
        {
            var choice = AcceptHostKeyChoice.Deny;
            DoDispatched(() =>
            {
                var dlg = new HostKeyDialog(model);
                model.WantsToClose += (s, evt) => DoDispatched(() => dlg.Close());
                dlg.ShowDialog();

                choice = model.Choice;
            });
            return choice;
        }

        public bool RememberLogin { get; set; }

        public bool GetSelectedConfigurationFilePath(bool silentIfNoFiles, out string path)
        {
            var searchLocations = new[]
            {
                Path.GetFullPath("."),
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) // Executable directory
            };

            // Working-directory files are made absolute so they match executable-directory paths;
            // Distinct then drops duplicates when both directories are the same. The extension
            // match is case-sensitive, and the list is sorted by full path.
            var candidates = Directory.EnumerateFiles(".")
             .Select(Path.GetFullPath)
             .Concat(Directory.EnumerateFiles(searchLocations[1]))
             .Where(x => Path.GetExtension(x) == ".cfg" || Path.GetExtension(x) == ".wupload" || Path.GetExtension(x) == ".appload")
             .Distinct().OrderBy(x => x).ToList();

            path = null;
            if (candidates.Count == 0)
            {
                if (!silentIfNoFiles)
                {
                    System.Windows.MessageBox.Show(Resources.DialogService_NoConfigurationFilesToSelect + string.Join(Environment.NewLine, searchLocations.Distinct()), Resources.MessageBox_Caption_Info, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                // Having no files counts as success with a null path, the same result as choosing
                // not to use a selected file.
                return true;
            }

            var vm = new SelectConfigurationFileDialogViewModel()
            {
                FileNames = candidates,
                SelectedFileName = candidates.FirstOrDefault(x => x == Settings.Default.LastSelectedConfigurationFile) ?? candidates.First(),
                UseSelectedFile = true
            };
            bool? dialogResult = null;
            DoDispatched(() => dialogResult = new SelectConfigurationFileDialog() { DataContext = vm }.ShowDialog());

            // A cancelled dialog returns false, leaves path null and saves nothing.
            if (dialogResult == false)
            {
                return false;
            }
            Settings.Default.LastSelectedConfigurationFile = vm.SelectedFileName ?? Settings.Default.LastSelectedConfigurationFile;
            Settings.Default.SaveUnlessLogTemp();
            // Unchecking UseSelectedFile still saves the selection but yields a null path.
            path = vm.UseSelectedFile ? vm.SelectedFileName : null;

            return true;
        }

        public System.Windows.MessageBoxResult ShowMessage(string text, string caption = null, System.Windows.MessageBoxButton buttons = System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage icon = System.Windows.MessageBoxImage.Information)
        {
            // A null caption falls back to the error caption, whatever icon is chosen.
            return System.Windows.MessageBox.Show(text, caption ?? Resources.MessageBox_Caption_Error, buttons, icon);
        }
    }
}
