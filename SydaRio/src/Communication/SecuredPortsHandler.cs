/*
 * Detects a controller and reads its identification plus the state of two guarded access paths,
 * one reached by shell commands over SSH and one by HTTP POSTs to the web management pages.
 * Identification methods fill the shared IoCheckPort and SshPort records (service active, firewall
 * state per interface, reachability), and the unlock methods read those records to decide what to
 * switch. UnlockIoCheckPort and UnlockSsh return disposable scopes: construction opens the port
 * only when something is closed, and Dispose closes again only what that scope opened. Each SSH
 * call reports success by echoing the exit code as its last output line. A web session (cookies
 * and CSRF token) is created by LoginWbm and cleared again after each web operation.
 */
using EnterpriseDT.Net.Ftp.Ssh;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using SydaRio.Data;
using SydaRio.Properties;
using RuntimeSupport = SydaRio.Communication.WBCComm.RuntimeSupport;
using IpMode = SydaRio.Communication.WBCComm.IpMode;

namespace SydaRio.Communication
{
    public class SecuredPortsHandler
    {
        #region inner classes
        public class PortInfo
        {
            /// <summary>
            /// Null until an identification call has tried the port; false after a failed attempt,
            /// true after a successful one.
            /// </summary>
            public bool? IsReachable { get; set; }
            public bool IsTemporarilyUnlocked { get; set; }
            public bool CanUnlock { get; set; }
            public bool IsServiceActive { get; set; }
            /// <summary>
            /// Keyed by interface name from the controller's firewall backup, with true when that
            /// interface is set to "on"; filled only while the firewall is enabled.
            /// </summary>
            public Dictionary<string, bool> FirewallPortEnabled { get; private set; }

            public PortInfo()
            {
                FirewallPortEnabled = new Dictionary<string, bool>();
            }
        }

        /// <summary>
        /// Scope that opens the IO-Check port for its lifetime and restores the locked state on
        /// Dispose, but only if the constructor actually had to unlock.
        /// </summary>
        private class IoCheckUnlocker : IDisposable
        {
            private readonly bool _unlocked;
            private readonly SecuredPortsHandler _self;

            public IoCheckUnlocker(SecuredPortsHandler self)
            {
                _self = self;
                // CanUnlock comes from ReadIdentificationSsh, so this scope needs a successful SSH
                // identification first; otherwise it throws before changing anything.
                if (!_self.IoCheckPort.CanUnlock)
                    throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotSwitchIoCheckService);
                // Nothing is switched when the service is already active and every listed
                // interface is open; an empty dictionary counts as all open.
                if (!_self.IoCheckPort.IsServiceActive || _self.IoCheckPort.FirewallPortEnabled.Any(x => !x.Value))
                {
                    _unlocked = true;
                    _self.ConfigureIoCheckInternal(true);
                }
            }

            public void Dispose()
            {
                if (_unlocked)
                    _self.ConfigureIoCheckInternal(false);
            }
        }

        /// <summary>
        /// Property names follow the JSON keys of the controller's config tool response, so they
        /// must not be renamed.
        /// </summary>
        private class ConfigToolJson
        {
            public string csrfToken { get; set; }
            public List<ResponseJson> aDeviceResponse { get; set; }
            public class ResponseJson
            {
                public int status { get; set; }
                public string resultString { get; set; }
                public string errorString { get; set; }
                public string dataId { get; set; }
                public string callString { get; set; }
            }
        }

        private class LoginJson
        {
            public int status { get; set; }
            public string csrfToken { get; set; }
            public string username { get; set; }
            public string isDefaultPW { get; set; }
            public string errorText { get; set; }
        }

        /// <summary>
        /// Same open-then-restore scope as IoCheckUnlocker, but switching SSH through the web
        /// pages; it has no CanUnlock check.
        /// </summary>
        private class SshUnlocker : IDisposable
        {
            private readonly bool _unlocked;
            private readonly SecuredPortsHandler _self;

            public SshUnlocker(SecuredPortsHandler self)
            {
                _self = self;
                if (!_self.SshPort.IsServiceActive || _self.SshPort.FirewallPortEnabled.Any(x => !x.Value))
                {
                    _unlocked = true;
                    _self.ConfigureSshInternal(true);
                }
            }

