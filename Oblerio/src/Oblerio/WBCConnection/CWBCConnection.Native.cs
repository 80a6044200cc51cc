// ReSharper disable All
#pragma warning disable 1591

namespace Oblerio.WBCConnection
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Threading;

    // Oblerio.WBCConnection.CWBCConnection: the members that reach the native half.
    public partial class CWBCConnection
    {
        private void Init(string sType, string sSettings, ushort usCommTimeout, ushort usRestartTimeout, ushort usConnectRetries)
        {
            this.CheckType(sType);
            this.CheckSettings(sSettings);
            this.m_SyncMutex = new Mutex();
            // The transport starts closed; Open opens it.
            this.m_ConnectionPtr = new OBLERIO.CConnectionBase(sType, sSettings, usCommTimeout, usRestartTimeout, usConnectRetries);
            this.m_ServicePtr = new CServiceBase(this.m_ConnectionPtr);
        }

        private void EnableLogging()
        {
        }

        public virtual bool Open()
        {
            bool result = this.m_ConnectionPtr.Open();
            if (!result)
            {
                this.SetLastError(this.m_ConnectionPtr.LastError);
            }
            return result;
        }

        public virtual bool Close()
        {
            return this.m_ConnectionPtr.Close();
        }

        public virtual bool IsOpen()
        {
            return this.m_ConnectionPtr.IsOpen();
        }

        /// <summary>
        /// Asks the coupler (position 0) for a sign of life.
        /// </summary>
        private bool CheckConnection()
        {
            return this.m_ServicePtr.Request(0, "PING") != null;
        }

        private void SetLastError(uint dwError)
        {
            m_dwLastError = dwError;
        }

        /// <summary>
        /// Asks the controller at an address (nMode 0) or host name (nMode 1) for its
        /// identification; with a MAC filter, its MAC address must start with the filter.
        /// </summary>
        public static bool Ping(string sAddress, string sMacFilter, int nMode)
        {
            try
            {
                string address = nMode == 1 ? Dns.GetHostAddresses(sAddress).First().ToString() : sAddress;
                using (OBLERIO.CConnectionBase connection = new OBLERIO.CConnectionBase("TCPIP", address, 2, 0, 0))
                {
                    string[] ident = connection.Open() ? new CServiceBase(connection).Request(0, "IDENT") : null;
                    Func<string, string> bare = s => s.Replace(":", "").Replace("-", "").ToUpperInvariant();
                    return ident != null && bare(ident[7]).StartsWith(bare(sMacFilter ?? ""));
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ReleaseNative()
        {
            if (this.m_ConnectionPtr != null)
            {
                this.m_ConnectionPtr.Dispose();
            }
            this.m_ConnectionPtr = null;
            this.m_ServicePtr = null;
        }
    }
}
