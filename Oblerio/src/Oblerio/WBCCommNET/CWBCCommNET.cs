/*
 * Wraps a CWBCConnection to give register, parameter-channel, process-image and service access to
 * a bus node whose coupler sits at module position 0 and whose I/O modules sit at non-zero
 * positions. Most public calls forward to position-based overloads using the connection's own
 * module position. Process-image reads and writes first pass through AutoControlMode, which may
 * switch the node into control mode; its timeout depends on the tick stamp each successful access
 * records. ExecuteService finds a handler by service index in the table Init builds, and each stub
 * packs or unpacks a little-endian byte buffer around a typed call. Scan runs a node scan under a
 * mutex and fills the caller's list, and errors go to a thread-static code that GetLastError reads
 * and then clears.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using Oblerio.WBCConnection;
using Oblerio.WBCErrors;
using Oblerio.NodeTerminalInformation75x;

namespace Oblerio.WBCCommNET
{
	public partial class CWBCCommNET : IDisposable
	{
		// Fields
		[ThreadStatic]
		private static uint m_dwLastError;
		/// <summary>
		/// Set to 255 by the static constructor; it sizes m_bIsWriteAccess, so module positions 0
		/// to 254 are the only ones the write-access methods can index.
		/// </summary>
		public static int MAX_MODULE_COUNT;
		/// <summary>
		/// Every register, scan and connection check goes through this connection; it is never
		/// replaced after construction.
		/// </summary>
		private CWBCConnection m_ConnectionPtr;
		/// <summary>
		/// Cached result of the last IsControlModeActive read, and the value AutoControlMode checks
		/// before switching modes.
		/// </summary>
		private bool m_bIsControlMode;
		/// <summary>
		/// When false, AutoControlMode never switches modes and process-image calls go straight to
		/// the register access.
		/// </summary>
		private bool m_bAutoControlMode;
		/// <summary>
		/// One flag per module position recording whether write access was last granted;
		/// DisableWriteAccessOnCompleteNode clears them all.
		/// </summary>
		private bool[] m_bIsWriteAccess;
		/// <summary>
		/// Register table numbers used for process-image reads and writes; the defaults 116 and 112
		/// also enable the auto-control check in IsIOCheckProcessImage.
		/// </summary>
		private uint m_uiProcessInputTable;
		private uint m_uiProcessOutputTable;
		/// <summary>
		/// Tick stamp of the last successful process-image access, compared against 5000 in
		/// ProcessImageAccessTimeOver.
		/// </summary>
		private uint m_uiLastProcessImageAccess;
		/// <summary>
		/// Serializes Scan so two scans cannot drive m_nodeScanner at the same time.
		/// </summary>
		private Mutex m_SyncMutex;
		/// <summary>
		/// Maps the index from Module1.MakeServiceIndex to a stub; ExecuteService throws
		/// KeyNotFoundException for any index not added in Init.
		/// </summary>
		private Dictionary<int, ServiceHandler> _serviceHandlerIndexs;
		public static int NUMOF_FBCIDENT_OBJECTS;
		public static int NUMOF_IPADDRESS_OBJECTS;
		private BeginModuleIdentificationDelegate m_eventBeginModuleIdentification;
		private ModuleFoundDelegate m_eventModuleFound;
		/// <summary>
		/// Performs the node scan and keeps the module information that Scan and GetModuleDetails
		/// read back.
		/// </summary>
		private CNodeHandler75x m_nodeScanner;

		// Methods
		public event BeginModuleIdentificationDelegate eventBeginModuleIdentification
		{
			// Synchronized accessors lock the instance, so concurrent subscribe and unsubscribe
			// calls cannot lose a handler while the delegate chain is rebuilt.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { m_eventBeginModuleIdentification = (BeginModuleIdentificationDelegate) Delegate.Combine(m_eventBeginModuleIdentification, value); }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { m_eventBeginModuleIdentification = (BeginModuleIdentificationDelegate) Delegate.Remove(m_eventBeginModuleIdentification, value); }
		}

		public event ModuleFoundDelegate eventModuleFound
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { m_eventModuleFound = (ModuleFoundDelegate) Delegate.Combine(m_eventModuleFound, value); }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { m_eventModuleFound = (ModuleFoundDelegate) Delegate.Remove(m_eventModuleFound, value); }
		}

		/// <summary>
		/// Init must run before any other member is used, because it creates the mutex, scanner,
		/// write-access flags and service table.
		/// </summary>
		public CWBCCommNET(CWBCConnection connection, uint uiInputTable, uint uiOutputTable)
		{
			m_ConnectionPtr = connection;
			m_bIsControlMode = false;
			m_bAutoControlMode = false;
			m_uiLastProcessImageAccess = 0;
			this.SetProcessImageTables(uiInputTable, uiOutputTable);
			this.Init();
			EnableLogging();
		}

		public CWBCCommNET(CWBCConnection connection)
		{
			m_ConnectionPtr = connection;
			m_bIsControlMode = false;
			m_bAutoControlMode = false;
			m_uiLastProcessImageAccess = 0;
			// Uses the default tables 116 and 112, which make IsIOCheckProcessImage true, so
			// auto-control mode can take effect once it is enabled.
			this.SetProcessImageTables(116, 112);
			this.Init();
			EnableLogging();
		}

		public virtual void Init()
		{
			m_nodeScanner = new CNodeHandler75x();
			m_SyncMutex = new Mutex();
			// Depends on the static constructor having set MAX_MODULE_COUNT; with 255 the array
			// covers positions 0 to 254.
			m_bIsWriteAccess = new bool[MAX_MODULE_COUNT];
			_serviceHandlerIndexs = new Dictionary<int, ServiceHandler>();
			// Each key is a service group and id pair as combined by Module1.MakeServiceIndex;
			// Dictionary.Add throws if a key is added twice.
			_serviceHandlerIndexs.Add(0x101, new ServiceHandler(StubSwitchWriteAccess));
			_serviceHandlerIndexs.Add(0x102, new ServiceHandler(StubRestartFBC));
			_serviceHandlerIndexs.Add(0x201, new ServiceHandler(StubTerminalBusReset));
			_serviceHandlerIndexs.Add(0x10a, new ServiceHandler(StubSwitchMonitorMode));
			_serviceHandlerIndexs.Add(0x10b, new ServiceHandler(StubSwitchControlMode));
			_serviceHandlerIndexs.Add(0x106, new ServiceHandler(StubReadFBCStates));
			_serviceHandlerIndexs.Add(0x104, new ServiceHandler(StubResetFBCToFactoryDefaults));
			_serviceHandlerIndexs.Add(0x105, new ServiceHandler(StubSaveFBCParameter));
			_serviceHandlerIndexs.Add(0x107, new ServiceHandler(StubGetFBCAddressSwitchSetting));
			_serviceHandlerIndexs.Add(0x310, new ServiceHandler(StubReadSdCardStatus));
			_serviceHandlerIndexs.Add(0x311, new ServiceHandler(StubGetPlcRootLocation));
			_serviceHandlerIndexs.Add(0x602, new ServiceHandler(StubGetActiveRuntimeSystem));
			_serviceHandlerIndexs.Add(0x503, new ServiceHandler(StubGetEthernetInterfaceMode));
			_serviceHandlerIndexs.Add(0x108, new ServiceHandler(StubReadBasicFbcIdentification));
		}

		/// <summary>
		/// Disposes the mutex and then runs the unmanaged cleanup, so a Dispose(true) call covers
		/// both parts.
		/// </summary>
		private void ReleaseManagedResources()
		{
			IDisposable handlers = _serviceHandlerIndexs as IDisposable;
			if (handlers != null)
			{
				handlers.Dispose();
			}
			if (m_SyncMutex != null)
			{
				m_SyncMutex.Dispose();
			}
			this.ReleaseUnmanagedResources();
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// With disposing false only the unmanaged cleanup runs, because managed objects such
			// as the mutex must not be touched from a finalizer path.
			if (disposing)
			{
				this.ReleaseManagedResources();
			}
			else
			{
				this.ReleaseUnmanagedResources();
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool ReadRegister(uint nTable, uint nStartReg, ushort[] awRegister)
		{
			return ReadRegister(this.ModulePos(), nTable, nStartReg, awRegister);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool WriteRegister(uint nTable, uint nStartReg, ushort[] awRegister)
		{
			return WriteRegister(this.ModulePos(), nTable, nStartReg, awRegister);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool ReadParamChannel(ushort nStartAddr, ushort[] awRegister)
		{
			return ReadParamChannel(this.ModulePos(), nStartAddr, awRegister);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool WriteParamChannel(ushort nStartAddr, ushort[] awRegister)
		{
			return WriteParamChannel(this.ModulePos(), nStartAddr, awRegister);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool ReadProcessInput(uint nOffset, ushort[] awData)
		{
			// Control mode may have to be switched on before process data can be read; a failed
			// switch stops the read and leaves the timestamp unchanged.
			bool result = this.AutoControlMode();
			if (result)
			{
				// Process data always comes from the coupler at position 0, whatever the
				// connection's own module position is.
				result = ReadRegister(0, m_uiProcessInputTable, nOffset, awData);
			}
			if (result)
			{
				// Only a successful access renews the stamp, so a run of failures lets
				// ProcessImageAccessTimeOver expire and forces another control-mode switch.
				m_uiLastProcessImageAccess = Module1.GetTickCount();
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool ReadProcessOutput(uint nOffset, ushort[] awData)
		{
			bool result = this.AutoControlMode();
			if (result)
			{
				result = ReadRegister(0, m_uiProcessOutputTable, nOffset, awData);
			}
			if (result)
			{
				m_uiLastProcessImageAccess = Module1.GetTickCount();
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool WriteProcessOutput(uint nOffset, ushort[] awData)
		{
			bool result = this.AutoControlMode();
			if (result)
			{
				result = WriteRegister(0, m_uiProcessOutputTable, nOffset, awData);
			}
			if (result)
			{
				m_uiLastProcessImageAccess = Module1.GetTickCount();
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool IsCoDeSysV3Active()
		{
			bool result;
			// 0xffff serves as a sentinel, so a failed or non-writing read cannot match the
			// runtime system code 3.
			ushort usSystem = 0xffff;
			if (GetActiveRuntimeSystem(ref usSystem) && (usSystem == 3))
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsRuntimeSystemSupported(ushort usSystem)
		{
			bool bIsSupported = false;
			List<ushort> list = new List<ushort>();
			// If the list cannot be retrieved, the answer is false rather than an error.
			if (GetSupportedRuntimeSystems(list))
			{
				bIsSupported = list.Contains(usSystem);
			}
			return bIsSupported;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsCoDeSysV3Supported()
		{
			return IsRuntimeSystemSupported(0x3);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool SetCoDeSysV3Active()
		{
			bool result;
			if (!IsCoDeSysV3Active())
			{
				ushort runtimeSystem = 3;
				// After a successful set the value is read back, so true is returned only when the
				// node really reports runtime system 3.
				if (SetActiveRuntimeSystem(runtimeSystem) && IsCoDeSysV3Active())
				{
					result = true;
				}
				else
				{
					result = false;
				}
			}
			else
			{
				result = true;
			}
			return result;
		}

		public virtual uint GetLastError()
		{
			// m_dwLastError is thread-static and shared by all instances on the calling thread;
			// reading it here also resets it, so a second call returns 0.
			uint dwLastError = m_dwLastError;
			this.ResetLastError();
			return dwLastError;
		}

        public virtual void ResetLastError()
		{
			m_dwLastError = 0;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool Scan(IList<CModuleInfo> resultList)
		{
			// Checks the coupler at position 0; on failure IsConnected has already set
			// ERROR_NOT_CONNECTED.
			bool result = this.IsConnected(0);
			if (result)
			{
				m_SyncMutex.WaitOne();
				try
				{
					// Delegates are set up again on every scan, before the scanner is initialized.
					InitBeginModuleIdentificationDelegate();
					InitModuleFoundDelegate();
					
					if (m_nodeScanner.Initialize(m_ConnectionPtr) && m_nodeScanner.DoNodeScan())
					{
						result = true;
					}
					else
					{
						result = false;
					}

					uint dwError = m_nodeScanner.GetLastError();
					// An incomplete scan still fills the list with what was found; for example,
					// when DoNodeScan fails with ERROR_SCAN_INCOMPLETE and the fill succeeds, the
					// caller gets partial results, false and that error code.
					if (result || (!result && dwError == CNodeTerminalInformation.ERROR_SCAN_INCOMPLETE))
					{
						result = m_nodeScanner.FillNodeInformation(resultList);
					}

					if (result)
					{
						if (dwError == CNodeTerminalInformation.ERROR_SCAN_INCOMPLETE)
						{
							SetLastError(dwError);
							result = false;
						}
					}
					else
					{
						SetLastError(m_nodeScanner.GetLastError());
					}
				}
				finally
				{
					// Released in finally so an exception from the scanner cannot leave the mutex
					// held and block later scans.
					m_SyncMutex.ReleaseMutex();
				}
			}
			else
			{
				m_dwLastError = OBLERIO.CConnectionBase.ERROR_NOT_CONNECTED;
			}
			return result;
		}

        [return: MarshalAs(UnmanagedType.U1)]
		public virtual bool CancelScan()
		{
			// Returns true without waiting; a Scan running on another thread ends as its scanner
			// reports.
			m_nodeScanner.CancelScanning();
			return true;
		}

        [SpecialName]
		protected void raise_eventBeginModuleIdentification(int value0, int value1)
		{
			// Copying the delegate to a local first means a concurrent unsubscribe cannot null it
			// between the check and the call.
			BeginModuleIdentificationDelegate handler = m_eventBeginModuleIdentification;
			if (handler != null)
			{
				handler(value0, value1);
			}
		}

        [SpecialName]
		protected void raise_eventModuleFound(int value0, CModuleInfo value1)
		{
			ModuleFoundDelegate handler = m_eventModuleFound;
			if (handler != null)
			{
				handler(value0, value1);
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool ExecuteCommand(byte cmdId, byte reqRegNo, byte rspRegNo, out byte responseStatus)
		{
			return ExecuteCommand(this.ModulePos(), cmdId, reqRegNo, rspRegNo, out responseStatus);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool ExecuteService(byte serviceGroup, byte serviceId, byte[] inOutData)
		{
			// The indexer throws KeyNotFoundException for a group and id pair not registered in
			// Init.
			return _serviceHandlerIndexs[Module1.MakeServiceIndex(serviceGroup, serviceId)](inOutData);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool IsAutoControlMode()
		{
			return m_bAutoControlMode;
		}

		public virtual void SetAutoControlMode([MarshalAs(UnmanagedType.U1)] bool bEnable)
		{
			m_bAutoControlMode = bEnable;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool IsControlMode()
		{
			return m_bIsControlMode;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool IsControlModeActive()
		{
			ushort[] awRegister = new ushort[10];
			if (ReadFBCStates(awRegister))
			{
				// Word 4 of the coupler state block decides the mode; when the read fails the
				// cached value is returned unchanged.
				if (awRegister[4] != 0)
				{
					m_bIsControlMode = true;
				}
				else
				{
					m_bIsControlMode = false;
				}
			}
			return m_bIsControlMode;
		}

		public virtual uint GetChannelCount(uint nModulePos)
		{
			ushort[] awRegister;
			awRegister = null;
			uint result;
			// Position 0 is the coupler, which has no channels, so it is rejected before any
			// register is read.
			if (IsFBC(nModulePos))
			{
				throw new ArgumentException("\nGetChannelCount() only works for I/O modules!\nField bus coupler does not have channels!");
			}
			awRegister = new ushort[1];
			awRegister[0] = 0;
			ReadRegister(nModulePos, 0, 11, awRegister);
			// The count is the high byte of register 11 in table 0; for example a word of 0x0408
			// yields 4.
			result = (ushort) (awRegister[0] >> 8);
			result = result & 0xff;
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool EnableWriteAccess(uint modulePos)
		{
			if (this.IsConnected(modulePos))
			{
				// When not connected the flag is left alone and its cached value is returned; a
				// position of 255 or more throws IndexOutOfRangeException.
				m_bIsWriteAccess[(int)modulePos] = WriteAccess(modulePos, true);
			}
			return m_bIsWriteAccess[(int)modulePos];
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool DisableWriteAccess(uint modulePos)
		{
			bool bIsWriteAccess;
			if (this.IsConnected(modulePos))
			{
				// The flag stays true when revoking fails, so the method returns false exactly
				// when write access may still be on.
				if (!WriteAccess(modulePos, false))
				{
					bIsWriteAccess = true;
				}
				else
				{
					bIsWriteAccess = false;
				}
				m_bIsWriteAccess[(int)modulePos] = bIsWriteAccess;
			}
			return !m_bIsWriteAccess[(int)modulePos];
		}

		private void DisableWriteAccessOnCompleteNode([MarshalAs(UnmanagedType.U1)] bool bOnline)
		{
			for (int i = 0; i < MAX_MODULE_COUNT; i++)
			{
				// Offline, no requests are sent, but every flag is still cleared so local state
				// matches a node that has lost its grants.
				if (m_bIsWriteAccess[i] && bOnline)
				{
					WriteAccess((uint)i, false);
				}
				m_bIsWriteAccess[i] = false;
			}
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

		private CServiceBase ServicePtr()
		{
			return m_ConnectionPtr.ServiceHandler();
		}

		private uint ModulePos()
		{
			return m_ConnectionPtr.ModulePos();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool IsConnected(uint nModulePos)
		{
			// If the given position is not connected, an I/O module position falls back to
			// checking the coupler at 0, and position 0 falls back to the connection's own module
			// position.
			bool result = m_ConnectionPtr.IsConnected(nModulePos);
			if (!result)
			{
				if (IsIOM(nModulePos))
				{
					result = m_ConnectionPtr.IsConnected(0);
				}
				else
				{
					result = m_ConnectionPtr.IsConnected(this.ModulePos());
				}
			}
			if (!result)
			{
				m_dwLastError = OBLERIO.CConnectionBase.ERROR_NOT_CONNECTED;
			}
			return result;
		}

		private void CheckFBCModulePos(uint modulePos, string sMethodName)
		{
			if (!IsFBC(modulePos))
			{
				throw new Exception(string.Format("'{0}' is only available for FBC!", sMethodName));
			}
		}

		private void CheckIOMModulePos(uint modulePos, string sMethodName)
		{
			if (!IsIOM(modulePos))
			{
				throw new Exception(string.Format("'{0}' is only available for IOM!", sMethodName));
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool IsFBC(uint modulePos)
		{
			bool result;
			// Position 0 is the coupler; IsIOM is its exact complement, so each position is one or
			// the other.
			if (0 == modulePos)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool IsIOM(uint modulePos)
		{
			bool result;
			if (0 != modulePos)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		private void CheckStringArgument(string sCheck, string sName)
		{
			if (string.IsNullOrEmpty(sCheck))
			{
				throw new ArgumentException(string.Format("Parameter '{0}' must not be null or empty!", sName));
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool AutoControlMode()
		{
			bool result = true;
			// A switch happens only when an I/O check table is in use, auto mode is on, and the
			// node is either not in control mode or idle for 5000 ticks or more; otherwise true is
			// returned with no request sent.
			if ((this.IsIOCheckProcessImage() && this.IsAutoControlMode()) && (!this.IsControlMode() || this.ProcessImageAccessTimeOver()))
			{
				result = EnableControlMode();
			}
			return result;
		}

		private void SetProcessImageTables(uint uiInputTable, uint uiOutputTable)
		{
			m_uiProcessInputTable = uiInputTable;
			m_uiProcessOutputTable = uiOutputTable;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool IsIOCheckProcessImage()
		{
			bool result;
			// Returns false only when both tables differ from the defaults; for example tables 116
			// and 200 still give true.
			if ((m_uiProcessInputTable != 116) && (m_uiProcessOutputTable != 112))
			{
				result = false;
			}
			else
			{
				result = true;
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool ProcessImageAccessTimeOver()
		{
			bool result;
            // Unsigned subtraction wraps, so a tick counter rollover still gives the elapsed time;
            // for example last 4294967000 and now 4000 give 4296, under the limit.
            uint dwAccessTime = (Module1.GetTickCount() - m_uiLastProcessImageAccess);
			if (dwAccessTime >= 5000)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		private void RaiseBeginModuleIdentificationEvent(int value0, int value1)
		{
			BeginModuleIdentificationDelegate handler = m_eventBeginModuleIdentification;
			if (handler != null)
			{
				handler(value0, value1);
			}
		}
		
		private void RaiseModuleFoundEvent(int pos)
		{
			ModuleFoundDelegate handler = null;
			// Looked up before the handler is read, so listeners get null when pos is past the end
			// of the scanned list.
			CModuleInfo moduleInfo = this.GetModuleDetails(pos);
			handler = m_eventModuleFound;
			if (handler != null)
			{
				handler(pos, moduleInfo);
			}
		}

		private CModuleInfo GetModuleDetails(int pos)
		{
			List<CModuleInfo> list = new List<CModuleInfo>();
			CModuleInfo result;
			// Refills a fresh list from the scanner on every call, so each lookup costs a full
			// copy of the node information.
			if (m_nodeScanner.FillNodeInformation(list) && (pos < list.Count))
			{
				result = list[pos];
			}
			else
			{
				result = null;
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubRestartFBC(byte[] inOutData)
		{
			return RestartFBC();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubTerminalBusReset(byte[] inOutData)
		{
			return TerminalBusReset();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubReadFBCStates(byte[] inOutData)
		{
			ushort[] awReg = null;
			Module1.DummyBody(inOutData);
			// A one-byte buffer passes this check but gives zero words, so nothing is read into
			// it.
			if (inOutData.Length < 1)
			{
				throw new ArgumentOutOfRangeException("inOutData");
			}
			// The word count is the byte length halved, so an odd trailing byte is never written;
			// for example 20 bytes hold 10 words.
			awReg = new ushort[inOutData.Length / 2];
			bool result = ReadFBCStates(awReg);
			if (result)
			{
				for (int i = 0, index = 0; i < awReg.Length; i++, index += 2)
				{
					// Words are stored low byte first; 0x1234 becomes 0x34 then 0x12.
					inOutData[index] = (byte)awReg[i];
					inOutData[index + 1] = (byte)(awReg[i] >> 8);
				}
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubResetFBCToFactoryDefaults(byte[] inOutData)
		{
			return ResetFBCToFactoryDefaults();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubSaveFBCParameter(byte[] inOutData)
		{
			return SaveFBCParameter();
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubGetFBCAddressSwitchSetting(byte[] inOutData)
		{
			Module1.DummyBody(inOutData);
			// Two bytes are needed for the single 16-bit value, written low byte first.
			if (inOutData.Length < 2)
			{
				throw new ArgumentOutOfRangeException("inOutData");
			}
			bool result;
			ushort wSwitch = 0;
			result = GetFBCAddressSwitchSetting(ref wSwitch);
			if (result)
			{
				inOutData[0] = (byte)wSwitch;
				inOutData[1] = (byte)(wSwitch >> 8);
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubReadSdCardStatus(byte[] inOutData)
		{
			ushort[] awReg = null;
			Module1.DummyBody(inOutData);
			if (inOutData.Length < 1)
			{
				throw new ArgumentOutOfRangeException("inOutData");
			}
			awReg = new ushort[inOutData.Length / 2];
			bool result = ReadSDCardStatus(awReg);
			if (result)
			{
				for (int i = 0, index = 0; i < awReg.Length; i++, index += 2)
				{
					inOutData[index] = (byte)awReg[i];
					inOutData[index + 1] = (byte)(awReg[i] >> 8);
				}
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubGetPlcRootLocation(byte[] inOutData)
		{
			Module1.DummyBody(inOutData);
			if (inOutData.Length < 2)
			{
				throw new ArgumentOutOfRangeException("inOutData");
			}
			bool result;
			ushort wLocation = 0;
			result = GetPLCRootLocation(ref wLocation);
			if (result)
			{
				inOutData[0] = (byte)wLocation;
				inOutData[1] = (byte)(wLocation >> 8);
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubGetEthernetInterfaceMode(byte[] inOutData)
		{
			Module1.DummyBody(inOutData);
			if (inOutData.Length < 2)
			{
				throw new ArgumentOutOfRangeException("inOutData");
			}
			bool result;
			ushort wMode = 0;
            result = GetEthernetInterfaceMode(ref wMode);
			if (result)
			{
				inOutData[0] = (byte)wMode;
				inOutData[1] = (byte)(wMode >> 8);
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubGetActiveRuntimeSystem(byte[] inOutData)
		{
			Module1.DummyBody(inOutData);
			if (inOutData.Length < 2)
			{
				throw new ArgumentOutOfRangeException("inOutData");
			}
			bool result;
			ushort wActiveRuntimeSystem = 0;
			result = GetActiveRuntimeSystem(ref wActiveRuntimeSystem);
			if (result)
			{
				inOutData[0] = (byte)wActiveRuntimeSystem;
				inOutData[1] = (byte)(wActiveRuntimeSystem >> 8);
			}
			return result;
		}
        
		[return: MarshalAs(UnmanagedType.U1)]
		private bool StubReadBasicFbcIdentification(byte[] inOutData)
		{
			Module1.DummyBody(inOutData);
			// The buffer is passed straight through; ReadBasicFbcIdentification sets its own size
			// rules.
			return ReadBasicFbcIdentification(inOutData);
		}

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

		// Nested Types
		private delegate bool ServiceHandler(byte[] inOutData);

		private void ReleaseUnmanagedResources()
		{
		}

		/// <summary>
		/// Runs before any instance exists, so MAX_MODULE_COUNT is already 255 when Init sizes the
		/// write-access array.
		/// </summary>
		static CWBCCommNET()
		{
			CWBCCommNET.NUMOF_IPADDRESS_OBJECTS = 4;
			CWBCCommNET.NUMOF_FBCIDENT_OBJECTS = 14;
			CWBCCommNET.MAX_MODULE_COUNT = 0xff;
		}


	}
}
