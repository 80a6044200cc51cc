/*
 * Switches PLC authentication on or off on a controller and reads its state, choosing the route
 * from the controller's identification. Pfc controllers with the Codesys 2 runtime active are
 * handled by shell commands over SSH, followed by a runtime restart. Other non-Pfc controllers are
 * handled by posting a form to their web pages, followed by a reboot only in the Thor case. On the
 * web route the security page is read first to learn both checkbox states, then the form is
 * posted, with retries across credentials and alternative script names. Credentials come from the
 * login handler, which is told which ones failed.
 */
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using SydaRio.Data;
using System.IO;
using System.Net;
using HtmlAgilityPack;
using System.Threading;
using static SydaRio.Communication.WBCComm;

namespace SydaRio.Communication
{
    public class PingEntry
    {
        public Ping Ping { get; set; }
        public IPAddress Address { get; set; }
        public IPStatus Status { get; set; }
        public string Comment { get; set; }
    }

    class PortAuthenticationHandler: IDisposable
    {
        ILoginHandler _login;
        IControllerCommunication _comm;
        IControllerInformation _info;
        /// <summary>
        /// Set by the last successful read of the security page, or for the PLC flag also by
        /// CheckPfc, and reused by the next post and by Check.
        /// </summary>
        bool _isSecondaryOptionEnabled;
        bool _isPlcAuthEnabled;

        const string IsisScriptName = "SETPLCSEC";
        const string IsisAlternativeScriptName = "SETPLCAUTH";
        const string ThorScriptName = "SETAUTH";
        const string IsisSecondaryOptionName = "SERWOLOG";
        const string ThorSecondaryOptionName = "WEBAUTH";
        const string IsisGetUrl = "http://{0}/webserv/cplcfg/security.ssi";
        const string ThorGetUrl = "http://{0}/wbm/cplcfg/admin.ssi";

