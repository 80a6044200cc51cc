// Stand-in for the native (C++) half of the controller-protocol library: the node scanner. It asks
// the coupler how many modules the node holds, then each module for its identification (one
// request per module position, see CConnectionBase for the protocol), and reports each step.
using System;
using System.Collections.Generic;

public class CNodeTerminalInformation
{
    public const uint ERROR_SCAN_INCOMPLETE = 0x20800001;
    public const uint ERROR_SCAN_CANCELLED = 0x20800002;

    private readonly CServiceBase m_service;
    private readonly Action<int, int> m_beginModuleIdentification;
    private readonly Action<int> m_moduleFound;
    private volatile bool m_bCancel;

    public CNodeTerminalInformation(CServiceBase service, Action<int, int> beginModuleIdentification, Action<int> moduleFound)
    {
        m_service = service;
        m_beginModuleIdentification = beginModuleIdentification;
        m_moduleFound = moduleFound;
        Modules = new List<string[]>();
    }

    /// <summary>Error of the last scan.</summary>
    public uint ErrorCode { get; private set; }

    /// <summary>
    /// One entry per module position found, 0 being the coupler: article numbers (comma
    /// separated), description, firmware version, hardware version, subbus id, input length,
    /// input offset, output length, output offset; then for the coupler firmware loader version
    /// and index, address switch, free input and output length; for a module its diagnosis (0/1).
    /// </summary>
    public List<string[]> Modules { get; private set; }

    public bool Scan()
    {
        m_bCancel = false;
        ErrorCode = 0;
        Modules.Clear();
        string[] count = m_service.Request(0, "SCAN");
        if (count == null)
        {
            ErrorCode = m_service.LastError;
            return false;
        }
        int nModules = int.Parse(count[0]);
        for (int pos = 0; pos < nModules; pos++)
        {
            if (m_bCancel)
            {
                ErrorCode = ERROR_SCAN_CANCELLED;
                return false;
            }
            if (m_beginModuleIdentification != null)
            {
                m_beginModuleIdentification(pos, nModules);
            }
            string[] module = m_service.Request((uint)pos, "MODULE");
            if (module == null)
            {
                // The modules found so far stay usable.
                ErrorCode = ERROR_SCAN_INCOMPLETE;
                return false;
            }
            Modules.Add(module);
            if (m_moduleFound != null)
            {
                m_moduleFound(pos);
            }
        }
        return true;
    }

    public void Cancel()
    {
        m_bCancel = true;
    }
}
