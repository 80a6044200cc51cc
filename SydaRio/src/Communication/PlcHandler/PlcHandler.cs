/*
 * Wraps a PlcHandlerNet Plc connection to a controller over Ethernet or serial. The constructor
 * only picks an embedded ini template by connection type and runtime. Connect fills that template
 * with the address and credentials, writes it to a temporary file and builds a fresh Plc from it.
 * When a CODESYS 3 runtime rejects the credentials, it retries with new ones from the settings'
 * login handler. Every other member forwards to that Plc, so Connect must run first; file and
 * directory calls pass paths through SanitizePath to turn forward slashes into backslashes.
 */
using PlcHandlerNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using SydaRio.Data;

namespace SydaRio.Communication.PlcHandler
{
    public class PlcHandler : IPlcHandler, IDisposable
    {
        /// <summary>
        /// Null until Connect runs; each Connect attempt disposes the previous instance and
        /// replaces it.
        /// </summary>
        private Plc _plc;

        private readonly string _iniLoadPath;
        private readonly string _address;
        private readonly bool _isCodesys3Runtime;

        public PlcHandler(string address, ControllerConnectionType type, bool codesys3Runtime = false)
        {
            if (type == ControllerConnectionType.Ethernet)
            {
                // Ethernet has two templates, chosen by whether the controller runs a CODESYS 3
                // runtime, while serial has one for both. Any other connection type leaves
                // _iniLoadPath null, so loading the resource in Connect fails.
                _iniLoadPath = codesys3Runtime ? "SydaRio.Resources.EthernetRuntime3PlcHandler.ini" : "SydaRio.Resources.EthernetPlcHandler.ini";
            }
            else if (type == ControllerConnectionType.Serial)
            {
                _iniLoadPath = "SydaRio.Resources.SerialPlcHandler.ini";
            }

            _address = address;
            _isCodesys3Runtime = codesys3Runtime;
        }

        /// <summary>
        /// Reset to false at the start of every Connect. It is set only after a failed connect to a
        /// non-CODESYS 3 target whose address does not begin with "COM".
        /// </summary>
        public bool HasPossiblePortAuthenticationError { get; private set; }

        public Version Version
        {
            // Reads straight from _plc, so this and IsConnected throw NullReferenceException until
            // Connect has created it.
            get { return _plc.Version; }
        }

        public bool IsConnected
        {
            get { return _plc.IsConnected; }
        }

        public Error Connect(CommunicationSettings settings)
        {
            // One temporary file serves every attempt; each attempt overwrites it, and the finally
            // block deletes it however Connect exits.
            var path = Path.GetTempFileName();
            try
            {
                HasPossiblePortAuthenticationError = false;
                Credentials credentials = null;
                if (_isCodesys3Runtime)
                {
                    credentials = settings.LoginHandler.GetCredentials(SydaRio.Data.CredentialType.Standard, _address,
                        LoginType.Plc);
                }
                // Without CODESYS 3 the condition is always true and the body returns on its first
                // pass. With CODESYS 3 it loops while the login handler still returns credentials;
                // a null answer ends the loop with ErrorCommunication.
                while (!_isCodesys3Runtime || credentials != null)
                {
                    using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(_iniLoadPath)))
                    {
                        var iniText = reader.ReadToEnd();
                        var user = "";
                        // Without credentials, the {user} and {password} placeholders become empty
                        // strings.
                        var password = "";

                        if (credentials != null)
                        {
                            user = credentials.User;
                            password = credentials.Password;
                        }

                        var replacements = new Dictionary<string, string>
                        {
                            {"address", _address},
                            {"user", user},
                            {"password", password}
                        };

                        foreach (var rep in replacements)
                        {
                            // Each "{key}" placeholder in the template is replaced; for example,
                            // "{address}" becomes the address given to the constructor, such as
                            // "COM1" or an IP address.
                            iniText = iniText.Replace("{" + rep.Key + "}", rep.Value);
                        }

                        File.WriteAllText(path, iniText);
                    }

                    // protect from double creation: if we already have a _plc handler, delete the old one: it's not valid anymore
                    // with the new credentials !
                    if (_plc != null)
                    {
                        _plc.Dispose();
                    }
                    // The Plc is created before the result is known, so after a failed connect
                    // _plc still holds this attempt's instance.
                    _plc = new Plc(path);
                    var result = _plc.Connect();
                    // Try to log in again with new user/password!
                    if (result == Error.ErrorAuthenticationFailed && _isCodesys3Runtime)
                    {
                        // The rejected credentials are invalidated and the stored known-good entry
                        // for this address is cleared before asking again, so the next pass works
                        // with whatever the handler now returns.
                        settings.LoginHandler.Invalidate(SydaRio.Data.CredentialType.Standard);
                        settings.LoginHandler.SetKnownGood(SydaRio.Data.CredentialType.Standard, _address, null);
                        credentials = settings.LoginHandler.GetCredentials(SydaRio.Data.CredentialType.Standard, _address,
                            LoginType.Plc);
                        continue;
                    }
                    if (result == Error.Ok)
                    {
                        // credentials is null here when no CODESYS 3 runtime is used, so null is
                        // recorded as known good.
                        settings.LoginHandler.SetKnownGood(SydaRio.Data.CredentialType.Standard, _address, credentials);
                    }
                    else if (result == Error.ErrorAuthenticationFailed || result == Error.ErrorCommunication)  
                    {                        
                        // if we are connecting to a legacy controller and expose PLCHandler over a COM port, we can get:
                        // "Login not possible!": "Connection not possible! Port Authentication is active. 
                        // Please log into PLCHandler first."
                        if (!_isCodesys3Runtime && !_address.StartsWith("COM"))
                        {
                            HasPossiblePortAuthenticationError = true;
                        }
                    }

                    return result;
                }

