// ReSharper disable All
#pragma warning disable 1591

namespace Oblerio.WBCConnection
{
    using System;
    using System.Runtime.ExceptionServices;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;

    // Oblerio.WBCConnection.CWBCConnection
    public partial class CWBCConnection : IDisposable
    {
        // Fields
        public static uint NO_MODUL = 4294967295U;
        /// <summary>
        /// Guarded by the null check in DisposeManaged, so disposal still completes if no mutex was
        /// ever created.
        /// </summary>
        private Mutex m_SyncMutex;
        private OBLERIO.CConnectionBase m_ConnectionPtr;
        private CServiceBase m_ServicePtr;
        private uint m_nModulePosition;
        private ushort m_usCommunicationTimeout;
        private ushort m_usRestartTimeout;
        private ushort m_usConnectRetries;
        /// <summary>
        /// Being thread-static, one error slot is shared by every instance on a thread, and an
        /// error set on one thread is not seen by GetLastError on another.
        /// </summary>
        [ThreadStatic]
        private static uint m_dwLastError;

        // Constructors
        public unsafe CWBCConnection(string sType, string sSettings, ushort usCommTimeout, ushort usRestartTimeout, ushort usConnectRetries)
        {
            // Position starts at NO_MODUL (uint.MaxValue) so that the first Connect goes through
            // the CheckConnection path rather than the early-return path.
            this.m_ConnectionPtr = null;
            this.m_ServicePtr = null;
            this.m_nModulePosition = NO_MODUL;
            this.m_usCommunicationTimeout = usCommTimeout;
            this.m_usRestartTimeout = usRestartTimeout;
            this.m_usConnectRetries = usConnectRetries;
            Module1.kz();
            // Init receives the same arguments that were just stored in the fields, and
            // EnableLogging runs only after Init has returned.
            this.Init(sType, sSettings, usCommTimeout, usRestartTimeout, usConnectRetries);
            this.EnableLogging();
        }