            public void Dispose()
            {
                if (_unlocked)
                    _self.ConfigureSshInternal(false);
            }
        }

        #endregion

        /// <summary>
        /// Milliseconds; used both as the HTTP request timeout in GetRequest and as the SSH command
        /// timeout in ExecuteConfigTool.
        /// </summary>
        private const int DefaultTimeout = 15000;
        /// <summary>
        /// Prints an empty line and then the previous command's exit code, so the code sits on a
        /// line of its own even when the command output has no trailing newline; SplitLines later
        /// drops the empty line.
        /// </summary>
        private const string EchoNewLine = "echo -e \"\\n$?\"";

        /// <summary>
        /// Set after a successful web identification and cleared by Reset.
        /// </summary>
        private bool _isOldWbm;
        /// <summary>
        /// Shared by both port reads, so it holds whichever firewall state was read last.
        /// </summary>
        private bool _isFirewallEnabled;
        private readonly ILoginHandler _login;
        /// <summary>
        /// Cookie container and CSRF token together form the web session; ResetLogin drops both.
        /// </summary>
        private CookieContainer _cookies;
        private string _csrfToken;

        public SecuredPortsHandler(ILoginHandler login, IControllerCommunication communication)
        {
            _login = login;
            Communication = communication;
            // Reset creates the PortInfo objects and the cookie container, so both are non-null
            // from construction on.
            Reset();
        }

        public void Reset()
        {
            _isOldWbm = false;
            _isFirewallEnabled = false;

            ResetLogin();
            // New instances, not cleared ones, so any PortInfo a caller still holds keeps the old
            // values.
            IoCheckPort = new PortInfo();
            SshPort = new PortInfo();

            IdentifiedSsh = false;
            IdentifiedWbm = false;
        }

        private void ResetLogin()
        {
            _csrfToken = null;
            _cookies = new CookieContainer();
        }

        #region Properties
        public bool IdentifiedSsh { get; private set; }
        public bool IdentifiedWbm { get; private set; }
        public PortInfo IoCheckPort { get; private set; }
        public PortInfo SshPort { get; private set; }
        #endregion

        #region verification method

        // Controller and Port Identification (by using Software-Communication interface)
        public WbcControllerIdentification ReadIdentificationWbcComm()
        {
            OnCommunicationEventOccured(CommunicationEventType.Identifying);
            try
            {
                var wbcIdentification = Communication.ReadWbcIdentification();
                // A null identification marks the port unreachable without throwing; only a
                // communication exception is rethrown.
                IoCheckPort.IsReachable = wbcIdentification != null;
                return wbcIdentification;
            }
            catch (ControllerCommunicationException)
            {
                IoCheckPort.IsReachable = false;
                throw;
            }
        }

        public WbcControllerIdentification ReadIdentificationSsh()
        {
            OnCommunicationEventOccured(CommunicationEventType.IdentifyingViaSsh);
            using (Communication.UseSsh())
            {
                // Only the CannotConnect reason aborts with SecuredPortsSshException; other
                // not-connected reasons continue and let identification return null.
                if (!Communication.IsSshConnected && Communication.SshNotConnectedReason == Ftp.FtpNotConnectedReason.CannotConnect)
                {
                    SshPort.IsReachable = false;
                    throw new SecuredPortsSshException();
                }

                var wbcIdentification = ReadIdentificationConfigTool(ConfigToolMode.Ssh);
                if (wbcIdentification == null)
                    return null;

                try
                {
                    // A failure to read the IO-Check state does not fail identification; it only
                    // sets CanUnlock to false, which later makes IoCheckUnlocker refuse.
                    ReadIoCheckPortState();
                    IoCheckPort.CanUnlock = true;
                }
                catch (ControllerCommunicationException)
                {
                    IoCheckPort.CanUnlock = false;
                }

                SshPort.IsReachable = true;
                IdentifiedSsh = true;
                return wbcIdentification;
            }
        }

