/*
 * Tracks trust in SSH host keys per host address. The constructor loads known_hosts lines of the
 * form "address key" as permanently accepted entries, and SaveKnownHosts rewrites the file from
 * those entries. RegisterAuthentication hooks an FTP client's ValidatingServer event. Its handler
 * decides from the stored decision, a session-wide accept-all or deny-all override, and whether
 * the key and login match the device defaults. GetData is where every entry is created, and it
 * throws SecurityException when a presented key differs from the stored one. Handle hands a
 * decision to HandleSecurity subscribers.
 */
using EnterpriseDT.Net.Ssh.Routrek.PKI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using Newtonsoft.Json;
using SydaRio.Communication.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;

namespace SydaRio.Communication
{
    public class SecurityManager : ISecurityManager
    {
        /// <summary>
        /// Shared parser turning OpenSSH-format key text into PublicKey objects.
        /// </summary>
        private static readonly PublicKeyFactory PublicKeyFactory = new PublicKeyFactory();

        private static readonly string OblerioDefaultKeyText = @"ssh-dss AAAAB3NzaC1kc3MAAACBAIEnVrry+tRVK81Gqt1NJJzUblsbnDrtDY7e51QEceUlT/+hgkUy1a8hfvOeo6U9p7qZdDCNMJeidRZaekewe5v1bfWp49W1DFtTb6Y8mo5eff4ttKBPArbictpoydS/ixq0uoYdOKGpnbEvk1bQabeOMWdEIpvgezuznTMsxr2VAAAAFQC8HAelkgOjBuI8NiI8lxoXGQeMmwAAAIBQy17ZovIcMu6FmZBG68t7jR+/iDYabxSy6eQGc/Fa0DPvVb/T0oAQqLCuFUxrWtJPggtgYFDBn5hWbKhBZmpem2vD85JM7jpQSLnbA3SqpjuJmbgO5Gcb2UI+Z/XysG+/vtgJA+SG6iirlpPloK2FdiRnLuEphwmd9QYasqa/4gAAAIAJud1UtkopbU7hu+sxxQDwzpi0+61puXWFScHSXhayehX4auebEauBbkHNqVQYLBHH4Ily1LC5HGbUoRERMr6eHI5fHLnubi2esoIsmkrZ0z3wEc2wiA2uvGQfWVSpbNY+TTMldR8Kg07mnfVvlGnPNqn0iZByEbCZ5DHAUrKatA== OBLERIO-Default\n";
        /// <summary>
        /// Parsed once when the type loads; the validation handler and IsDefaultOblerioKey compare
        /// presented keys against it with Equals.
        /// </summary>
        private static readonly PublicKey OblerioDefaultKey = PublicKeyFactory.GeneratePublicKey(Encoding.UTF8.GetBytes(OblerioDefaultKeyText));

        /// <summary>
        /// Reads and writes a validation setting held by the caller. A null getter means validation
        /// counts as enabled, and a null setter makes DisableServerValidation only clear the
        /// override.
        /// </summary>
        private readonly Func<bool> _isServerValidationEnabled;
        private readonly Action<bool> _setServerValidationEnabled;

        /// <summary>
        /// Per-user file; SaveKnownHosts needs its folder to exist already, since File.CreateText
        /// does not create directories.
        /// </summary>
        private string _knownHostsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLERIO Software", "SydaRio", "known_hosts");

        /// <summary>
        /// Keyed by host address, one entry per host; Accept, Deny and AddNew remove the old entry
        /// before creating the new one.
        /// </summary>
        private Dictionary<string, SecurityData> _securityData = new Dictionary<string, SecurityData>();

        /// <summary>
        /// Applies only to hosts without a manual decision; it starts at Nothing.
        /// </summary>
        private OverrideAll _overrideAll;

