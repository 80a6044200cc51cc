/*
 * Holds one account's new password, its repetition and whether the account is marked for change,
 * and raises notifications for the derived HasError and IsGood flags whenever an input changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SydaRio.ViewModels.Dialogs
{
    public class ChangePasswordsCredentials : INotifyPropertyChanged
    {
        private string _password;
        private string _passwordRepetition;
        private bool _willBeChanged;

        public ChangePasswordsCredentials(string user)
        {
            User = user;
        }

        public string UserText => $"{User}:";

        public string User { get; }

        /// <summary>
        /// Both flags are false while the account is unmarked or Password is empty, so a row with
        /// only the repetition filled in shows neither an error nor success.
        /// </summary>
        public bool HasError =>
            WillBeChanged &&
            !string.IsNullOrEmpty(Password) && Password != PasswordRepetition;

        public bool IsGood =>
            WillBeChanged &&
            !string.IsNullOrEmpty(Password) && Password == PasswordRepetition;

        public string Password
        {
            get => _password;
            set
            {
                // Ein leeres Passwort nicht als Änderung zählen.
                if (string.IsNullOrEmpty(_password) && !string.IsNullOrEmpty(value))
                {
                    // The account is marked only when a field first goes from empty to non-empty;
                    // clearing the field later does not unmark it, and only the WillBeChanged
                    // setter can.
                    WillBeChanged = true;
                    OnPropertyChanged(nameof(WillBeChanged));
                }

                _password = value;
                OnPropertyChanged(nameof(Password));
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(IsGood));

            }
        }

        public string PasswordRepetition
        {
            get => _passwordRepetition;
            set
            {
                // Ein leeres Passwort nicht als Änderung zählen.
                if (string.IsNullOrEmpty(_passwordRepetition) && !string.IsNullOrEmpty(value))
                {
                    WillBeChanged = true;
                    OnPropertyChanged(nameof(WillBeChanged));
                }

                _passwordRepetition = value;
                OnPropertyChanged(nameof(PasswordRepetition));
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(IsGood));
            }
        }

        /// <summary>
        /// Public so the view can mark or unmark an account directly; it refreshes HasError and
        /// IsGood because both depend on it.
        /// </summary>
        public bool WillBeChanged
        {
            get => _willBeChanged;
            set
            {
                _willBeChanged = value;
                OnPropertyChanged(nameof(WillBeChanged));
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(IsGood));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
