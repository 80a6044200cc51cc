using System;
using System.Reflection;
using Microsoft.Win32;
using SydaRio.Remoting;
using SydaRio.Remoting.Interface;
using Xunit;

namespace SydaRio.Tests
{
    public class RemotingTests
    {
        /// <summary>
        /// A client reaches the instance over IPC where InstanceManager serves it (its registry
        /// part, Windows only, is left out): it reads the state and the log lines, an end state
        /// shows full progress, and its cancel reaches the running workflow.
        /// </summary>
        [Fact]
        public void ClientReadsStateAndLogAndCancels()
        {
            var id = Guid.NewGuid().ToString("B");
            typeof(InstanceManager).GetProperty(nameof(InstanceManager.Identifier)).SetValue(null, id);
            var server = typeof(InstanceManager).GetMethod("StartServer", BindingFlags.NonPublic | BindingFlags.Static);
            var stop = typeof(InstanceManager).GetMethod("StopServer", BindingFlags.NonPublic | BindingFlags.Static);
            server.Invoke(null, null);
            try
            {
                var instance = InstanceManager.Instance;
                var cancelled = false;
                instance.CancelAction = () => cancelled = true;
                instance.State = State.Active;
                instance.AddLogEntry("Connecting");
                instance.AddLogEntry("Uploading");

                var client = (ISydaRioInstance)Activator.GetObject(typeof(ISydaRioInstance), $"ipc://SydaRio.Remoting.{id}/RemotingInstance");
                Assert.Equal(id, client.Identifier);
                Assert.Equal(State.Active, client.State);
                Assert.Equal(2, client.LogEntryCount);
                Assert.Equal("Uploading", client.GetLogEntry(1));
                Assert.Null(client.GetLogEntry(2));

                Assert.True(client.Cancel());
                Assert.True(cancelled);

                instance.Progress = 40;
                instance.State = State.Failed;
                Assert.Equal(100, client.Progress);
            }
            finally
            {
                stop.Invoke(null, null);
            }
        }

        /// <summary>
        /// An instance started with the identifier of another running instance serves nothing and
        /// ends without error, leaving the other instance's registry value for its clients (Mono
        /// keeps the registry in a folder of its own).
        /// </summary>
        [Fact]
        public void AnInstanceWhoseIdentifierIsTakenEndsAndLeavesTheOwnersValue()
        {
            var id = Guid.NewGuid().ToString("B");
            using (var parent = Registry.CurrentUser.CreateSubKey(InstanceManager.BaseRegistryKey))
            using (var child = parent.CreateSubKey(InstanceManager.RemotingSubKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile))
                child.SetValue(id, 1);
            // a process of its own: its identifier from /remoteid=, no server of an earlier test
            typeof(InstanceManager).GetProperty(nameof(InstanceManager.Identifier)).SetValue(null, id);
            typeof(InstanceManager).GetField("_channel", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            try
            {
                InstanceManager.Register();
                InstanceManager.Unregister();
                using (var child = Registry.CurrentUser.OpenSubKey(InstanceManager.BaseRegistryKey + "\\" + InstanceManager.RemotingSubKey))
                    Assert.Contains(id, child.GetValueNames());
            }
            finally
            {
                using (var child = Registry.CurrentUser.OpenSubKey(InstanceManager.BaseRegistryKey + "\\" + InstanceManager.RemotingSubKey, true))
                    child.DeleteValue(id, false);
            }
        }
    }
}
