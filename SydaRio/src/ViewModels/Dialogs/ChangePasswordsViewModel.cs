/*
 * Drives a dialog that changes the passwords of the fixed accounts root, admin and user on one or
 * more controllers. A change notification from any credential row runs ValidatePasswords, which
 * blocks CanChange until every marked row has matching, non-empty passwords. ChangePasswords then
 * works through the controllers over SSH on a background task, updating Progress, ProgressText and
 * the stored login data, and collects each failure as a ChangePasswordResult. A continuation
 * either shows those failures in a message box or records success, then clears IsRunning, which
 * refreshes the properties the view binds to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using SydaRio.Communication;
using SydaRio.Data;

namespace SydaRio.ViewModels.Dialogs
{
    public class ChangePasswordsViewModel : INotifyPropertyChanged
    {
        public List<ChangePasswordsCredentials> Credentials { get; } = new List<ChangePasswordsCredentials>();
        private readonly IDialogService _dialogService;

        private bool _allOk;
        private bool _running;
        private readonly List<Controller> _controllers;
        private int _maxProgress;
        private int _progress;
        private string _progressText;
        private bool _executedSuccessfully;

        public ChangePasswordsViewModel(IEnumerable<Controller> controllers, IDialogService dialogService)
        {
            _dialogService = dialogService;
            // Takes a snapshot of the controllers, so later changes to the passed sequence are not
            // seen.
            _controllers = controllers.ToList();

            // The header names the address when there is one controller, or gives the count when
            // there are several.
            if (_controllers.Count == 1)
            {
                ChangePasswordsText = string.Format(Properties.Resources.ChangePasswords_HeaderOne, _controllers[0].Address);
            }
            else
            {
                ChangePasswordsText = string.Format(Properties.Resources.ChangePasswords_HeaderMultiple, _controllers.Count);
            }

            Credentials.Add(new ChangePasswordsCredentials("root"));
            Credentials.Add(new ChangePasswordsCredentials("admin"));
            Credentials.Add(new ChangePasswordsCredentials("user"));

            foreach (var cred in Credentials)
            {
                // Any property change on any row re-validates, so CanChange follows the user's
                // typing immediately.
                cred.PropertyChanged += (s, e) =>
                {
                    ValidatePasswords();
                };
            }
        }

        private void ValidatePasswords()
        {
            // Unmarked rows are ignored; for example, root marked with equal passwords while admin
            // and user are untouched gives true.
            _allOk = Credentials.All(x => !x.WillBeChanged || x.IsGood);
            OnPropertyChanged(nameof(CanChange));
        }

        public void ChangePasswords()
        {
            // A second call while a run is active is ignored.
            if (_running)
            {
                return;
            }

            var toChange = Credentials.Where(x => x.WillBeChanged).ToList();

            if (toChange.Count == 0)
            {
                return;
            }

            // Repeats the match check, so this method itself refuses mismatched input whether or
            // not CanChange was checked first.
            var mismatch = toChange.FirstOrDefault(x => x.WillBeChanged && x.Password != x.PasswordRepetition);
            if (mismatch != null)
            {
                _dialogService.ShowMessage(string.Format(Properties.Resources.ChangePasswords_Error_Prefix,
                                                         mismatch.User,
                                                         "NO",
                                                         Properties.Resources.ChangePasswords_Error_PasswordsDoNotMatch),
                                           null, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ProgressText = "";
            _executedSuccessfully = false;
            IsRunning = true;
            Progress = 0;
            // Each controller advances Progress once after SSH opens, once per account, and once
            // for the verification step or its skip, hence the count plus two; for 2 accounts on 3
            // controllers MaxProgress is 12.
            MaxProgress = (toChange.Count+2) * _controllers.Count;

            Task<IReadOnlyList<ChangePasswordResult>>.Factory.StartNew(() =>
            {
                var results = new List<ChangePasswordResult>();
                try
                {
                    foreach (var controller in _controllers)
                    {
                        ProgressText = string.Format(Properties.Resources.ChangePasswords_Status_ChangingPasswords, controller.Address);
                        string checkCredentials = null;
                        // This SSH scope covers only the password changes; the login check below
                        // uses a separate UseSsh scope.
                        using (controller.Communication.UseSsh())
                        {
                            Progress++;
                            // Change the passwords first.
                            foreach (var cred in toChange)
                            {
                                ProgressText = string.Format(Properties.Resources.ChangePasswords_Status_ChangingPassword, controller.Address, cred.User);

                                // The stored credentials are read before the change, so the
                                // comparisons below are made against the old password.
                                var storedCred = controller.Communication.CommunicationSettings.LoginHandler.GetCredentials(CredentialType.Pfc, controller.Address, LoginType.Ftp);

                                if (!controller.ChangePassword(cred.User, cred.Password))
                                {
                                    results.Add(new ChangePasswordResult(controller.Address, cred.User,
                                                                         Properties.Resources
                                                                                .ChangePasswords_Error_FailedToChangePassword));
                                }
                                else if (storedCred != null && cred.User == storedCred.User)
                                {
                                    // If the user is the same as the stored one, store the new password instead of the old for next login attempt.
                                    controller.Communication.CommunicationSettings.LoginHandler.SetKnownGood(CredentialType.Pfc, controller.Address, new Credentials(cred.User, cred.Password));
                                }

                                // Runs whether or not the change succeeded; when nothing is
                                // stored, or the stored user's password differs from the new one,
                                // the login state is reset and this user is queued for
                                // verification. Only the last such user per controller stays in
                                // checkCredentials.
                                if (storedCred == null || (cred.User == storedCred.User &&
                                                           cred.Password != storedCred.Password))
                                {
                                    // The connection will be now considered as "not logged in", so that
                                    // the next access will try to log in again.
                                    controller.Communication.CommunicationSettings.Security.SetLoginState(controller.Address, false);
                                    checkCredentials = cred.User;
                                }
                                Progress++;
                            }
                        }

                        if (checkCredentials != null)
                        {
                            // Try to connect again to check if the login credentials stored are valid.
                            ProgressText = string.Format(Properties.Resources.ChangePasswords_Status_VerifyingLogin, controller.Address, checkCredentials);
                            using (controller.Communication.UseSsh())
                            {
                                // After the login state was reset, a missing SSH connection is
                                // recorded as a failed login for the queued user.
                                if (!controller.Communication.IsSshConnected)
                                {
                                    results.Add(new ChangePasswordResult(controller.Address, checkCredentials,
                                                                         Properties.Resources
                                                                                .ChangePasswords_Error_FailedLogin));
                                }

                                Progress++;
                            }
                        }
                        else
                        {
                            Progress++;
                        }
                    }

                    return results;
                }
                catch (Exception ex)
                {
                    // Any exception stops work on the remaining controllers; the entry has no
                    // controller, so its message is shown without the prefix.
                    results.Add(new ChangePasswordResult(null, null, ex.Message));
                    return results;
                }
            }).ContinueWith(task =>
            {
                if (task.Result.Count > 0)
                {
                    // At most 20 failures are listed and "..." marks the rest; for example, 25
                    // failures show 20 lines followed by the ellipsis.
                    var count = Math.Min(task.Result.Count, 20);
                    var message = string.Join(Environment.NewLine, task.Result.Take(count).Select(r =>
                    {
                        if (r.Controller != null)
                        {
                            return string.Format(Properties.Resources.ChangePasswords_Error_Prefix,
                                                 r.User ?? "<>",
                                                 r.Controller, r.Message);
                        }

                        return r.Message;
                    }));
                    if (task.Result.Count > count)
                    {
                        message += (Environment.NewLine + "...");
                    }

                    _dialogService.ShowMessage(message, null, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // Set before IsRunning changes, because that setter is what announces
                    // ExecutedSuccessfully and IsExecuteVisible to the view.
                    _executedSuccessfully = true;
                }

                IsRunning = false;
            });
        }

        public bool IsRunning
        {
            get => _running;
            private set
            {
                _running = value;
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(CanChange));
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(IsExecuteVisible));
                OnPropertyChanged(nameof(ExecutedSuccessfully));
            }
        }

        public int MaxProgress
        {
            get => _maxProgress;
            private set
            {
                _maxProgress = value;
                OnPropertyChanged(nameof(MaxProgress));
            }
        }

        public int Progress
        {
            get => _progress;
            private set
            {
                _progress = value;
                OnPropertyChanged(nameof(Progress));
            }
        }

        public string ProgressText
        {
            get => _progressText;
            private set
            {
                _progressText = value;
                OnPropertyChanged(nameof(ProgressText));
            }
        }

        public bool IsExecuteVisible => !_executedSuccessfully;

        public bool ExecutedSuccessfully => _executedSuccessfully;

        public string ChangePasswordsText { get; }

        public bool CanCancel => !_running;

        /// <summary>
        /// Neither flag has a setter, so their changes are announced through IsRunning's setter and
        /// through ValidatePasswords.
        /// </summary>
        public bool CanChange => !_running && _allOk;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// One failure entry; Controller holds an address, or null when an unexpected exception
        /// occurred.
        /// </summary>
        private class ChangePasswordResult
        {
            public string Controller { get; }
            public string User { get; }
            public string Message { get; }

            public ChangePasswordResult(string controller, string user, string message)
            {
                Controller = controller;
                User = user;
                Message = message;
            }
        }
    }
}