                return Error.ErrorCommunication;
            }
            finally
            {
                File.Delete(path);
            }
        }

        public Error GetStatus()
        {
            return _plc.GetStatus();
        }

        public bool IsApplicationRunning()
        {
            return _plc.IsApplicationRunning();
        }

        public string ExecuteBrowserCommand(string command)
        {
            return _plc.ExecuteBrowserCommand(command);
        }

        public Error ExecuteBrowserCommandNoResponse(string command)
        {
            return _plc.ExecuteBrowserCommandNoResponse(command);
        }

        public Error ExecuteBrowserCommand(string command, out string response)
        {
            return _plc.ExecuteBrowserCommand(command, out response);
        }

        public LoginState ExecuteLogin(string user, string password)
        {
            return _plc.ExecuteLogin(user, password);
        }

        public Error ExecuteLogout()
        {
            return _plc.ExecuteLogout();
        }

        public Error SendCommand(PlcCommand command)
        {
            return _plc.SendCommand(command);
        }

        public Error UploadFile(string sourceFilePath, string targetFileName)
        {
            return _plc.UploadFile(sourceFilePath, SanitizePath(targetFileName));
        }

        public Error DownloadFile(string sourceFilePath, string targetFileName)
        {
            return _plc.DownloadFile(SanitizePath(sourceFilePath), targetFileName);
        }

        public Error DeleteFile(string filename)
        {
            return _plc.DeleteFileW(SanitizePath(filename));
        }

        public bool DirectoryExists(string targetDirectory)
        {
            // Existence is judged by whether listing the directory succeeds; the entries read into
            // the throwaway list are ignored.
            return _plc.ReadDirectory(new List<PlcDirEntry>(), SanitizePath(targetDirectory)) == Error.Ok;
        }

        public Error CreateDirectory(string newDirectoryName)
        {
            // Builds its own syscall path instead of using SanitizePath, so slashes are converted
            // but a trailing colon gets no backslash. Only the exact reply "OK" counts as success.
            var createResponse = _plc.ExecuteBrowserCommand("syscall SysDirCreate " + newDirectoryName.Replace("/", "\\"));
            return (createResponse == "OK") ? Error.Ok : Error.ErrorGeneral;
        }

        public Error DeleteDirectory(string targetDirectoryPath)
        {
            return _plc.DeleteDirectory(SanitizePath(targetDirectoryPath));
        }

        /// <summary>
        /// Gets files and directories in a certain directory.
        /// </summary>
        /// <param name="dir">The directory to query</param>
        /// <returns>List of <see cref="RemoteDeviceDirEntry"/></returns>
        public IEnumerable<RemoteDeviceDirEntry> GetDirectoryContents(string dir)
        {
            var entries = new List<PlcDirEntry>();
            if (_plc.ReadDirectory(entries, SanitizePath(dir)) != Error.Ok)
            {
                // Null, not an empty sequence, signals that the listing failed.
                return null;
            }

            var retval = new List<RemoteDeviceDirEntry>();
            foreach (var entry in entries)
            {
                // Each entry gets the local time of the listing as its timestamp; only the name
                // and directory flag come from the controller.
                var newEntry = new RemoteDeviceDirEntry(entry.Name, DateTime.Now)
                {
                    IsDirectory = entry.IsDirectory
                };
                retval.Add(newEntry);
            }
            // The "." and ".." entries are dropped; the filter is deferred until the caller
            // enumerates the result.
            return retval.Where(x => x.Name != "." && x.Name != "..");
        }

        /// <summary>
        /// Modifies paths so they always use Windows file path separator MicroSoft ™.
        /// </summary>
        /// <param name="path">The path which will be modified.</param>
        /// <returns>A path which only uses Windows file path separator MicroSoft ™.</returns>
        private static string SanitizePath(string path)
        {
            path = path.Replace("/", "\\");
            // A bare drive such as "C:" gets a backslash, giving the root "C:\"; "C:/data" becomes
            // "C:\data" and gains no trailing separator.
            if (path.EndsWith(":"))
            {
                path += "\\";
            }
            return path;
        }

        protected IEnumerable<RemoteDeviceDirEntry> GetDirectoryContentsInternal(string dir)
        {
            return null;
        }

        /// <summary>
        /// Does nothing if Connect never created a Plc.
        /// </summary>
        public void Dispose()
        {
            _plc?.Dispose();
        }
    }
}