        public SecurityManager(Func<bool> isServerValidationEnabled, Action<bool> setServerValidationEnabled)
        {
            _isServerValidationEnabled = isServerValidationEnabled;
            _setServerValidationEnabled = setServerValidationEnabled;

            // A failure reading the file leaves the table empty, and each line is parsed on its
            // own, so a malformed line is skipped without affecting the rest.
            try
            {
                if (File.Exists(_knownHostsPath))
                {
                    var entries = File.ReadAllLines(_knownHostsPath);
                    foreach (var entry in entries)
                    {
                        // Splits at the first space: "host1 ssh-rsa AAAA... comment" gives the
                        // address "host1" and the OpenSSH key text that follows.
                        var index = entry.IndexOf(' ');
                        if (index >= 0 && index <= entry.Length)
                        {
                            try
                            {
                                var address = entry.Substring(0, index);
                                var key = KeyFromEntry(entry.Substring(index + 1));

                                // For a repeated address with a different key, GetData throws and
                                // the line is skipped, so the first line wins. That entry's Key
                                // and CurrentState are still left as the second key and
                                // KeyMismatch.
                                var data = GetData(address, key);
                                data.SetConfiguredState(SecurityState.AcceptedPermanently);
                                data.SetKnownKey(key);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }


        }


       
        public bool IsInExecution { get; set; }

        /// <summary>
        /// Truncates and rewrites the file each time, so accept-once and denied hosts never
        /// persist, and dropping an entry from the table drops it from the file.
        /// </summary>
        public void SaveKnownHosts()
        {
            // recreate the file every time, so that only known keys get saved
            using (var file = File.CreateText(_knownHostsPath))
            {
                foreach (var data in _securityData.Values.Where(x => x.ConfiguredState == SecurityState.AcceptedPermanently))
                {
                    file.WriteLine($"{data.Address} {data.KnownKey.ToStringOpenSSH("")}");
                }
            }
        }


        /// <summary>
        /// A missing getter counts as enabled.
        /// </summary>
        public bool IsServerValidationEnabled => _isServerValidationEnabled == null || _isServerValidationEnabled();

     
        /// <summary>
        /// Also clears any accept-all or deny-all override.
        /// </summary>
        public void DisableServerValidation()
        {
            if (_setServerValidationEnabled != null) _setServerValidationEnabled(false);
            ResetAll();
        }

   
        /// <summary>
        /// Removing before adding means repeated registration leaves the handler attached only
        /// once.
        /// </summary>
        public void RegisterAuthentication(Ftp.IFtpClient client)
        {
            client.ValidatingServer -= Connection_ValidatingServer;
            client.ValidatingServer += Connection_ValidatingServer;
        }

        private static PublicKey KeyFromEntry(string entry)
        {
            return PublicKeyFactory.GeneratePublicKey(Encoding.UTF8.GetBytes(entry));
        }

        /// <summary>
        /// Decides in this order. With validation off, it accepts and records the key only for an
        /// unseen host. Otherwise it applies the override to hosts without a manual decision,
        /// accepts hosts accepted once or permanently, and rejects denied ones. For the rest it
        /// accepts only with the default login, recording one of four key/login states; where it
        /// doesn't accept, e.Accept is left unchanged. A key mismatch rejects.
        /// </summary>
        private void Connection_ValidatingServer(object sender, SecureServerValidationEventArgs e)
        {
            var client = e.Client;
            var publicKey = e.PublicKey;
            var isOblerioKey = OblerioDefaultKey.Equals(publicKey);
            // True when the user is admin or root with the device default password.
            var isOblerioCredential = (e.Credentials.User == "admin" || e.Credentials.User == "root") && e.Credentials.Password == "oblerio";

            // Round-trips the presented key through its OpenSSH bytes so it compares with Equals
            // like keys loaded from known_hosts.
            var key = PublicKeyFactory.GeneratePublicKey(publicKey.ToByteArrayOpenSSH(client.Uri.Host));

            if (!IsServerValidationEnabled)
            {
                // The lookup bypasses GetData, so with validation off an existing entry with
                // another key raises no mismatch.
                if (GetInfo(e.Client.Uri.Host) == null)
                {
                    AddNew(e.Client.Uri.Host, key);
                }
                e.Accept = true;
                return;
            }

            try
            {
                var data = GetData(client.Uri.Host, key);
                // Accept and Deny replace the entry, so it is fetched again to read the new
                // configured state.
                if (!data.ManuallySet)
                {
                    if (_overrideAll == OverrideAll.Accept) Accept(client.Uri.Host, key, false);
                    else if (_overrideAll == OverrideAll.Deny) Deny(client.Uri.Host, key);
                    data = GetData(client.Uri.Host, key);
                }

                if (data.ConfiguredState == SecurityState.AcceptedPermanently || data.ConfiguredState == SecurityState.AcceptedOnce)
                {
                    data.SetCurrentState(data.ConfiguredState);
                    if (data.Key == null)
                    {
                        Accept(client.Uri.Host, key, data.ConfiguredState == SecurityState.AcceptedPermanently);
                    }
                    e.Accept = true;
                }
                else if (data.ConfiguredState == SecurityState.NotAccepted)
                {
                    e.Accept = false;
                }
                else if (isOblerioKey && isOblerioCredential)
                {
                    data.SetCurrentState(SecurityState.DefaultKeyAccepted);
                    e.Accept = true;
                }
                else if (!isOblerioKey && isOblerioCredential)
                {
                    data.SetCurrentState(SecurityState.DefaultLoginAccepted);
                    e.Accept = true;
                }
                else if (isOblerioKey && !isOblerioCredential)
                {
                    data.SetCurrentState(SecurityState.DefaultKeyLoginNotAccepted);
                }
                else if (!isOblerioKey && !isOblerioCredential)
                {
                    data.SetCurrentState(SecurityState.UnknownKeyLoginNotAccepted);
                }
            }
            catch (SecurityException)
            {
                e.Accept = false;
            }
        }

       
        /// <summary>
        /// Replacing the entry means an older, different known key can't block the new one.
        /// Permanent acceptance stores the key as known so SaveKnownHosts writes it.
        /// </summary>
        public void Accept(string address, PublicKey key, bool permanently)
        {
            _securityData.Remove(address);
            var data = GetData(address, key);
            data.SetConfiguredState(permanently ? SecurityState.AcceptedPermanently : SecurityState.AcceptedOnce);
            data.SetCurrentState(data.ConfiguredState);
            if (permanently) data.SetKnownKey(key);
        }

       
        /// <summary>
        /// NotAccepted makes the validation handler reject this host; it is never written to
        /// known_hosts.
        /// </summary>
        public void Deny(string address, PublicKey key)
        {
            _securityData.Remove(address);
            var data = GetData(address, key);
            data.SetConfiguredState(SecurityState.NotAccepted);
        }

        /// <summary>
        /// Registers the host and key with no configured state; used when validation is off.
        /// </summary>
        private void AddNew(string address, PublicKey key)
        {
            _securityData.Remove(address);
            GetData(address, key);
        }

       
        /// <summary>
        /// Only CurrentState returns to New; the configured state and keys stay.
        /// </summary>
        public void Reset(string address)
        {
            var data = GetInfo(address) as SecurityData;
            if (data != null) data.SetCurrentState(SecurityState.New);
        }

      
        /// <summary>
        /// Callers report the outcome of a login here; GetData also clears it on a key mismatch.
        /// </summary>
        public void SetLoginState(string address, bool good)
        {
            var data = GetInfo(address) as SecurityData;
            if (data != null) data.SetLoginState(good);
        }

     
        /// <summary>
        /// Lasts until ResetAll or DisableServerValidation, and is applied as hosts connect.
        /// </summary>
        public void AcceptAll()
        {
            _overrideAll = OverrideAll.Accept;
        }

       
        public void DenyAll()
        {
            _overrideAll = OverrideAll.Deny;
        }

        public void ResetAll()
        {
            _overrideAll = OverrideAll.Nothing;
        }

        public bool AcceptsAll => _overrideAll == OverrideAll.Accept;

        public bool DeniesAll => _overrideAll == OverrideAll.Deny;

       
        /// <summary>
        /// Returns null for an unseen address; Reset and SetLoginState downcast the result to
        /// change it.
        /// </summary>
        public SecurityInfo GetInfo(string address)
        {
            if (_securityData.TryGetValue(address, out var result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A new entry takes the presented key as its known key, so a different key for the same
        /// address later in the session throws until Accept, Deny or AddNew replaces the entry. Key
        /// is updated before the comparison and still holds the mismatching key after the throw. A
        /// null key skips the check.
        /// </summary>
        private SecurityData GetData(string address, PublicKey key)
        {
            if (!_securityData.TryGetValue(address, out var result))
            {
                result = new SecurityData(address, key);
                _securityData.Add(address, result);
            }
            result.SetKey(key);

            if (key != null && result.KnownKey != null && !result.KnownKey.Equals(key))
            {
                result.SetLoginState(false);
                result.SetCurrentState(SecurityState.KeyMismatch);
                throw new SecurityException(SecurityError.KeyNotMatching);
            }

            return result;
        }

        /// <summary>
        /// Raises HandleSecurity synchronously. If a subscriber handled it, the choice is returned,
        /// with the subscriber's exception rethrown after the out value is set. With no subscribers
        /// or no handling, the result is Deny and false.
        /// </summary>
        public bool Handle(SecurityManager.SecurityInfo security, out ViewModels.Dialogs.AcceptHostKeyChoice acceptance)
        {
            // Copied to a local so an unsubscribe between the null check and the call can't leave
            // it null.
            var handlers = HandleSecurity;
            var ev = new HandleSecurityEventArgs(this, security);

            if(handlers != null)
            {
                handlers(this, ev);
            }

            if (ev.Handled)
            {
                acceptance = ev.Choice;
                if(ev.ExceptionToThrow != null)
                {
                    throw ev.ExceptionToThrow;
                }
                return true;
            }

            acceptance = ViewModels.Dialogs.AcceptHostKeyChoice.Deny;
            return false;
        }

        public event EventHandler<HandleSecurityEventArgs> HandleSecurity;

        /// <summary>
        /// A null key is never the default.
        /// </summary>
        public bool IsDefaultOblerioKey(PublicKey key)
        {
            return key != null && key.Equals(OblerioDefaultKey);
        }

      
        /// <summary>
        /// Public read-only view; the values change only through the private SecurityData subclass
        /// inside the manager.
        /// </summary>
        public class SecurityInfo
        {
            protected SecurityInfo(string address, PublicKey knownKey)
            {
                Address = address;
                KnownKey = knownKey;
            }

           
            public string Address { get; private set; }

          
            /// <summary>
            /// The key trusted for the address, first set to the key seen when the entry was
            /// created; Key holds the key presented most recently.
            /// </summary>
            public PublicKey KnownKey { get; protected set; }

            public PublicKey Key { get; protected set; }

            
            public SecurityState CurrentState { get; protected set; }

       
            public SecurityState ConfiguredState { get; protected set; }

            public bool IsLoginSuccessful { get; protected set; }

           
            /// <summary>
            /// True only for the two not-accepted default-check states while no login has
            /// succeeded.
            /// </summary>
            public bool NonDefaultLoginNotAccepted
            {
                get
                {
                    if (!IsLoginSuccessful)
                    {
                        return CurrentState == SecurityState.UnknownKeyLoginNotAccepted
                            || CurrentState == SecurityState.DefaultKeyLoginNotAccepted;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

       
            /// <summary>
            /// Only states set by Accept, Deny or loading known_hosts count as manual; states from
            /// the validation handler don't.
            /// </summary>
            public bool ManuallySet
            {
                get
                {
                    return ConfiguredState == SecurityState.AcceptedOnce
                        || ConfiguredState == SecurityState.AcceptedPermanently
                        || ConfiguredState == SecurityState.NotAccepted;
                }
            }
        }

        private class SecurityData : SecurityInfo
        {
            internal SecurityData(string address, PublicKey knownKey)
                : base(address, knownKey)
            {
            }

            public void SetCurrentState(SecurityState state)
            {
                CurrentState = state;
            }

            public void SetConfiguredState(SecurityState state)
            {
                ConfiguredState = state;
            }

            public void SetKey(PublicKey key)
            {
                Key = key;
            }

            public void SetKnownKey(PublicKey key)
            {
                KnownKey = key;
            }


            public void SetLoginState(bool value)
            {
                IsLoginSuccessful = value;
            }
        }

        private enum OverrideAll
        {
            Nothing,
            Accept,
            Deny,
        }


        /// <summary>
        /// ConfiguredState only ever takes New, AcceptedOnce, AcceptedPermanently or NotAccepted;
        /// the other values appear only as CurrentState.
        /// </summary>
        public enum SecurityState
        {
         
            New,
   
            AcceptedOnce,
       
            AcceptedPermanently,
            
            NotAccepted,

            DefaultKeyAccepted,

            DefaultLoginAccepted,

            DefaultKeyLoginNotAccepted,

            UnknownKeyLoginNotAccepted,

            KeyMismatch
        }
    }
    /// <summary>
    /// Carries the SecurityError, and the enum name is used as the message.
    /// </summary>
    public class SecurityException : ApplicationException
    {
       
        public SecurityException(SecurityError error)
            : base(error.ToString())
        {
            Error = error;
        }

        public SecurityError Error { get; private set; }
    }
}