        // Methods
        private void DisposeManaged()
        {
            // Managed cleanup disposes the mutex first, then falls through to the same native
            // release that the finalizer path uses.
            IDisposable mutex = this.m_SyncMutex;
            if ((mutex != null))
            {
                mutex.Dispose();
            }
            this.ReleaseNative();
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Connect(uint nModulePos)
        {
            bool result;
            // Connecting again to the current position succeeds at once, without calling
            // CheckConnection. For example, with position 3, Connect(3) returns true.
            if (nModulePos == this.m_nModulePosition)
            {
                result = true;
            }
            else
            {
                // A different position is refused while one is held. With position 3, Connect(5)
                // fails and records an error code; Disconnect must run first.
                if (this.m_nModulePosition != NO_MODUL)
                {
                    this.SetLastError(538970315U);
                    result = false;
                }
                else
                {
                    // The position is stored only when CheckConnection succeeds. On failure it is
                    // reset to NO_MODUL so the object stays in the disconnected state.
                    bool bResult = this.CheckConnection();
                    if (bResult)
                    {
                        this.m_nModulePosition = nModulePos;
                    }
                    else
                    {
                        this.SetLastError(539017474U);
                        this.m_nModulePosition = NO_MODUL;
                    }

                    result = bResult;
                }
            }

            return result;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Disconnect()
        {
            // Only the stored position is cleared and the result is always true; Close is a
            // separate step, as Reconnect shows.
            this.m_nModulePosition = NO_MODUL;
            return true;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsConnected(uint nModulePos)
        {
            int result;
            // Both conditions are needed because a disconnected object holds NO_MODUL. Without the
            // second check, IsConnected(NO_MODUL) would report true while disconnected; with it,
            // that call returns false.
            if ((nModulePos == this.ModulePos() && (NO_MODUL != this.ModulePos())))
            {
                result = 1;
            }
            else
            {
                result = 0;
            }

            return result != 0;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Reconnect()
        {
            uint result;
            // The position is read before Disconnect because Disconnect overwrites it with
            // NO_MODUL, which would make the later Connect target nothing.
            uint nModulePos = this.ModulePos();
            // The && chain stops at the first step that returns false, so later steps are skipped.
            // If the saved position is still NO_MODUL when Connect runs, Connect returns true
            // through its equal-position branch without calling CheckConnection.
            if ((this.Disconnect() && this.Close() && this.Open() && this.Connect(nModulePos)))
            {
                result = 1;
            }
            else
            {
                result = 0;
            }

            return result != 0;
        }
        public CServiceBase ServiceHandler()
        {
            return this.m_ServicePtr;
        }
        public virtual uint ModulePos()
        {
            return this.m_nModulePosition;
        }
        public virtual uint GetLastError()
        {
            // Reading clears the slot, so a second call returns 0 unless a new error has been set
            // in between on the same thread.
            uint dwLast = m_dwLastError;
            m_dwLastError = 0U;
            return dwLast;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Ping(string sAddress, string sMacFilter)
        {
            // The third argument chooses the lookup mode: 0 in the address overloads and 1 in the
            // PingByName overloads. The overloads without a filter pass an empty string in its
            // place.
            return Ping(sAddress, sMacFilter, 0);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Ping(string sAddress)
        {
            return Ping(sAddress, "", 0);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool PingByName(string sName, string sMacFilter)
        {
            return Ping(sName, sMacFilter, 1);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool PingByName(string sName)
        {
            return Ping(sName, "", 1);
        }
        private uint SetLastError()
        {
            // This parameterless overload always records ERROR_GENERAL and returns it. The
            // overload taking a code is a separate method.
            m_dwLastError = OBLERIO.CConnectionBase.ERROR_GENERAL;
            return m_dwLastError;
        }
        private void OutputDebugMessage0(string sMessage)
        {
        }
        private void OutputDebugMessage1(string sMessage, int nParam)
        {
        }
        private void OutputDebugMessage2(string sMessage, int nParam0, int nParam1)
        {
        }
        private void CheckType(string sType)
        {
            // The comparison is exact and case-sensitive, so "rs232" or "tcpip" is rejected along
            // with null and empty input.
            if ((string.IsNullOrEmpty(sType) || ((sType != "RS232") && (sType != "TCPIP"))))
            {
                throw new ArgumentException("Type must be TCPIP or RS232");
            }
        }
        private void CheckSettings(string sSettings)
        {
            // An empty string is rejected the same way as null, and both throw
            // ArgumentNullException.
            if (string.IsNullOrEmpty(sSettings))
            {
                throw new ArgumentNullException("sSettings");
            }
        }
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The finalizer path (false) releases only native resources, because managed objects
            // such as the mutex may already have been finalized by then.
            if (disposing)
            {
                this.DisposeManaged();
            }
            else
            {
                this.ReleaseNative();
            }
        }
        public void Dispose()
        {
            // Finalization is suppressed only after Dispose(true) returns, so an exception during
            // cleanup leaves the finalizer able to run ReleaseNative later.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
namespace Oblerio.NodeTerminalInformation75x
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.ExceptionServices;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using Oblerio.WBCConnection;

    // Oblerio.NodeTerminalInformation75x.CModuleInfo
    public class CModuleInfo
    {
        // Fields
        protected List<string> m_vecArticleNumber;
        protected string m_strDescription;
        protected string m_strFirmwareVersion;
        protected string m_strHardwareVersion;
        protected uint m_nSubbusId;
        protected uint m_nInputLength;
        protected uint m_nInputOffset;
        protected uint m_nOutputLength;
        protected uint m_nOutputOffset;

        // Constructors
        public CModuleInfo()
        {
            // The list is created here so that ArticleNumber and AddArticleNumber never see null.
            // The string fields stay null until their setters are called.
            this.m_vecArticleNumber = new List<string>();
        }

        // Methods
        public virtual string ArticleNumber()
        {
            string pszArticleNumber;
            // Only the first entry counts as the article number. An empty list yields an empty
            // string rather than an exception.
            if (this.m_vecArticleNumber.Count != 0)
            {
                pszArticleNumber = this.m_vecArticleNumber[0];
            }
            else
            {
                pszArticleNumber = "";
            }

            return pszArticleNumber;
        }
        public virtual void AddArticleNumber(string val)
        {
            // Entries are appended in call order without checking for duplicates, so the first one
            // added becomes the value that ArticleNumber returns.
            this.m_vecArticleNumber.Add(val);
        }
        public virtual List<string> ArticleNumberList()
        {
            // The live list is returned rather than a copy, so changes a caller makes to it change
            // this object, including what ArticleNumber returns.
            return this.m_vecArticleNumber;
        }
        public virtual void Description(string val)
        {
            this.m_strDescription = val;
        }
        public virtual string Description()
        {
            return this.m_strDescription;
        }
        public virtual void FirmwareVersion(string val)
        {
            this.m_strFirmwareVersion = val;
        }
        public virtual string FirmwareVersion()
        {
            return this.m_strFirmwareVersion;
        }
        public virtual void HardwareVersion(string val)
        {
            this.m_strHardwareVersion = val;
        }
        public virtual string HardwareVersion()
        {
            return this.m_strHardwareVersion;
        }
        public virtual void SubbusId(uint val)
        {
            this.m_nSubbusId = val;
        }
        public virtual uint SubbusId()
        {
            return this.m_nSubbusId;
        }
        public virtual void InputLength(uint val)
        {
            this.m_nInputLength = val;
        }
        public virtual uint InputLength()
        {
            return this.m_nInputLength;
        }
        public virtual void InputOffset(uint val)
        {
            this.m_nInputOffset = val;
        }
        public virtual uint InputOffset()
        {
            return this.m_nInputOffset;
        }
        public virtual void OutputLength(uint val)
        {
            this.m_nOutputLength = val;
        }
        public virtual uint OutputLength()
        {
            return this.m_nOutputLength;
        }
        public virtual void OutputOffset(uint val)
        {
            this.m_nOutputOffset = val;
        }
        public virtual uint OutputOffset()
        {
            return this.m_nOutputOffset;
        }
    }

    // Oblerio.NodeTerminalInformation75x.CCouplerInfo
    public class CCouplerInfo : CModuleInfo
    {
        // Fields
        protected string m_strFirmwareloaderVersion;
        /// <summary>
        /// Unlike the base class members, these getter and setter pairs are not virtual, so
        /// subclasses cannot override them.
        /// </summary>
        protected string m_strFirmwareloaderIndex;
        protected uint m_nHardwareSwitchValue;
        protected uint m_nFreeInputLength;
        protected uint m_nFreeOutputLength;

        // Constructors
        public CCouplerInfo()
        {
        }

        // Methods
        public void FirmwareloaderVersion(string val)
        {
            this.m_strFirmwareloaderVersion = val;
        }
        public string FirmwareloaderVersion()
        {
            return this.m_strFirmwareloaderVersion;
        }
        public void FirmwareloaderIndex(string val)
        {
            this.m_strFirmwareloaderIndex = val;
        }
        public string FirmwareloaderIndex()
        {
            return this.m_strFirmwareloaderIndex;
        }
        public void HardwareSwitchValue(uint val)
        {
            this.m_nHardwareSwitchValue = val;
        }
        public uint HardwareSwitchValue()
        {
            return this.m_nHardwareSwitchValue;
        }
        public void FreeInputLength(uint val)
        {
            this.m_nFreeInputLength = val;
        }
        public uint FreeInputLength()
        {
            return this.m_nFreeInputLength;
        }
        public void FreeOutputLength(uint val)
        {
            this.m_nFreeOutputLength = val;
        }
        public uint FreeOutputLength()
        {
            return this.m_nFreeOutputLength;
        }
    }

    // Oblerio.NodeTerminalInformation75x.CTerminalInfo
    public class CTerminalInfo : CModuleInfo
    {
        // Fields
        protected bool m_bDiagnosis;

        // Constructors
        public CTerminalInfo()
        {
        }

        // Methods
        public void Diagnosis([MarshalAs(UnmanagedType.U1)] bool val)
        {
            // The value is stored as given. Across marshalling boundaries it travels as a one-byte
            // value, matching the U1 attribute on the getter.
            this.m_bDiagnosis = val;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Diagnosis()
        {
            return this.m_bDiagnosis;
        }
    }

    // Oblerio.NodeTerminalInformation75x.CNodeHandler75x
    public partial class CNodeHandler75x : IDisposable
    {
        // Fields
        private CNodeTerminalInformation m_pNodeScanner;
        /// <summary>
        /// This error cache belongs to each handler instance, unlike the thread-static error slot
        /// in CWBCConnection.
        /// </summary>
        private uint m_dwLastError;

        // Constructors
        public unsafe CNodeHandler75x()
        {
            // Both fields start as null, so DoNodeScan, GetLastError and CancelScanning all take
            // their null-scanner branches until a scanner is assigned elsewhere.
            this.m_pNodeScanner = null;
            this.m_callbackBeginModuleIdentification = null;
        }

        // Methods
        private void DisposeManaged()
        {
            this.ReleaseNative();
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool DoNodeScan()
        {
            bool result;
            // With no scanner, the method returns false without recording an error, so
            // GetLastError still returns 0 afterwards.
            if (this.m_pNodeScanner != null)
            {
                result = Module1.no(this.m_pNodeScanner);
            }
            else
            {
                result = false;
            }

            return result;
        }
        public unsafe uint GetLastError()
        {
            // A cached nonzero error is kept. Only while it is 0 is the scanner's error field
            // copied in. After that the value sticks, because nothing here
            // resets it.
            if (((this.m_dwLastError == 0U) && (this.m_pNodeScanner != null)))
            {
                this.m_dwLastError = this.m_pNodeScanner.ErrorCode;
            }

            return this.m_dwLastError;
        }
        public unsafe void CancelScanning()
        {
            // Cancelling when no scanner is present does nothing and reports no error.
            if (this.m_pNodeScanner != null)
            {
                Module1.nq(this.m_pNodeScanner);
            }

        }
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // As in CWBCConnection, the finalizer path skips the managed step; here both paths
            // reach ReleaseNative.
            if (disposing)
            {
                this.DisposeManaged();
            }
            else
            {
                this.ReleaseNative();
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
