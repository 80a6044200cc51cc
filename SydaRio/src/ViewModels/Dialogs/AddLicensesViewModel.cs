/*
 * Submits license keys to the owning ManageLicensesViewModel and can test the connection to the
 * license service. Typed keys and customer text feed Update, which recomputes CanAdd from local
 * checks and the manager's flags. Update also runs whenever the manager reports a change to its
 * CanAdd, CanRemove or CanRefresh. Accept hands each key to the manager's AddLicense on a
 * background task, and Cancel either stops that work or asks the view to close through
 * WantsToClose. CheckConnection reads the service endpoint from the client configuration, sends
 * one request and publishes a status text and an icon path for the view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel.Configuration;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SydaRio.ViewModels.Dialogs
{
    public class AddLicensesViewModel
        : INotifyPropertyChanged,
            IWeakEventListener
    {
        private string _keysText;
        private string _customerText;
        private bool _isWaiting;
        /// <summary>
        /// Token source for the current Accept run; Cancel signals it while IsWaiting is true.
        /// </summary>
        private CancellationTokenSource _cancel;
        private bool _isConnectionCheckVisible;
        private bool _isConnectionCheckWaiting;
        private string _connectionCheckText;
        private string _connectionCheckUri;

        public AddLicensesViewModel(ManageLicensesViewModel manager)
        {
            Manager = manager;

            if (manager != null)
            {
                // Weak listeners let the manager raise these changes without holding a strong
                // reference to this dialog; each change arrives in ReceiveWeakEvent.
                PropertyChangedEventManager.AddListener(manager, this, nameof(ManageLicensesViewModel.CanAdd));
                PropertyChangedEventManager.AddListener(manager, this, nameof(ManageLicensesViewModel.CanRemove));
                PropertyChangedEventManager.AddListener(manager, this, nameof(ManageLicensesViewModel.CanRefresh));
            }
        }

        public ManageLicensesViewModel Manager { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler changedHandler = PropertyChanged;
            changedHandler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event EventHandler WantsToClose;

        public bool CanAdd { get; private set; }

        public bool CanEnter => !IsWaiting;

        public string CustomerText
        {
            get => _customerText;
            set
            {
                // CustomerText raises no change of its own; only CanAdd is refreshed, because an
                // empty customer is allowed only when the manager accepts online licenses.
                _customerText = value;
                this.Update();
            }
        }

        public string KeysText
        {
            get => _keysText;
            set
            {
                _keysText = value;
                this.Update();
                OnPropertyChanged(nameof(KeysText));
            }
        }

        /// <summary>
        /// Splits on line breaks and spaces and drops empty pieces, so "A\r\n\r\nB C" yields the
        /// three keys A, B and C; after the split no spaces remain, so Trim only strips other
        /// whitespace such as tabs. Each read builds a new list, so a caller can change it freely.
        /// </summary>
        public List<string> Keys =>
            KeysText
                .Split(new[] {'\n', '\r', ' '}, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().Replace(" ", ""))
                .ToList();

        public bool IsWaiting
        {
            get => _isWaiting;
            set
            {
                _isWaiting = value;
                OnPropertyChanged(nameof(IsWaiting));
                OnPropertyChanged(nameof(CanEnter));
                // Refreshing CanAdd here blocks adding while a run is in progress, because
                // CanEnter is part of its condition.
                this.Update();
            }
        }

        /// <summary>
        /// Matches eight groups of five letters or digits joined by seven dashes; the pattern is
        /// unanchored, so IsMatch also succeeds when such a run appears inside a longer token.
        /// </summary>
        private static readonly Regex _keysRegex =
            new Regex("(?:[a-zA-Z0-9]{5}-){7}[a-zA-Z0-9]{5}");

        public bool IsKeysTextValid
        {
            get
            {
                // Null or empty text, and text made only of separators, are invalid; otherwise
                // every key must match, so one malformed key blocks the whole batch.
                if (string.IsNullOrEmpty(KeysText))
                {
                    return false;
                }

                var codes = Keys.ToList();
                if (codes.Count > 0)
                {
                    return codes.All(x => AddLicensesViewModel._keysRegex.IsMatch(x));
                }

                return false;
            }
        }

        /// <summary>
        /// Called through the weak event manager for any of the three subscribed manager
        /// properties; returning true reports the event as handled.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            this.Update();
            return true;
        }

        private void Update()
        {
            // All conditions must hold; a null manager always gives false, and the customer may be
            // empty only when the manager's AcceptOnline is true.
            CanAdd = CanEnter &&
                     Manager != null &&
                     Manager.CanAdd &&
                     Manager.AcceptLicense &&
                     Manager.AcceptProfessional &&
                     IsKeysTextValid &&
                     (!string.IsNullOrEmpty(CustomerText) || Manager.AcceptOnline);

            OnPropertyChanged(nameof(CanAdd));
        }

        public void Accept()
        {
            // A new token source is created only when no run is active, so a running Accept keeps
            // the source that Cancel signals.
            if (!IsWaiting)
            {
                _cancel = new CancellationTokenSource();
            }

            Task.Factory
                .StartNew(() =>
                {
                    // keys is a separate list from the one the loop walks, because each read of
                    // Keys builds a new list, so removing finished keys from it during the loop is
                    // allowed.
                    var keys = this.Keys;
                    try
                    {
                        IsWaiting = true;

                        foreach (var key in Keys)
                        {
                            // On failure, KeysText is rewritten to the keys not yet added, joined
                            // with line breaks; for keys A, B and C where B fails, the box ends up
                            // holding B and C, ready for another attempt.
                            if (!Manager.AddLicense(key, CustomerText, _cancel.Token))
                            {
                                this.KeysText = string.Join(Environment.NewLine, keys);
                                return false;
                            }

                            keys.Remove(key);
                            // Cancellation is checked only after a key succeeds; a key already in
                            // progress can be stopped only through the token passed to AddLicense.
                            if (_cancel.IsCancellationRequested)
                            {
                                this.KeysText = string.Join(Environment.NewLine, keys);
                                return false;
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every exit path, including exceptions, so input is enabled again
                        // and CanAdd is refreshed.
                        IsWaiting = false;
                    }

                    return true;
                })
                .ContinueWith(t =>
                {
                    // The dialog closes only when every key was added; a failed or cancelled run
                    // leaves it open with the remaining keys.
                    if (t.Result)
                    {
                        OnClose();
                    }
                });
        }

        public void Cancel()
        {
            // While a run is active, Cancel only requests cancellation and does not close;
            // otherwise it closes at once.
            if (IsWaiting && _cancel != null)
            {
                _cancel.Cancel();
            }
            else
            {
                OnClose();
            }
        }

        private void OnClose()
        {
            WantsToClose?.Invoke(this, EventArgs.Empty);
        }

        public bool IsConnectionCheckVisible
        {
            get => _isConnectionCheckVisible;
            private set
            {
                _isConnectionCheckVisible = value;
                OnPropertyChanged(nameof(IsConnectionCheckVisible));
                OnPropertyChanged(nameof(IsConnectionCheckIconVisible));
            }
        }

        public bool IsConnectionCheckWaiting
        {
            get => _isConnectionCheckWaiting;
            private set
            {
                _isConnectionCheckWaiting = value;
                OnPropertyChanged(nameof(IsConnectionCheckWaiting));
                OnPropertyChanged(nameof(IsConnectionCheckIconVisible));
            }
        }

        /// <summary>
        /// The result icon appears only after a check has finished, not while it is still waiting.
        /// </summary>
        public bool IsConnectionCheckIconVisible =>
            IsConnectionCheckVisible && !IsConnectionCheckWaiting;

        public string ConnectionCheckText
        {
            get => _connectionCheckText;
            private set
            {
                _connectionCheckText = value;
                OnPropertyChanged(nameof(ConnectionCheckText));
            }
        }

        public string ConnectionCheckUri
        {
            get => _connectionCheckUri;
            private set
            {
                _connectionCheckUri = value;
                OnPropertyChanged(nameof(ConnectionCheckUri));
            }
        }

        private static Uri _serviceUri;

        private Uri ServiceUri
        {
            get
            {
                // After the first successful lookup the address is cached in a static field shared
                // by all instances; if the section or a matching endpoint is missing, the
                // exception is swallowed, the value stays null and the lookup is retried on the
                // next read.
                if (_serviceUri == null)
                {
                    try
                    {
                        // Picks the first client endpoint whose contract name equals the license
                        // service contract.
                        _serviceUri = (ConfigurationManager.GetSection("system.serviceModel/client") as ClientSection)
                            .Endpoints
                            .OfType<ChannelEndpointElement>()
                            .FirstOrDefault(ep => ep.Contract == "Oblerio.DRM.Shared.Infrastructure.ServiceContract.ILicenseService")
                            .Address;
                    }
                    catch
                    {
                    }
                }

                return _serviceUri;
            }
        }

        public void CheckConnection()
        {
            // Calls made while a check is already running are ignored.
            if (IsConnectionCheckWaiting)
            {
                return;
            }

            ResetConnectionCheck();
            IsConnectionCheckWaiting = true;
            this.ConnectionCheckText = Properties.Resources.AddLicensesViewModel_CheckingConnection;
            this.IsConnectionCheckVisible = true;
            Task.Factory
                .StartNew(() =>
                {
                    // A null result from this task means success; any other value is the reason
                    // shown to the user. A null ServiceUri makes WebRequest.Create throw, and the
                    // general catch turns that into its message.
                    var uri = ServiceUri;
                    try
                    {
                        var request = WebRequest.Create(uri);
                        request.Timeout = 15000;
                        // Only status codes 200 to 299 count as success; a response that is not an
                        // HttpWebResponse becomes null through the cast and yields the
                        // unknown-error text.
                        using (var response = request.GetResponse() as HttpWebResponse)
                        {
                            if (response != null &&
                                (int)response.StatusCode >= 200 &&
                                (int)response.StatusCode < 300)
                            {
                                return null;
                            }

                            return response != null
                                ? response.StatusDescription
                                : Properties.Resources.AddLicensesViewModel_ConnectionTestUnknownError;
                        }
                    }
                    catch (WebException webEx)
                    {
                        // Network problems, including passing the 15000 ms timeout, are reported
                        // by the WebExceptionStatus name, for example Timeout; HttpWebRequest also
                        // throws this for non-success HTTP codes, which then show as
                        // ProtocolError.
                        return webEx.Status.ToString();
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                })
                .ContinueWith(t =>
                {
                    // The view has been visible since the check started, so clearing the waiting
                    // flag is what makes the result icon appear.
                    IsConnectionCheckWaiting = false;
                    this.ConnectionCheckUri = t.Result != null
                        ? "/SydaRio;component/Properties/ConnectionBad.png"
                        : "/SydaRio;component/Properties/ConnectionGood.png";
                    this.ConnectionCheckText = t.Result != null
                        ? string.Format(Properties.Resources.AddLicensesViewModel_ConnectionTestFailed, t.Result)
                        : Properties.Resources.AddLicensesViewModel_ConnectionTestSucceeded;
                });
        }

        private void ResetConnectionCheck()
        {
            // Hides the area and restores the good icon, so an earlier result is not shown while
            // the new check runs.
            this.IsConnectionCheckVisible = false;
            this.IsConnectionCheckWaiting = false;
            this.ConnectionCheckText = "";
            this.ConnectionCheckUri = "/SydaRio;component/Properties/ConnectionGood.png";
        }

        public void ShowLicense()
        {
            // The UI resource culture takes precedence over the thread culture; only the
            // two-letter language picks the file, so any language other than German or French gets
            // the English agreement.
            string locale = (Properties.Resources.Culture ?? System.Threading.Thread.CurrentThread.CurrentCulture)?.TwoLetterISOLanguageName ?? "";
            var filename = "SLA-EN.pdf";
            if (locale.StartsWith("de"))
            {
                filename = "SLA-DE.pdf";
            }
            if (locale.StartsWith("fr"))
            {
                filename = "SLA-FR.pdf";
            }

            // The PDF is expected next to the executing assembly; when Process.Start returns null,
            // meaning no new process was started, an error message is shown.
            if (Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename)) == null)
            {
                DialogService.Instance.ShowMessage(Properties.Resources.AddLicensesViewModel_CannotOpenLicenseAgreement,
                                                   null, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
