/*
 * Wraps the coupler's text service as typed methods. Each call names a service, passes its
 * arguments through Request, and parses the string answer into the caller's ref, out or array
 * arguments. Request checks IsConnected and records the service's last error when the answer is
 * null, so a failed request comes back as false. Position 0 addresses the coupler itself, and the
 * methods that take a position reach single modules. State is shared through m_bIsControlMode, the
 * closed connection after RestartFBC, and the node scanner callbacks, which must be wired before
 * that scanner is initialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Oblerio.NodeTerminalInformation75x;

namespace Oblerio.WBCCommNET
{
	public delegate void BeginModuleIdentificationDelegate(int nModulePos, int nModuleCount);

	/// <summary>
	/// Unlike the scanner's Action&lt;int&gt; callback, this delegate carries the module's info as
	/// well as its position.
	/// </summary>
	public delegate void ModuleFoundDelegate(int nModulePos, CModuleInfo moduleInfo);

	// Oblerio.WBCCommNET.CWBCCommNET: the members that reach the native half.
	public partial class CWBCCommNET
	{
		/// <summary>
		/// Runtime system ids: 2 CoDeSys 2, 3 CoDeSys 3, 4 e!RUNTIME.
		/// </summary>
		private const ushort ERUNTIME_RUNTIME_SYSTEM = 4;

		/// <summary>
		/// Asks a service of the module at modulePos; false (with the error recorded) when not
		/// connected or when the service fails.
		/// </summary>
		private bool Request(uint modulePos, out string[] answer, string sService, params object[] args)
		{
			// Set first so the out value exists on every early return; callers only read it after
			// true.
			answer = null;
			if (!this.IsConnected(modulePos))
			{
				return false;
			}
			// A null answer is the only failure signal here; an empty array counts as success.
			answer = this.ServicePtr().Request(modulePos, sService, args);
			if (answer == null)
			{
				// SetLastError is static, so the recorded error is shared by all instances and the
				// latest failure on any of them wins.
				SetLastError(this.ServicePtr().LastError);
				return false;
			}
			return true;
		}

		private bool Request(uint modulePos, string sService, params object[] args)
		{
			string[] answer;
			return Request(modulePos, out answer, sService, args);
		}

		private bool RequestNumber(string sService, ref ushort value)
		{
			string[] answer;
			// Always asks position 0 and reads only the first field. On failure value keeps its
			// old content; an answer such as "70000" overflows ushort and throws instead of
			// returning false.
			bool result = Request(0, out answer, sService);
			if (result)
			{
				value = ushort.Parse(answer[0], CultureInfo.InvariantCulture);
			}
			return result;
		}

		private bool RequestWords(uint modulePos, ushort[] awRegister, string sService, params object[] args)
		{
			string[] answer;
			bool result = Request(modulePos, out answer, sService, args);
			if (result)
			{
				CServiceBase.ParseWords(answer[0], awRegister);
			}
			return result;
		}

		public virtual bool ReadRegister(uint nModulePos, uint nTable, uint nStartReg, ushort[] awRegister)
		{
			// The array's length is sent as the count, so the caller's array size decides how many
			// registers are read.
			return RequestWords(nModulePos, awRegister, "READREG", nTable, nStartReg, awRegister.Length);
		}

		public virtual bool WriteRegister(uint nModulePos, uint nTable, uint nStartReg, ushort[] awRegister)
		{
			return Request(nModulePos, "WRITEREG", nTable, nStartReg, CServiceBase.Words(awRegister));
		}

		public virtual bool ReadParamChannel(uint nModulePos, ushort nStartAddr, ushort[] awRegister)
		{
			// The position check runs before Request's connection check.
			CheckIOMModulePos(nModulePos, "ReadParamChannel");
			return RequestWords(nModulePos, awRegister, "READPARAM", nStartAddr, awRegister.Length);
		}

		public virtual bool WriteParamChannel(uint nModulePos, ushort nStartAddr, ushort[] awRegister)
		{
			CheckIOMModulePos(nModulePos, "WriteParamChannel");
			return Request(nModulePos, "WRITEPARAM", nStartAddr, CServiceBase.Words(awRegister));
		}

		/// <summary>
		/// Writes the command into the request register; the module answers with its status.
		/// </summary>
		public virtual bool ExecuteCommand(uint nModulePos, byte cmdId, byte reqRegNo, byte rspRegNo, out byte responseStatus)
		{
			string[] answer;
			bool result = Request(nModulePos, out answer, "COMMAND", cmdId, reqRegNo, rspRegNo);
			// A failed request also gives status 0, so only the return value tells a failure from
			// a real status of 0.
			responseStatus = result ? byte.Parse(answer[0], CultureInfo.InvariantCulture) : (byte)0;
			return result;
		}

		public virtual bool GetActiveRuntimeSystem(ref ushort usSystem)
		{
			return RequestNumber("RUNTIME", ref usSystem);
		}

		public virtual bool GetSupportedRuntimeSystems(List<ushort> systems)
		{
			string[] answer;
			bool result = Request(0, out answer, "RUNTIMES");
			if (result)
			{
				// Empty fields are skipped and values are appended, so entries already in systems
				// stay; answer {"2","4",""} adds 2 and 4.
				systems.AddRange(answer.Where(s => s.Length > 0).Select(s => ushort.Parse(s, CultureInfo.InvariantCulture)));
			}
			return result;
		}

		public virtual bool SetActiveRuntimeSystem(ushort usSystem)
		{
			return Request(0, "SETRUNTIME", usSystem);
		}

		public virtual bool IsERuntimeSupported()
		{
			return IsRuntimeSystemSupported(ERUNTIME_RUNTIME_SYSTEM);
		}

		public virtual bool IsERuntimeActive()
		{
			// Starts at 0xffff, which is none of the listed ids; on failure the && returns false
			// before comparing anyway.
			ushort usSystem = 0xffff;
			return GetActiveRuntimeSystem(ref usSystem) && usSystem == ERUNTIME_RUNTIME_SYSTEM;
		}

		public virtual bool ReadFBCStates(ushort[] awRegister)
		{
			return RequestWords(0, awRegister, "FBCSTATES", awRegister.Length);
		}

		private bool WriteAccess(uint modulePos, bool bEnable)
		{
			return Request(modulePos, "WRITEACCESS", bEnable ? 1 : 0);
		}

		public virtual bool EnableControlMode()
		{
			// The flag takes the request's result, so even a failed attempt clears it, while
			// StubSwitchMonitorMode only clears it on success.
			m_bIsControlMode = Request(0, "CONTROLMODE", 1);
			return m_bIsControlMode;
		}

		private bool StubSwitchWriteAccess(byte[] inOutData)
		{
			Module1.DummyBody(inOutData);
			// Only the first byte counts: nonzero enables, zero disables write access for
			// this.ModulePos(). An empty array throws rather than returning false.
			if (inOutData.Length < 1)
			{
				throw new ArgumentOutOfRangeException("inOutData");
			}
			return inOutData[0] != 0 ? EnableWriteAccess(this.ModulePos()) : DisableWriteAccess(this.ModulePos());
		}

		/// <summary>
		/// Monitor mode: the coupler leaves control mode.
		/// </summary>
		private bool StubSwitchMonitorMode(byte[] inOutData)
		{
			Module1.DummyBody(inOutData);
			// Sends 0 to the same CONTROLMODE service that EnableControlMode sends 1 to.
			bool result = Request(0, "CONTROLMODE", 0);
			if (result)
			{
				m_bIsControlMode = false;
			}
			return result;
		}

		private bool StubSwitchControlMode(byte[] inOutData)
		{
			Module1.DummyBody(inOutData);
			return EnableControlMode();
		}

		/// <summary>
		/// The coupler restarts and drops the link; the connection is closed, so a later check
		/// reconnects.
		/// </summary>
		public virtual bool RestartFBC()
		{
			bool result = Request(0, "RESTART");
			if (result)
			{
				// Only a successful restart closes the link; on failure the connection is left as
				// it was.
				m_ConnectionPtr.Close();
			}
			return result;
		}

		public virtual bool TerminalBusReset()
		{
			return Request(0, "BUSRESET");
		}

		public virtual bool ResetFBCToFactoryDefaults()
		{
			return Request(0, "FACTORYRESET");
		}

		public virtual bool SaveFBCParameter()
		{
			return Request(0, "SAVE");
		}

		public virtual bool GetFBCAddressSwitchSetting(ref ushort wSwitch)
		{
			return RequestNumber("ADDRESSSWITCH", ref wSwitch);
		}

		public virtual bool ReadSDCardStatus(ushort[] awRegister)
		{
			return RequestWords(0, awRegister, "SDCARDSTATUS", awRegister.Length);
		}

		public virtual bool GetPLCRootLocation(ref ushort wLocation)
		{
			return RequestNumber("PLCROOT", ref wLocation);
		}

		public virtual bool GetEthernetInterfaceMode(ref ushort wMode)
		{
			return RequestNumber("ETHERNETMODE", ref wMode);
		}

		public virtual bool ReadBasicFbcIdentification(byte[] abData)
		{
			string[] answer;
			// abData.Length is sent as the wanted size, and the copy is capped at the shorter
			// length: a 10-byte answer into an 8-byte buffer copies 8, and a shorter answer leaves
			// the tail of abData unchanged.
			bool result = Request(0, out answer, "BASICIDENT", abData.Length);
			if (result)
			{
				byte[] abIdent = CServiceBase.ParseBytes(answer[0]);
				Array.Copy(abIdent, abData, Math.Min(abIdent.Length, abData.Length));
			}
			return result;
		}

		/// <summary>
		/// Fills the 14 identification strings (order number, description, hardware, software and
		/// firmware loader version, serial number, network name, MAC, current IP, configured IP,
		/// subnet mask, gateway, firmware date, PSN).
		/// </summary>
		public virtual bool ReadFBCIdentification(string[] asIdent)
		{
			string[] answer;
			bool result = Request(0, out answer, "IDENT");
			if (result)
			{
				// Fewer answer strings than slots leave the remaining slots of asIdent unchanged;
				// extra answers are dropped.
				Array.Copy(answer, asIdent, Math.Min(answer.Length, asIdent.Length));
			}
			return result;
		}

		private bool IsActualIPAddressFrom(string sSource, uint nPort, ref bool bIsFrom)
		{
			string[] answer;
			bool result = Request(0, out answer, "IPSOURCE", nPort);
			if (result)
			{
				// Exact, case-sensitive match of the first field against "BOOTP" or "DHCP"; any
				// other source gives false.
				bIsFrom = answer[0] == sSource;
			}
			return result;
		}

		public virtual bool IsActualIPAddressFromBootP(uint nPort, ref bool bIsBootP)
		{
			return IsActualIPAddressFrom("BOOTP", nPort, ref bIsBootP);
		}

		public virtual bool IsActualIPAddressFromDHCP(uint nPort, ref bool bIsDHCP)
		{
			return IsActualIPAddressFrom("DHCP", nPort, ref bIsDHCP);
		}

		public virtual bool WriteIPAddress(ushort nPort, string sIPAddress)
		{
			CheckStringArgument(sIPAddress, "sIPAddress");
			return Request(0, "SETIP", nPort, sIPAddress);
		}

		public virtual bool WriteSubnetMask(ushort nPort, string sSubnetMask)
		{
			CheckStringArgument(sSubnetMask, "sSubnetMask");
			return Request(0, "SETMASK", nPort, sSubnetMask);
		}

		public virtual bool WriteGatewayAddress(ushort nPort, string sGateway)
		{
			CheckStringArgument(sGateway, "sGateway");
			return Request(0, "SETGATEWAY", nPort, sGateway);
		}

		public virtual bool UseIPAddressFromStaticConfig(ushort nPort)
		{
			return Request(0, "STATICIP", nPort);
		}

		/// <summary>
		/// State 0 licensed, 1 evaluation, 2 expired; remaining is what is left of the evaluation.
		/// </summary>
		public virtual bool GetLicenseState(ref ushort usState, ref uint uiRemaining)
		{
			string[] answer;
			bool result = Request(0, out answer, "LICSTATE");
			if (result)
			{
				// Needs two fields. If the second is missing or bad, usState is already set when
				// the exception is thrown.
				usState = ushort.Parse(answer[0], CultureInfo.InvariantCulture);
				uiRemaining = uint.Parse(answer[1], CultureInfo.InvariantCulture);
			}
			return result;
		}

		public virtual bool GetShortenedLicenseKeys(ref string[] asKeys)
		{
			string[] answer;
			bool result = Request(0, out answer, "LICKEYS");
			if (result)
			{
				// Replaces asIdent's counterpart asKeys rather than appending, and only on
				// success; empty fields are removed.
				asKeys = answer.Where(s => s.Length > 0).ToArray();
			}
			return result;
		}

		/// <summary>
		/// Per storage (0 flash, 1 memory card) its data, as "storage:hex" answers.
		/// </summary>
		private bool RequestPerStorage(string sService, ref IDictionary<ushort, byte[]> data)
		{
			string[] answer;
			bool result = Request(0, out answer, sService);
			if (result)
			{
				// Each non-empty field is split at ':' into storage and data, e.g. "1:0A0B" sets
				// data[1] from "0A0B". A repeated storage overwrites the earlier one, and other
				// keys already in data remain. A field without ':' throws.
				foreach (string[] entry in answer.Where(s => s.Length > 0).Select(s => s.Split(':')))
				{
					data[ushort.Parse(entry[0], CultureInfo.InvariantCulture)] = CServiceBase.ParseBytes(entry[1]);
				}
			}
			return result;
		}

		public virtual bool GetLicenses(ref IDictionary<ushort, byte[]> licenses)
		{
			return RequestPerStorage("LICENSES", ref licenses);
		}

		public virtual bool GetHardwareIds(ref IDictionary<ushort, byte[]> hardwareIds)
		{
			return RequestPerStorage("HARDWAREIDS", ref hardwareIds);
		}

		public virtual bool RemoveLicense(string sShortenedKey)
		{
			CheckStringArgument(sShortenedKey, "sShortenedKey");
			return Request(0, "LICREMOVE", sShortenedKey);
		}

		public virtual bool AddLicense(ushort usStorage, string sCustomerName, byte[] abLicense)
		{
			return Request(0, "LICADD", usStorage, sCustomerName, CServiceBase.Bytes(abLicense));
		}

		/// <summary>
		/// Begin, cancel and commit are separate requests; nothing here tracks their order.
		/// </summary>
		public virtual bool BeginLicenseOperations()
		{
			return Request(0, "LICBEGIN");
		}

		public virtual bool CancelLicenseOperations()
		{
			return Request(0, "LICCANCEL");
		}

		public virtual bool CommitLicenseOperations(ref uint uiReserved)
		{
			return Request(0, "LICCOMMIT");
		}

		private void InitBeginModuleIdentificationDelegate()
		{
			// Sets the field that CNodeHandler75x.Initialize passes to its scanner, so this must
			// run before that Initialize or no events are raised.
			m_nodeScanner.m_callbackBeginModuleIdentification = this.RaiseBeginModuleIdentificationEvent;
		}

		private void InitModuleFoundDelegate()
		{
			m_nodeScanner.m_callbackModuleFound = this.RaiseModuleFoundEvent;
		}

		private static void SetLastError(uint dwError)
		{
			m_dwLastError = dwError;
		}

		private void EnableLogging()
		{
		}
	}
}
