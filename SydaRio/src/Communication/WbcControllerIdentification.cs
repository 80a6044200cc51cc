/*
 * Holds the identification strings read from a controller, each field at a fixed index, and
 * derives the order number, the base series and the IP-settings restore mode from them. The main
 * constructor copies a full set, parses the order number from the first string and picks the
 * restore mode. The other constructor builds a record that holds only a MAC address and leaves the
 * order number null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Oblerio.FirmwareUpdate.Series750;
using SydaRio.Data;
using static SydaRio.Communication.WBCComm;

namespace SydaRio.Communication
{
    public class WbcControllerIdentification
    {
        /// <summary>
        /// RestoreCfgFile is chosen only for Standard750 controllers whose description has a G
        /// followed by a digit from 4 to 9, right after a character that is not an upper-case
        /// letter or digit. For example, " G5" matches and "XG5" does not. With an empty array the
        /// order number stays null and the series is Unknown, so Description is never read.
        /// </summary>
        internal WbcControllerIdentification(string[] identificationStrings, RuntimeSupport runtimeSupport, IpMode ipMode)
        {
            _identificationStrings = identificationStrings.ToArray();

            if (_identificationStrings.Length > 0)
                OrderNumber = new OrderNumber(Type);

            RuntimeSupport = runtimeSupport;
            IpMode = ipMode;
            RestoreIpSettingsMode = (BaseSeries == BaseSeries.Standard750 && _restoreIpSettingsIdentificationRegex.Match(Description ?? "").Success) ? RestoreIpSettingsMode.RestoreCfgFile : RestoreIpSettingsMode.ScriptDownload;
        }

        /// <summary>
        /// Fourteen slots cover the highest index read, 13, and every slot but the MAC stays null.
        /// </summary>
        internal WbcControllerIdentification(string MacAddress)
        {
            _identificationStrings = new string[14];
            _identificationStrings[7] = MacAddress;
        }

        public IEnumerable<string> Strings => _identificationStrings;

        public RuntimeSupport RuntimeSupport { get; private set; }

        public bool IsV3RuntimeActive => RuntimeSupport.HasFlag(WBCComm.RuntimeSupport.Codesys3Active) || RuntimeSupport.HasFlag(WBCComm.RuntimeSupport.EruntimeActive);

        public RestoreIpSettingsMode RestoreIpSettingsMode { get; private set; }

        public OrderNumber OrderNumber { get; private set; }

        public string Type => _identificationStrings.FirstOrDefault();

        public string BaseType => OrderNumber.NormalizedMain;

        public string Description => _identificationStrings[1];

        public string HardwareVersion => _identificationStrings[2];

        public string SoftwareVersion => _identificationStrings[3];

        public string FwlVersion => _identificationStrings[4];

        public string SerialNumber => _identificationStrings[5];

        public string NetworkIdName => _identificationStrings[6];

        /// <summary>
        /// A 12-character value becomes colon-separated pairs, so "AABBCCDDEEFF" gives
        /// "AA:BB:CC:DD:EE:FF"; any other length is returned as is.
        /// </summary>
        public string MacAddress
        {
            get
            {
                if (_identificationStrings[7].Length != 12)
                    return _identificationStrings[7];

                return string.Join(":", Enumerable.Range(0, 6).Select(x => _identificationStrings[7].Substring(x * 2, 2)));
            }
        }

        public string SubnetMask => _identificationStrings[10];

        public string GatewayAddress => _identificationStrings[11];

        public string FirmwareBurnDate => _identificationStrings[12];

        public string Psn => _identificationStrings[13];

        /// <summary>
        /// Takes the parenthesised number after a three-part dotted version, so "01.02.03(07)"
        /// gives 7; an empty version or no match gives 0.
        /// </summary>
        public int FirmwareIndex
        {
            get
            {
                if (string.IsNullOrEmpty(SoftwareVersion))
                    return 0;

                var match = _versionRegex.Match(SoftwareVersion);

                if (match.Success && int.TryParse(match.Groups[1].Value, out int index))
                    return index;

                return 0;
            }
        }

        public IpMode IpMode { get; private set; }

        public BackupLocation BackupLocation { get; internal set; }

        /// <summary>
        /// For 750, a second part from 8100 to 8299 means Pfc and anything else Standard750. For
        /// 751, 752, 762 and 768, only 9000–9999, 8300–8399, 4000–6999 and exactly 3301 mean Pfc,
        /// and anything else Unknown. For example, 750 with 881 gives Standard750.
        /// </summary>
        public BaseSeries BaseSeries
        {
            get
            {
                if (Type != null && OrderNumber.Part1Number == 750)
                {
                    if (OrderNumber.Part2Number >= 8100 && OrderNumber.Part2Number < 8300)
                        return BaseSeries.Pfc;
                    else
                        return BaseSeries.Standard750;
                }
                else if (Type != null && OrderNumber.Part1Number == 751)
                {
                    if (OrderNumber.Part2Number >= 9000 && OrderNumber.Part2Number < 10000)
                        return BaseSeries.Pfc;
                    else
                        return BaseSeries.Unknown;
                }
                else if (Type != null && OrderNumber.Part1Number == 752)
                {
                    if (OrderNumber.Part2Number >= 8300 && OrderNumber.Part2Number < 8400)
                        return BaseSeries.Pfc;
                    else
                        return BaseSeries.Unknown;
                }
                else if (Type != null && OrderNumber.Part1Number == 762)
                {
                    if (OrderNumber.Part2Number >= 4000 && OrderNumber.Part2Number < 7000)
                        return BaseSeries.Pfc;
                    else
                        return BaseSeries.Unknown;
                }
                else if (Type != null && OrderNumber.Part1Number == 768)
                {
                    if (OrderNumber.Part2Number == 3301)
                        return BaseSeries.Pfc;
                    else
                        return BaseSeries.Unknown;
                }
                else
                {
                    return BaseSeries.Unknown;
                }
            }
        }

        readonly string[] _identificationStrings;
        static readonly Regex _restoreIpSettingsIdentificationRegex = new Regex(@"[^A-Z0-9]G[456789]");
        static readonly Regex _versionRegex = new Regex(@"[0-9]+\.[0-9]+\.[0-9]+\(([0-9]+)\)");
    }
}