        public void ReadIoCheckPortState()
        {
            try
            {
                using (Communication.UseSsh())
                {
                    // A non-zero exit makes ExecuteConfigTool return null, so Contains throws here
                    // and the catch below turns it into the CouldNotReadIoCheckState exception.
                    IoCheckPort.IsServiceActive = ExecuteConfigTool(
                        "sudo /etc/config-tools/get_iocheckport_config state; {0}",
                        EchoNewLine
                    ).Contains("enabled");

                    _isFirewallEnabled = ExecuteConfigTool(
                        "sudo /etc/config-tools/firewall firewall --is-enabled; {0}",
                        EchoNewLine
                    ).Contains("enabled");

                    // Cleared first so a disabled firewall leaves an empty dictionary, which the
                    // unlock scopes treat as nothing to open.
                    IoCheckPort.FirewallPortEnabled.Clear();
                    if (_isFirewallEnabled)
                    {
                        var lines = SplitLines(ExecuteConfigTool(
                            "sudo /etc/config-tools/firewall firewall --backup; {0}",
                            EchoNewLine
                        ));

                        const string linestart = "firewall-service-iocheck-interface=";
                        // For example "firewall-service-iocheck-interface=on|X1" becomes ["on",
                        // "X1"], giving key X1 with value true; a repeated interface name makes
                        // Add throw, which ends in the same read exception.
                        foreach (var line in lines.Where(x => x.StartsWith(linestart) && x.Contains("|")).Select(x => x.Substring(linestart.Length).Trim().Split('|')))
                        {
                            IoCheckPort.FirewallPortEnabled.Add(line[1], line[0] == "on");
                        }
                    }
                }
            }
            catch
            {
                throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotReadIoCheckState);
            }
        }

        #endregion

        #region configuration commands

        public IDisposable UnlockIoCheckPort()
        {
            return new IoCheckUnlocker(this); //IO-Check unlock
        }

        /// <summary>
        /// Up to three tries with one second between them; each try repeats the whole sequence, and
        /// the third failure rethrows its exception.
        /// </summary>
        private void ConfigureIoCheckInternal(bool unlock)
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    LogMessage(unlock ? Resources.LogViewModel_EntryText_UnlockingIoCheck : Resources.LogViewModel_EntryText_LockingIoCheck);
                    using (Communication.UseSsh())
                    {
                        // IsServiceActive still holds the value read before unlocking, so for a
                        // service that was inactive both the unlock and the later lock switch its
                        // state.
                        if (!IoCheckPort.IsServiceActive)
                        {
                            if (ExecuteConfigTool("sudo /etc/config-tools/config_iocheckport state={0}; echo $?", unlock ? "enabled" : "disabled") == null)
                                throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotSwitchIoCheckService);
                        }

                        var applyChanges = false;
                        // Only interfaces that were off are touched, skipping WAN: unlock turns
                        // them on and lock turns them back off, which restores the state that was
                        // read.
                        foreach (var unlocked in IoCheckPort.FirewallPortEnabled.Where(x => x.Key != "WAN" && !x.Value))
                        {
                            if (ExecuteConfigTool("sudo /etc/config-tools/firewall iocheck --set-if {1} {0}; echo $?", QuoteShellArgument(unlocked.Key), unlock ? "on" : "off") == null)
                                throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotApplyIoCheckFirewall);
                            applyChanges = true;
                        }

                        // The firewall changes are applied only when at least one interface was
                        // set.
                        if (applyChanges && ExecuteConfigTool("sudo /etc/config-tools/firewall iocheck --apply up; echo $?") == null)
                            throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotApplyIoCheckFirewall);
                    }
                    break;
                }
                catch
                {
                    if (attempt >= 2)
                        throw;

                    Thread.Sleep(1000);
                }
            }
        }

        private Uri GetWbmUri(string path, params object[] args)
        {
            path = string.Format(path, args).TrimStart('/');
            return new Uri(string.Format("https://{0}/{1}", Communication.Address, path));
        }

        private HttpWebRequest CreateWbmRequest(string path, params object[] args)
        {
            return WebRequest.Create(GetWbmUri(path, args)) as HttpWebRequest;
        }

        // Controller and Port Identification (by using Software-Communication-over-WBM interface)
        public WbcControllerIdentification ReadIdentificationWbm()
        {
            OnCommunicationEventOccured(CommunicationEventType.IdentifyingViaWbm);

            var wbcIdentification = ReadIdentificationConfigTool(ConfigToolMode.OldWbm);
            if (wbcIdentification != null)
            {
                // A failure here throws out of this method, so IdentifiedWbm and _isOldWbm stay
                // false unless the SSH state was read as well.
                ReadSshPortState();

                _isOldWbm = true;
                IdentifiedWbm = true;
            }
            return wbcIdentification;
        }

        private WbcControllerIdentification ReadIdentificationConfigTool(ConfigToolMode mode)
        {
            // The five type-label values are expected one per line in this order; any other line
            // count means no identification.
            var infos = CallConfigTool(mode, true, "get_typelabel_value", "ORDER", "DESCR", "HWIDX", "MAC", "PSN");
            if (infos != null)
            {
                var split = SplitLines(infos);
                if (split.Length != 5)
                    return null;

                // Fourteen slots; this method fills 0 to 5, 7 to 11 and 13, leaving 6 and 12 null.
                var identInfo = new string[14];

                var orderNumberModel = new OrderNumber(split[0]);
                identInfo[0] = orderNumberModel.NormalizedShort;    // id[0] Order Number
                identInfo[1] = split[1];    // id[1] Device Name
                identInfo[2] = split[2];    // id[2] HWIDX
                identInfo[7] = split[3];    // id[7] MAC address (UID)
                identInfo[13] = split[4];   // id[13] Serial number

                // Single-value calls return null on failure, so these slots may be null while
                // identification still succeeds.
                identInfo[3] = CallConfigTool(mode, false, "get_coupler_details", "firmware-revision");
                identInfo[4] = CallConfigTool(mode, false, "get_coupler_details", "bootloader-version");
                identInfo[5] = CallConfigTool(mode, false, "get_coupler_details", "serial-number");

                identInfo[8] = CallConfigTool(mode, false, "get_actual_eth_config", "X1", "ip-address");
                identInfo[9] = CallConfigTool(mode, false, "get_eth_config", "X1", "ip-address");
                identInfo[10] = CallConfigTool(mode, false, "get_actual_eth_config", "X1", "subnet-mask");
                identInfo[11] = CallConfigTool(mode, false, "get_actual_eth_config", "X1", "default-gateway");

                // parse the runtime support
                var runtimes = (CallConfigTool(mode, false, "get_possible_runtimes") ?? "").Split(' ');
                var runtimeSupport = RuntimeSupport.Unknown;

                if (runtimes.Contains("1"))
                    runtimeSupport |= RuntimeSupport.SupportsCodesys3;
                if (runtimes.Contains("2"))
                    runtimeSupport |= RuntimeSupport.SupportsCodesys2;
                if (runtimes.Contains("3"))
                    runtimeSupport |= RuntimeSupport.SupportsEruntime;

                // parse the active runtimes
                var activeRuntime = CallConfigTool(mode, false, "get_runtime_config", "running-version") ?? "0";
                if (activeRuntime == "1")
                    runtimeSupport |= RuntimeSupport.Codesys3Active;
                else if (activeRuntime == "2")
                    runtimeSupport |= RuntimeSupport.Codesys2Active;
                else if (activeRuntime == "3")
                    runtimeSupport |= RuntimeSupport.EruntimeActive;

                return new WbcControllerIdentification(identInfo, runtimeSupport, IpMode.Unknown);
            }
            return null;
        }

        private string CallConfigTool(ConfigToolMode mode, bool multiline, string tool, params string[] args)
        {
            switch (mode)
            {
                case ConfigToolMode.Ssh:
                    // Over SSH the tool name and arguments are joined into one sudo command line,
                    // and the output goes through the exit-code check in ExecuteConfigTool.
                    return ExecuteConfigTool("sudo /etc/config-tools/{0} {1}; {2}", tool, string.Join(" ", args), multiline ? "echo $?" : EchoNewLine);
                case ConfigToolMode.OldWbm:
                    // Over the web the multiline flag is passed on to the JSON request.
                    return CallConfigToolWbm(tool, args, multiline);
                default:
                    throw new InvalidOperationException("Unknown config tool mode");
            }
        }

        private HttpWebRequest CreateWbmPostRequest(string path, string body)
        {
            var request = CreateWbmRequest(path);
            request.Method = "POST";

            // ContentLength must match the byte count, and ASCII gives one byte per character.
            byte[] bodyBytes = Encoding.ASCII.GetBytes(body);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = bodyBytes.Length;
            // The session cookies are attached both through the container and as an explicit
            // Cookie header for the site root.
            request.CookieContainer = _cookies;
            request.Headers.Add(HttpRequestHeader.Cookie, _cookies.GetCookieHeader(GetWbmUri("/")));

            // The body is written here, before any response is requested, so a connection failure
            // surfaces from this call as a WebException and does not go through GetRequest.
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bodyBytes, 0, bodyBytes.Length);
            }

            return request;
        }

        private string CallConfigToolWbm(string tool, string[] args, bool multiline)
        {
            // WBM 0.1.40 and newer
            var post = string.Format(
                "{{" +
                "\"csrfToken\":{3}," +
                "\"renewSession\":true," +
                "\"aDeviceParams\":{{" +
                "\"0\":{{" +
                "\"name\":\"{0}\"," +
                "\"parameter\":[{1}]," +
                "\"sudo\":true," +
                "\"multiline\":{2}," +
                "\"timeout\":12000," +
                "\"dataId\":0" +
                "}}" +
                "}}" +
                "}}",
                tool,
                string.Join(", ", args.Select(arg => string.Format("\"{0}\"", arg))),
                multiline ? "true" : "false",
                _csrfToken != null ? string.Format("\"{0}\"", _csrfToken) : "false"
            );

            // When the first path gives no response the second is tried with the same body; a null
            // from both means failure.
            var request = CreateWbmPostRequest("/wbm/configtools.php", post);
            var response = GetRequest(request);

            if (response == null)
            {
                // WBM 0.1.41 and above
                request = CreateWbmPostRequest("/wbm/php/parameter/configtools.php", post);
                response = GetRequest(request);
            }

            if (response != null)
            {
                var responseJson = JsonConvert.DeserializeObject<ConfigToolJson>(response);
                if (responseJson != null && responseJson.aDeviceResponse != null && responseJson.aDeviceResponse.Count > 0)
                {
                    // Only the first device response is read, and its resultString may itself be
                    // null.
                    return responseJson.aDeviceResponse[0].resultString;
                }
            }

            return null;
        }

        /// <summary>
        /// Asks for credentials until the login succeeds or the handler returns null. On status 20
        /// the stored credentials are invalidated and cleared as known-good before asking again;
        /// any other answer fails the login.
        /// </summary>
        private bool LoginWbm()
        {
            var credentials = _login.GetCredentials(CredentialType.Standard, Communication.Address, LoginType.Wbm);

            while (credentials != null) // exit branch: credentials == null
            {
                // The login endpoints are tried in the same order as the config tool endpoints.
                var request = CreateWbmPostRequest("/wbm/login.php", JsonConvert.SerializeObject(new { username = credentials.User, password = credentials.Password }));
                var response = GetRequest(request);

                if (response == null)
                {
                    request = CreateWbmPostRequest("/wbm/php/authentication/login.php", JsonConvert.SerializeObject(new { username = credentials.User, password = credentials.Password }));
                    response = GetRequest(request);
                }

                if (response != null)
                {
                    var loginJson = JsonConvert.DeserializeObject<LoginJson>(response);
                    if (loginJson != null)
                    {
                        if (loginJson.status == 0) // no error
                        {
                            // The token is stored for later CallConfigToolWbm requests; the
                            // session cookies were already kept by GetRequest.
                            _csrfToken = loginJson.csrfToken;
                            return true;
                        }
                        else if (loginJson.status == 20)
                        {
                            // login failed
                            _login.Invalidate(CredentialType.Standard);
                            _login.SetKnownGood(CredentialType.Standard, Communication.Address, null);
                            credentials = _login.GetCredentials(CredentialType.Standard, Communication.Address, LoginType.Wbm);
                            if (credentials == null)
                                return false;
                            continue;
                        }
                    }

                    // Any other answer is a failed login.
                    break;
                }
                else
                {
                    // No response from either endpoint returns false without clearing the session.
                    return false;
                }
            }

            // Reached when the first credential request returned null or after an unexpected
            // answer; either way the session is cleared.
            ResetLogin();
            return false;
        }

        private string GetRequest(HttpWebRequest request)
        {
            // Also limits how long GetResponse waits.
            request.Timeout = DefaultTimeout;

            try
            {
                var response = request.GetResponse() as HttpWebResponse;
                // Cookies from every response are merged into the shared container, which is how
                // the login session reaches later requests.
                _cookies.Add(response.Cookies);

                using (var stream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (WebException)
            {
                // HttpWebRequest also throws WebException on HTTP error statuses, so those become
                // null here as well.
                return null;
            }
        }

        public IDisposable UnlockSsh()
        {

            return new SshUnlocker(this); //SSH unlock
        }

        /// <summary>
        /// The login and every read in this method share one web session, which the finally block
        /// always drops again.
        /// </summary>
        public void ReadSshPortState()
        {
            try
            {
                if (!LoginWbm())
                    throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotReadSshState);

                // A null result throws inside the try and ends up as the CouldNotReadSshState
                // exception.
                SshPort.IsServiceActive = CallConfigToolWbm("get_ssh_config", new[] { "state" }, true).Contains("enabled");

                _isFirewallEnabled = CallConfigToolWbm("firewall", new[] { "firewall", "--is-enabled" }, true).Contains("enabled");

                SshPort.FirewallPortEnabled.Clear();
                if (_isFirewallEnabled)
                {
                    var lines = SplitLines(CallConfigToolWbm("firewall", new[] { "firewall", "--backup" }, true));

                    const string linestart = "firewall-service-ssh-interface=";
                    // Parsed like the IO-Check lines, with the SSH prefix instead; for example
                    // "off|X2" adds X2 as false.
                    foreach (var line in lines.Where(x => x.StartsWith(linestart) && x.Contains("|")).Select(x => x.Substring(linestart.Length).Trim().Split('|')))
                    {
                        SshPort.FirewallPortEnabled.Add(line[1], line[0] == "on");
                    }
                }
            }
            catch
            {
                throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotReadSshState);
            }
            finally
            {
                ResetLogin();
            }
        }

        /// <summary>
        /// Each attempt logs in anew; only connection-level WebExceptions are retried, up to four
        /// attempts in all, and the session is cleared when the method ends either way.
        /// </summary>
        private void ConfigureSshInternal(bool unlock)
        {
            LogMessage(unlock ? Resources.LogViewModel_EntryText_UnlockingSsh : Resources.LogViewModel_EntryText_LockingSsh);

            try
            {
                var attempt = 0;

                do
                {
                    try
                    {
                        if (!LoginWbm())
                            throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotSwitchSshService);

                        if (!SshPort.IsServiceActive)
                        {
                            // As with IO-Check, the service switch runs only when the service was
                            // read as inactive.
                            if (CallConfigToolWbm("config_ssh", new[] { string.Format("state={0}", unlock ? "enabled" : "disabled") }, false) == null)
                                throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotSwitchSshService);
                        }

                        var applyChanges = false;
                        foreach (var unlocked in SshPort.FirewallPortEnabled.Where(x => x.Key != "WAN" && !x.Value))
                        {
                            if (CallConfigToolWbm("firewall", new[] { "ssh", "--set-if", unlock ? "on" : "off", unlocked.Key }, false) == null)
                                throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotApplySshFirewall);
                            applyChanges = true;
                        }

                        if (applyChanges && CallConfigToolWbm("firewall", new[] { "ssh", "--apply", "up" }, false) == null)
                            throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotApplySshFirewall);

                        // Recorded only after every step succeeded.
                        SshPort.IsTemporarilyUnlocked = unlock;
                        return;
                    }
                    catch (WebException ex)
                    {
                        // WebExceptions reaching this point come from CreateWbmPostRequest,
                        // because GetRequest turns response failures into null.
                        if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure)
                            attempt++;
                        else
                            throw;
                    }
                } while (attempt < 4);

                // Reached only after four retried connection failures.
                throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CouldNotSwitchSshService);
            }
            finally
            {
                ResetLogin();
            }
        }
        #endregion

        #region communication helper
        private IControllerCommunication Communication { get; set; }

        /// <summary>
        /// Executes a config tool command over SSH.
        /// </summary>
        /// <param name="command">Command format</param>
        /// <param name="args">Arguments for the format</param>
        /// <remarks>The command should use <see cref="EchoNewLine"/> as newline</remarks>
        private string ExecuteConfigTool(int timeoutMs, string command, params object[] args)
        {
            var cmd = string.Format(command, args);
            string remaining;
            // GetExitCode returns null both for a missing or unparsable exit code and for a
            // non-zero one, and null compared with 0 counts as unequal, so all of those return
            // null.
            if (GetExitCode(ExecuteSshCommandRedirect(cmd, timeoutMs), out remaining) != 0)
                return null;

            return remaining;
        }

        private string ExecuteConfigTool(string command, params object[] args)
        {
            return ExecuteConfigTool(DefaultTimeout, command, args);
        }

        private static string QuoteShellArgument(string value)
        {
            // Wraps in single quotes and replaces each inner quote with '\'' so the shell reads
            // the value literally; "it's" becomes 'it'\''s' and null becomes ''.
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Treats the last non-empty line as the exit code; for "enabled\n0" it returns 0 with
        /// remaining "enabled", and for output that is only "0" remaining becomes "".
        /// </summary>
        private static int? GetExitCode(string lines, out string remaining)
        {
            remaining = null;
            if (lines == null)
                return null;

            var split = SplitLines(lines);
            if (split.Length == 0)
                return null;

            remaining = string.Join(Environment.NewLine, split);

            int exitCode;
            // A non-numeric or non-zero last line returns null, with remaining left as the whole
            // output joined back together.
            if (!int.TryParse(split.Last(), out exitCode) || exitCode != 0)
                return null;

            if (split.Length > 1)
            {
                remaining = string.Join(Environment.NewLine, split.Take(split.Length - 1));
            }
            else if (split.Length == 1)
            {
                remaining = "";
            }

            return exitCode;
        }
        
        /// <summary>
        /// Two kinds of SSH exception are passed back as output text; that text then goes through
        /// GetExitCode like normal output, so it counts as success only if its last line is 0.
        /// </summary>
        private string ExecuteSshCommandRedirect(string command, int timeout)
        {
            try
            {
                return Communication.ExecuteSecureShellCommand(command, timeout);
            }
            catch (SFTPException ex)
            {
                if (ex.Message.Contains("ambiguous redirect"))
                {
                    return ex.Message;
                }
                else if (ex.ReplyCode == -1 /* Client timeout */)
                {
                    return ex.Message;
                }
                throw;
            }
        }

        public event EventHandler<MessageEventArgs> LogMessageReceived;
        protected void LogMessage(string text, params object[] args)
        {
            // The text is always passed through string.Format, so a call without args still treats
            // braces in it as format items.
            if (LogMessageReceived != null)
                LogMessageReceived(this, new MessageEventArgs(string.Format(text, args)));
        }

        private static string[] SplitLines(string input)
        {
            if (input == null)
                return new string[0];
            // Splitting on both characters and dropping empty entries means Windows and Unix line
            // endings give the same lines, and blank lines disappear.
            return input.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }
        #endregion

        #region event handler
        public event EventHandler<CommunicationEventOccuredEventArgs> CommunicationEventOccured;
        protected void OnCommunicationEventOccured(CommunicationEventType type)
        {
            if (CommunicationEventOccured != null)
                CommunicationEventOccured(this, new CommunicationEventOccuredEventArgs { Type = type, Source = Communication });
        }
        #endregion

        /// <summary>
        /// Ssh runs config tools as shell commands; OldWbm posts them as JSON to the web pages.
        /// </summary>
        private enum ConfigToolMode
        {
            Ssh,
            OldWbm
        }
    }

    /// <summary>
    /// Signals an ssh connection exception.
    /// </summary>
    public class SecuredPortsSshException : ControllerCommunicationException
    {
        /// <summary>
        /// Thrown by ReadIdentificationSsh when the SSH connection cannot be made at all.
        /// </summary>
        public SecuredPortsSshException()
            : base("Cannot connect SSH")
        {
        }
    }
}
