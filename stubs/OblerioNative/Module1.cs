// Stand-in for the native (C++) half of the controller-protocol library: its module-level
// functions, which the managed half calls through the module class.
using System;

public static class Module1
{
    /// <summary>Module initialisation, run before a connection is set up; this stand-in needs none.</summary>
    public static void kz()
    {
    }

    /// <summary>Runs a node scan.</summary>
    public static bool no(CNodeTerminalInformation scanner)
    {
        return scanner.Scan();
    }

    /// <summary>Cancels a running node scan.</summary>
    public static void nq(CNodeTerminalInformation scanner)
    {
        scanner.Cancel();
    }

    public static uint GetTickCount()
    {
        return (uint)Environment.TickCount;
    }

    public static int MakeServiceIndex(byte group, byte id)
    {
        return (group << 8) | id;
    }

    /// <summary>Touches a service buffer before its stub checks it; nothing to do here.</summary>
    public static void DummyBody(byte[] data)
    {
    }
}
