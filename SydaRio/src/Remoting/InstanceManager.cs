using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

using Microsoft.Win32;

namespace SydaRio.Remoting
{
    /// <summary>
    /// Remoting management for IPC.
    /// </summary>
    static class InstanceManager
    {
        #region constants
        /// <summary>
        /// The application's base registry key below HKEY_CURRENT_USER.
        /// </summary>
        public static readonly string BaseRegistryKey = "Software\\OBLERIO Software\\SydaRio";

        /// <summary>
        /// The registry sub key holding the registered instance identifiers.
        /// </summary>
        public static readonly string RemotingSubKey = "Remoting";

        private static readonly string CombinedKey = Path.Combine(BaseRegistryKey, RemotingSubKey);
        private static readonly string RemoteIdArgument = "/remoteid=";
        #endregion

        #region private variables
        /// <summary>
        /// Returned by Instance before a server starts, so callers never get null; its identifier
        /// is null.
        /// </summary>
        private static readonly SydaRioInstance _emptyInstance = new SydaRioInstance(null);
        private static IpcChannel _channel;
        private static SydaRioInstance _instance;
        #endregion

        #region public properties
        /// <summary>
        /// The instance's identifier.
        /// </summary>
        public static string Identifier { get; private set; }
        #endregion

        #region public methods
        /// <summary>
        /// Registers and, if necessary, creates unique identifier.
        /// </summary>
        public static void Register()
        {
            // An identifier passed as "/remoteid=..." is taken verbatim; the prefix match is
            // case-sensitive.
            var arg = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith(RemoteIdArgument));
            if (arg != null)
            {
                Identifier = arg.Substring(RemoteIdArgument.Length);
            }

            // The Remoting key is volatile, so its identifiers vanish when the registry hive is
            // unloaded, such as at logoff.
            using (var parent = Registry.CurrentUser.CreateSubKey(BaseRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            using (var child = parent.CreateSubKey(RemotingSubKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile))
            {
                var knownIds = child.GetValueNames();
                // An empty "/remoteid=" value counts as absent and a new braced GUID is generated.
                if (string.IsNullOrEmpty(Identifier))
                {
                    Identifier = Guid.NewGuid().ToString("B");
                }

                // If the identifier is already listed, another instance owns it, so this one
                // returns without a server and Instance stays the empty object.
                if (knownIds.Contains(Identifier))
                {
                    return;
                }

                child.SetValue(Identifier, 1);
            }

            // The server starts only after the identifier has been recorded, so a registered value
            // exists before its channel does.
            StartServer();
        }

        /// <summary>
        /// The current remoting instance.
        /// </summary>
        public static SydaRioInstance Instance => _instance ?? _emptyInstance;

        /// <summary>
        /// Unregisters the current instance identifier.
        /// </summary>
        public static void Unregister()
        {
            // Nothing was registered, or Register returned early because another instance owns
            // the identifier, so there is no value of this instance to delete or server to stop.
            if (string.IsNullOrEmpty(Identifier) || _channel == null)
            {
                return;
            }

            using (var key = Registry.CurrentUser.OpenSubKey(CombinedKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // Passing false makes a missing value no error.
                key.DeleteValue(Identifier, false);
            }

            StopServer();
        }
        #endregion

        #region private methods
        private static void StartServer()
        {
            // The port name embeds the identifier, so clients can derive the channel from the
            // registry value name.
            _channel = new IpcChannel($"SydaRio.Remoting.{Identifier}");
            ChannelServices.RegisterChannel(_channel, false);
            _instance = new SydaRioInstance(Identifier);
            // Clients reach the object at the URI "RemotingInstance" on that channel.
            RemotingServices.Marshal(_instance, "RemotingInstance");
        }

        private static void StopServer()
        {
            ChannelServices.UnregisterChannel(_channel);
            RemotingServices.Disconnect(_instance);
        }
        #endregion
    }
}
