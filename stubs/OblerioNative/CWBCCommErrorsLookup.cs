// Stand-in for the native (C++) half of the controller-protocol library: the error texts. They are
// read from WBCErrors.<LCID>.txt in the library's folder, one code a line:
// "<code, hex>\t<short description>\t<long description>".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OBLERIO
{
    public class CWBCCommErrorsLookup
    {
        public const uint LCID_ENGLISH = 1033;

        private readonly string m_sDirectory;
        private readonly uint m_nLCID;

        public CWBCCommErrorsLookup(uint nLCID, string sDirectory)
        {
            m_nLCID = nLCID;
            m_sDirectory = sDirectory;
        }

        /// <summary>
        /// Looks a code up in the texts of the LCID, or, with bFallback, in the English ones when
        /// that language has none. Returns the LCID the texts came from; unknown codes give the
        /// ERROR_UNKNOWN texts.
        /// </summary>
        public uint Lookup(uint dwErrorCode, bool bFallback, out string sShort, out string sLong)
        {
            foreach (uint lcid in bFallback ? new[] { m_nLCID, LCID_ENGLISH } : new[] { m_nLCID })
            {
                string file = Path.Combine(m_sDirectory, string.Format("WBCErrors.{0}.txt", lcid));
                if (!File.Exists(file))
                {
                    continue;
                }
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] fields = line.Split('\t');
                    uint code;
                    if (fields.Length == 3 && uint.TryParse(fields[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code) && code == dwErrorCode)
                    {
                        sShort = fields[1];
                        sLong = fields[2];
                        return lcid;
                    }
                }
            }
            sShort = "ERROR_UNKNOWN_SHORT";
            sLong = "ERROR_UNKNOWN_LONG";
            return m_nLCID;
        }
    }
}
