// ReSharper disable All
#pragma warning disable 1591

namespace Oblerio.NodeTerminalInformation75x
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Oblerio.WBCConnection;

    // Oblerio.NodeTerminalInformation75x.CNodeHandler75x: the members that reach the native half.
    public partial class CNodeHandler75x
    {
        // Fields
        /// <summary>
        /// Called before each module is identified, with its position and the module count.
        /// </summary>
        public Action<int, int> m_callbackBeginModuleIdentification;
        /// <summary>
        /// Called with the position of each module found.
        /// </summary>
        public Action<int> m_callbackModuleFound;

        // Methods
        public bool Initialize(CWBCConnection connection)
        {
            // Drops the scanner of an earlier call, so calling Initialize again starts over with a
            // new one.
            this.ReleaseNative();
            // The callback fields are read now. Assigning them after Initialize does not reach
            // this scanner.
            this.m_pNodeScanner = new CNodeTerminalInformation(connection.ServiceHandler(), this.m_callbackBeginModuleIdentification, this.m_callbackModuleFound);
            return true;
        }

        /// <summary>
        /// Adds the modules of the last scan: the coupler as CCouplerInfo, the others as CTerminalInfo.
        /// </summary>
        public bool FillNodeInformation(IList<CModuleInfo> resultList)
        {
            // Before Initialize there is nothing to read, and resultList is left untouched.
            if (this.m_pNodeScanner == null)
            {
                return false;
            }
            string[][] modules = this.m_pNodeScanner.Modules.ToArray();
            for (int pos = 0; pos < modules.Length; pos++)
            {
                string[] f = modules[pos];
                CModuleInfo info;
                // Position 0 is taken as the coupler. Its fields 9 to 13 hold coupler-only data,
                // while the other modules use field 9 as a diagnosis flag.
                if (pos == 0)
                {
                    CCouplerInfo coupler = new CCouplerInfo();
                    coupler.FirmwareloaderVersion(f[9]);
                    coupler.FirmwareloaderIndex(f[10]);
                    coupler.HardwareSwitchValue(ParseNumber(f[11]));
                    coupler.FreeInputLength(ParseNumber(f[12]));
                    coupler.FreeOutputLength(ParseNumber(f[13]));
                    info = coupler;
                }
                else
                {
                    CTerminalInfo terminal = new CTerminalInfo();
                    // Only the exact text "1" sets diagnosis; "0", "true" or an empty field give
                    // false.
                    terminal.Diagnosis(f[9] == "1");
                    info = terminal;
                }
                // Field 0 may list several article numbers separated by commas. Empty pieces, as
                // in "a,,b" or after a trailing comma, are dropped.
                foreach (string articleNumber in f[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    info.AddArticleNumber(articleNumber);
                }
                info.Description(f[1]);
                info.FirmwareVersion(f[2]);
                info.HardwareVersion(f[3]);
                info.SubbusId(ParseNumber(f[4]));
                info.InputLength(ParseNumber(f[5]));
                info.InputOffset(ParseNumber(f[6]));
                info.OutputLength(ParseNumber(f[7]));
                info.OutputOffset(ParseNumber(f[8]));
                resultList.Add(info);
            }
            return true;
        }

        /// <summary>
        /// A negative, empty or non-numeric field throws, as does one above uint.MaxValue. That
        /// ends FillNodeInformation with the modules before it already added to resultList.
        /// </summary>
        private static uint ParseNumber(string s)
        {
            return uint.Parse(s, CultureInfo.InvariantCulture);
        }

        private void ReleaseNative()
        {
            // Only forgets the reference; nothing is disposed here.
            this.m_pNodeScanner = null;
        }
    }
}
