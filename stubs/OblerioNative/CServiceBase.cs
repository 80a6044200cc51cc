// Stand-in for the native (C++) half of the controller-protocol library: the service layer. Each
// call of the managed half becomes one request of our line protocol (see CConnectionBase) to a
// module position; the answer's values come back as strings, an error answer sets LastError.
using System;
using System.Globalization;
using System.Linq;
using OBLERIO;

public class CServiceBase
{
    private readonly CConnectionBase m_connection;
    private readonly object m_lock = new object();

    public CServiceBase(CConnectionBase connection)
    {
        m_connection = connection;
    }

    public uint LastError { get; private set; }

    /// <summary>Asks a service of the module at nModulePos; returns the answer's values, or null.</summary>
    public string[] Request(uint nModulePos, string sService, params object[] args)
    {
        string request = string.Join("\t", new object[] { nModulePos, sService }.Concat(args)
            .Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)));
        string answer;
        lock (m_lock)
        {
            answer = m_connection.Transact(request);
        }
        if (answer == null)
        {
            LastError = m_connection.LastError;
            return null;
        }
        string[] fields = answer.Split('\t');
        if (fields[0] == "OK")
        {
            return fields.Skip(1).ToArray();
        }
        uint code;
        LastError = fields[0] == "ERR" && fields.Length > 1 && uint.TryParse(fields[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
            ? code : CConnectionBase.ERROR_GENERAL;
        return null;
    }

    /// <summary>Words as sent in the protocol: hex, comma separated.</summary>
    public static string Words(ushort[] aw)
    {
        return string.Join(",", aw.Select(w => w.ToString("X4")));
    }

    public static void ParseWords(string s, ushort[] aw)
    {
        string[] parts = s.Length == 0 ? new string[0] : s.Split(',');
        for (int i = 0; i < aw.Length && i < parts.Length; i++)
        {
            aw[i] = ushort.Parse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
    }

    public static string Bytes(byte[] ab)
    {
        return string.Concat(ab.Select(b => b.ToString("X2")));
    }

    public static byte[] ParseBytes(string s)
    {
        return Enumerable.Range(0, s.Length / 2).Select(i => byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
    }
}
