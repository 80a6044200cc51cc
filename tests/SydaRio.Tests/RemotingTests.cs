using System;
using System.Reflection;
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
    }
}
