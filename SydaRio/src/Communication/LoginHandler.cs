/*
 * Keeps login state per credential type for controller connections: an ordered list of candidate
 * credentials whose first entry is the one in use, a per-controller map of credentials known to
 * work, and the controller each type was last used with. InitDefaultCredentials fills the lists
 * from workflow settings and the known-good map from configuration, and must run before the other
 * calls that touch the lists. Callers take credentials from GetCredentials, drop a failing one
 * with Invalidate and record outcomes with SetKnownGood. When nothing is left, the user is asked
 * through a dialog, but only when CanQueryUser allows.
 */
using System.Collections.Generic;
using System.Linq;
using SydaRio.Data;
using SydaRio.ViewModels;
using SydaRio.ViewModels.Dialogs;

namespace SydaRio.Communication
{
    public class LoginHandler : ILoginHandler
    {
        /// <summary>
        /// Both maps get an entry for each of the two credential types here, so indexing by type
        /// never misses; the candidate lists stay null until InitDefaultCredentials.
        /// </summary>
        public LoginHandler(ILoginHandlerWorkflow workflow)
        {
            Workflow = workflow;
            _lastControllers = new Dictionary<CredentialType, string> { {CredentialType.Standard, "" }, {CredentialType.Pfc, ""} };
            _knownGoodCredentials = new Dictionary<CredentialType, Dictionary<string, Credentials>> { {CredentialType.Standard, new Dictionary<string, Credentials>() }, { CredentialType.Pfc, new Dictionary<string, Credentials>() } };
        }

        /// <summary>
        /// The order is: a known-good entry for this controller, else the first candidate, else a
        /// dialog whose result is appended and tied to this controller. For example, with an empty
        /// Standard list and no known-good entry, entering a login adds it and records the
        /// controller; a cancelled or disallowed dialog returns null and changes nothing.
        /// </summary>
        public Credentials GetCredentials(CredentialType type, string controllerString, LoginType loginType)
        {
            lock (_mutex)
            {
                // Without RememberLogin, moving to a different controller drops the login last
                // used, once; this indexes _currentCredentials before its null check, so
                // InitDefaultCredentials must run first.
                if (!DialogService.Instance.RememberLogin && _lastControllers[type] != "" && controllerString != _lastControllers[type])
                {
                    _currentCredentials[type].RemoveAt(0);
                    _lastControllers[type] = "";
                }

                if (_currentCredentials == null)
                    return null;

                Credentials credentials = null;

                if (!_knownGoodCredentials[type].TryGetValue(controllerString, out credentials))
                    credentials = _currentCredentials[type].FirstOrDefault();

                if (credentials == null)
                {
                    credentials = QueryLogin(loginType, controllerString);

                    if (credentials != null)
                    {
                        _currentCredentials[type].Add(credentials);
                        _lastControllers[type] = controllerString;
                    }
                }

                return credentials;
            }
        }

        public AcceptHostKeyChoice QueryAcceptHostKey(string address)
        {
            if (CanQueryUser)
                return DialogService.Instance.QueryAcceptHostKey(address, Workflow.SecurityManager);

            return AcceptHostKeyChoice.Deny;
        }

        /// <summary>
        /// Dropping the first candidate makes the next GetCredentials fall through to the following
        /// one or to a dialog. Clearing the controller keeps the controller-change rule from
        /// dropping a second entry; on an empty list only the controller is cleared.
        /// </summary>
        public void Invalidate(CredentialType type)
        {
            lock (_mutex)
            {
                if (_currentCredentials[type].Count > 0)
                    _currentCredentials[type].RemoveAt(0);

                _lastControllers[type] = "";
            }
        }

        /// <summary>
        /// Null removes this controller's entry, so GetCredentials falls back to the candidate
        /// list; a non-null value adds or overwrites it.
        /// </summary>
        public void SetKnownGood(CredentialType type, string controllerString, Credentials credentials)
        {
            lock (_mutex)
            {
                var lookup = _knownGoodCredentials[type];

                if (credentials != null)
                {
                    if (!lookup.ContainsKey(controllerString))
                        lookup.Add(controllerString, credentials);
                    else
                        lookup[controllerString] = credentials;
                }
                else if (lookup.ContainsKey(controllerString))
                    lookup.Remove(controllerString);
            }
        }

        /// <summary>
        /// The pushed login goes in front and becomes the one in use, unless the current first
        /// entry has the same user and password, so repeated pushes do not stack duplicates; the
        /// controller is recorded either way.
        /// </summary>
        public void PushCredentials(CredentialType type, Credentials credentials, string controllerString)
        {
            lock (_mutex)
            {
                var cred = _currentCredentials[type].FirstOrDefault();

                if (cred == null || cred.User != credentials.User || cred.Password != credentials.Password)
                    _currentCredentials[type].Insert(0, credentials);

                _lastControllers[type] = controllerString;
            }
        }