        public PortAuthenticationHandler(ILoginHandler login, IControllerCommunication communication, IControllerInformation information)
        {
            _login = login;
            _comm = communication;
            _info = information;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A Pfc without Codesys 2 active gives false. allowReboot only governs the Pfc runtime
        /// restart and the Thor reboot, which run after a successful change; the Isis route never
        /// reboots.
        /// </summary>
        public bool Disable(bool allowReboot = true)
        {
            if (_info.BaseSeries == BaseSeries.Pfc && _info.Identification != null && _info.Identification.RuntimeSupport.HasFlag(RuntimeSupport.Codesys2Active))
            {
                if (!ChangePfc(false))
                    return false;

                return !allowReboot || RestartPfcRuntime();
            }
            else if (_info.BaseSeries != BaseSeries.Pfc)
            {
                if (_info.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile)
                {
                    if (!ChangeIsisThor(ThorScriptName, ThorSecondaryOptionName, ThorGetUrl, false))
                        return false;

                    return !allowReboot || RebootThor();
                }
                else
                    return ChangeIsisThor(IsisScriptName, IsisSecondaryOptionName, IsisGetUrl, false, IsisAlternativeScriptName);
            }
            else
                return false;
        }

        /// <summary>
        /// Mirrors Disable with the switch set on.
        /// </summary>
        public bool Enable(bool allowReboot = true)
        {
            if (_info.BaseSeries == BaseSeries.Pfc && _info.Identification != null && _info.Identification.RuntimeSupport.HasFlag(RuntimeSupport.Codesys2Active))
            {
                if (!ChangePfc(true))
                    return false;

                return !allowReboot || RestartPfcRuntime();
            }
            else if (_info.BaseSeries != BaseSeries.Pfc)
            {
                if (_info.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile)
                {
                    if (!ChangeIsisThor(ThorScriptName, ThorSecondaryOptionName, ThorGetUrl, true))
                        return false;

                    return !allowReboot || RebootThor();
                }
                else
                    return ChangeIsisThor(IsisScriptName, IsisSecondaryOptionName, IsisGetUrl, true, IsisAlternativeScriptName);
            }
            else
                return false;
        }

        /// <summary>
        /// True means authentication is on, and on a Pfc also that the runtime service reports
        /// enabled. isEnabled is set in finally from the stored flag, so it has a value even when a
        /// read throws, and it keeps an earlier value when no read ran.
        /// </summary>
        public bool Check(out bool isEnabled)
        {
            try
            {
                if (_info.BaseSeries == BaseSeries.Pfc && _info.Identification != null && _info.Identification.RuntimeSupport.HasFlag(RuntimeSupport.Codesys2Active))
                {
                    return CheckPfc();
                }
                else if (_info.BaseSeries != BaseSeries.Pfc)
                {
                    if (_info.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile)
                        return CheckIsisThor(ThorSecondaryOptionName, ThorGetUrl);
                    else
                        return CheckIsisThor(IsisSecondaryOptionName, IsisGetUrl);
                }
                else
                    return false;
            }
            finally
            {
                isEnabled = _isPlcAuthEnabled;
            }
        }

        bool RebootThor()
        {
            return _comm.RestartControllerWbc(TimeSpan.FromSeconds(20));
        }

        bool RebootPfc()
        {
            return _comm.RestartControllerWbc(TimeSpan.FromSeconds(120));
        }

        /// <summary>
        /// Reading the settings first lets the post carry the secondary option's current state back
        /// unchanged.
        /// </summary>
        bool ChangeIsisThor(string scriptName, string secondaryOptionName, string getUrl, bool enabled, params string[] additionalScriptNames)
        {
            if (!GetIsisThorSettings(secondaryOptionName, getUrl))
                return false;

            Func<int, HttpWebRequest> createRequest = version =>
            {
                // For example, with one alternative name, version 0 uses scriptName, version 1
                // uses that name and version 2 yields null, which ends the attempts.
                var thisScriptName = version == 0 ? scriptName : (version <= additionalScriptNames.Length ? additionalScriptNames[version - 1] : null);

                if (thisScriptName == null)
                    return null;

                var request = WebRequest.Create(new Uri($"http://{_comm.Address}/{thisScriptName}")) as HttpWebRequest;

                request.Method = "POST";

                var data = "SUBMIT=SUBMIT";

                if (enabled)
                    data += "&PLCAUTH=ON";

                if (_isSecondaryOptionEnabled)
                    data += $"&{secondaryOptionName}=ON";

                var dataBytes = Encoding.ASCII.GetBytes(data);

                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = dataBytes.Length;
                request.Referer = string.Format(getUrl, _comm.Address);
                request.Headers.Add("Upgrade-Insecure-Requests", "1");
                request.AllowAutoRedirect = false;

                // An unreachable controller ends the tries as a failed request does.
                try
                {
                    using (var stream = request.GetRequestStream())
                        stream.Write(dataBytes, 0, dataBytes.Length);
                }
                catch (WebException)
                {
                    return null;
                }

                return request;
            };

            // Any returned body, even an empty one, counts as success; its content is not
            // examined.
            return GetWithAuthentication(createRequest) != null;
        }

        /// <summary>
        /// Only version 0 builds a request, so a NotFound answer ends the read. The flags change
        /// only when the page parses; otherwise they keep earlier values.
        /// </summary>
        bool GetIsisThorSettings(string secondaryOptionName, string getUrl)
        {
            string url = string.Format(getUrl, _comm.Address);

            Func<int, HttpWebRequest> createRequest = version => version > 0 ? null : WebRequest.Create(url) as HttpWebRequest;

            var content = GetWithAuthentication(createRequest);

            if (content != null && ParseIsisSecurity(content, secondaryOptionName, out var enabled, out var secondaryValue))
            {
                _isSecondaryOptionEnabled = secondaryValue;
                _isPlcAuthEnabled = enabled;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Both outputs start true and stay true when the page has no PLCAUTH input, which is the
        /// failure case. A box counts as checked when it has a CHECKED attribute with any value
        /// other than "unchecked", so a bare CHECKED gives true; a missing secondary input gives
        /// false.
        /// </summary>
        internal static bool ParseIsisSecurity(string input, string secondaryOptionName, out bool plcAuthEnabled, out bool secondaryOptionEnabled)
        {
            plcAuthEnabled = true;
            secondaryOptionEnabled = true;

            var doc = new HtmlDocument();
            doc.LoadHtml(input);

            var secondaryInput = doc.DocumentNode.SelectSingleNode($"//input[@name='{secondaryOptionName}']");
            var plcAuthInput = doc.DocumentNode.SelectSingleNode("//input[@name='PLCAUTH']");

            if (plcAuthInput != null)
            {
                secondaryOptionEnabled = secondaryInput != null && secondaryInput.GetAttributeValue("CHECKED", "unchecked") != "unchecked";
                plcAuthEnabled = plcAuthInput.GetAttributeValue("CHECKED", "unchecked") != "unchecked";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each pass builds the request for the current version, sends it with the current
        /// credentials and returns the body. NotFound moves to the next version with the same
        /// credentials. OK or Found arriving as an error return an empty body. Any other status
        /// marks the credentials as failed, drops this controller's known-good entry and fetches
        /// the next candidate, possibly through a dialog. No response, or running out of versions
        /// or credentials, gives null.
        /// </summary>
        string GetWithAuthentication(Func<int, HttpWebRequest> createRequest)
        {
            var cred = _login.GetCredentials(CredentialType.Standard, _comm.Address, LoginType.Wbm);
            int version = 0;

            while (cred != null)
            {
                var request = createRequest(version);

                if (request == null)
                    return null;

                SetCredentials(request, cred);

                request.Timeout = 15000;                

                try
                {
                    using (var response = (request.GetResponse() as HttpWebResponse).GetResponseStream())
                    using (var reader = new StreamReader(response))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (WebException ex)
                {
                    var response = ex.Response as HttpWebResponse;

                    if (response == null)
                        return null;

                    // The error response is closed at once, so that its connection is free for the
                    // next try.
                    var statusCode = response.StatusCode;
                    response.Close();

                    if (statusCode == HttpStatusCode.OK || statusCode == HttpStatusCode.Found)
                        return "";

                    if (statusCode == HttpStatusCode.NotFound)
                    {
                        version++;
                        continue;
                    }

                    _login.Invalidate(CredentialType.Standard);
                    _login.SetKnownGood(CredentialType.Standard, _comm.Address, null);
                    cred = _login.GetCredentials(CredentialType.Standard, _comm.Address, LoginType.Wbm);

                    if (cred == null)
                        return null;
                }
            }

            return null;
        }

        void SetCredentials(HttpWebRequest request, Credentials credentials)
        {
            request.Credentials = new NetworkCredential(credentials.User, credentials.Password);
            request.PreAuthenticate = true;
        }

        /// <summary>
        /// The appended echo puts the exit status on the last output line, where GetExitCode reads
        /// it.
        /// </summary>
        bool ChangePfc(bool enabled)
        {
            using (_comm.UseSsh())
            {
                var lines = ExecuteSshCommand($"sudo /etc/config-tools/config_runtime authentication={(enabled ? "enabled" : "disabled")}; echo $?", 5000);
                return GetExitCode(lines) == 0;
            }
        }

        bool CheckIsisThor(string secondaryOptionName, string getUrl)
        {
            return GetIsisThorSettings(secondaryOptionName, getUrl) && _isPlcAuthEnabled;
        }

        /// <summary>
        /// The flag is reset first, so a failed read leaves it false. The flag tracks only the
        /// authentication setting, while the return also needs the service state to report enabled.
        /// </summary>
        bool CheckPfc()
        {
            if (_info.BaseSeries != BaseSeries.Pfc)
                return false;

            _isPlcAuthEnabled = false;

            using (_comm.UseSsh())
            {
                var authResult = ExecuteSshCommand("sudo /etc/config-tools/get_runtime_config cfg-version=2 authentication", 5000);

                if (authResult == null || authResult.Contains("disabled"))
                    return false;
                
                if (authResult.Contains("enabled"))
                {
                    _isPlcAuthEnabled = true;
                    var serviceResult = ExecuteSshCommand("sudo /etc/config-tools/get_runtime_config service-state", 5000);
                    return serviceResult != null && serviceResult.Contains("enabled");
                }
            }

            return false;
        }

        /// <summary>
        /// Stops, then starts the runtime, with a two-second pause after each step. If either
        /// step's exit status is not read as zero, the controller is rebooted instead and that
        /// result is returned.
        /// </summary>
        bool RestartPfcRuntime()
        {
            if (_info.BaseSeries != BaseSeries.Pfc)
                return false;

            using (_comm.UseSsh())
            {
                var stopResult = ExecuteSshCommand("sudo /etc/init.d/runtime stop; echo $?", 10000);
                if (GetExitCode(stopResult) != 0)
                    return RebootPfc();

                Thread.Sleep(2000);

                var startResult = ExecuteSshCommand("sudo /etc/init.d/runtime start; echo $?", 15000);
                if (GetExitCode(startResult) != 0)
                    return RebootPfc();

                Thread.Sleep(2000);
                return true;
            }
        }

        /// <summary>
        /// An SFTP error whose message contains "ambiguous redirect", or whose reply code is -1, is
        /// returned as output text for the caller to parse; other SFTP errors propagate.
        /// </summary>
        string ExecuteSshCommand(string command, int timeout)
        {
            try
            {
                return _comm.ExecuteSecureShellCommand(command, timeout);
            }
            catch (SFTPException ex)
            {
                if (ex.Message.Contains("ambiguous redirect"))
                    return ex.Message;
                else if (ex.ReplyCode == -1)
                    return ex.Message;
                else
                    throw;
            }
        }

        /// <summary>
        /// Only the last non-empty line counts: "done\r\n0\r\n" gives 0, while a missing, empty,
        /// non-numeric or non-zero last line gives null.
        /// </summary>
        int? GetExitCode(string lines)
        {
            if (lines == null)
                return null;

            var split = lines.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (split.Length == 0)
                return null;

            if (!int.TryParse(split.Last(), out int code) || code != 0)
                return null;

            return code;
        }
    }
}