        Credentials QueryLogin(LoginType type, string controllerString)
        {
            if (CanQueryUser)
                return DialogService.Instance.QueryLogin(type, controllerString, Workflow.SecurityManager);

            return null;
        }

        public ILoginHandlerWorkflow Workflow { get; private set; }

        public void InitDefaultCredentials()
        {
            InitDefaultCredentials(false);
        }

        /// <summary>
        /// Standard known-good entries are always cleared. Pfc entries are cleared unless
        /// keepKnownIfNotInConfiguration is set, in which case entries for controllers absent from
        /// configuration survive and configured ones are replaced.
        /// </summary>
        public void InitDefaultCredentials(bool keepKnownIfNotInConfiguration)
        {
            _currentCredentials = new Dictionary<CredentialType, List<Credentials>>();
            _currentCredentials.Add(CredentialType.Standard, new List<Credentials>(GetDefaultCredentials(CredentialType.Standard)));
            _currentCredentials.Add(CredentialType.Pfc, new List<Credentials>(GetDefaultCredentials(CredentialType.Pfc)));
            _lastControllers[CredentialType.Standard] = _lastControllers[CredentialType.Pfc] = "";

            _knownGoodCredentials[CredentialType.Standard].Clear();

            if (!keepKnownIfNotInConfiguration)
                _knownGoodCredentials[CredentialType.Pfc].Clear();

            foreach (var item in Workflow.GetConfigurationCredentials() ?? new Dictionary<string, Credentials>())
            {
                // A configured root/oblerio login is skipped because GetDefaultCredentials already
                // falls back to it for Pfc.
                if (item.Value.User != "root" || item.Value.Password != "oblerio")
                {
                    if (keepKnownIfNotInConfiguration && _knownGoodCredentials[CredentialType.Pfc].ContainsKey(item.Key))
                        _knownGoodCredentials[CredentialType.Pfc].Remove(item.Key);

                    _knownGoodCredentials[CredentialType.Pfc].Add(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Standard yields the PLC login and then the FTP login; Pfc yields only the FTP login. A
        /// setting whose user and password are both empty is skipped, and the PLC login is also
        /// skipped when either part is an asterisk. Only when nothing was yielded does the fixed
        /// per-type default follow, so an empty PLC and FTP setup for Standard gives just that
        /// default.
        /// </summary>
        IEnumerable<Credentials> GetDefaultCredentials(CredentialType type)
        {
            bool found = false;

            if (type == CredentialType.Standard)
            {
                if (Workflow.PlcLoginUsername != "*" && Workflow.PlcLoginPassword != "*")
                {
                    if (!string.IsNullOrEmpty(Workflow.PlcLoginUsername) || !string.IsNullOrEmpty(Workflow.PlcLoginPassword))
                    {
                        yield return new Credentials(Workflow.PlcLoginUsername, Workflow.PlcLoginPassword);
                        found = true;
                    }
                }
            }

            if (type == CredentialType.Pfc || type == CredentialType.Standard)
            {
                // FTP admin/oblerio is left out here and returns only through the default fallback,
                // for Standard.
                if (Workflow.FtpUsername != "admin" || Workflow.FtpPassword != "oblerio")
                {
                    if (!string.IsNullOrEmpty(Workflow.FtpUsername) || !string.IsNullOrEmpty(Workflow.FtpPassword))
                    {
                        yield return new Credentials(Workflow.FtpUsername, Workflow.FtpPassword);
                        found = true;
                    }
                }
            }

            if (found)
                yield break;

            if (type == CredentialType.Pfc)
                yield return new Credentials("root", "oblerio");
            else
                yield return new Credentials("admin", "oblerio");
        }

        /// <summary>
        /// Dialogs are allowed only outside automatic runs, and during a parallel upload only while
        /// no sequence is active.
        /// </summary>
        public bool CanQueryUser => !Workflow.RunAutomatically && (!Workflow.ParallelUpload || !Workflow.SequenceActive);

        /// <summary>
        /// Per type, candidates in priority order; index 0 is the login in use.
        /// </summary>
        IDictionary<CredentialType, List<Credentials>> _currentCredentials;
        /// <summary>
        /// Per type, credentials keyed by controller string; they take precedence over the
        /// candidate list.
        /// </summary>
        IDictionary<CredentialType, Dictionary<string, Credentials>> _knownGoodCredentials;
        /// <summary>
        /// Per type, the controller that last got credentials from the list, or empty for none.
        /// </summary>
        IDictionary<CredentialType, string> _lastControllers;
        /// <summary>
        /// GetCredentials holds this lock while a login dialog is open, so other callers wait on
        /// the user.
        /// </summary>
        object _mutex = new object();
    }
}
