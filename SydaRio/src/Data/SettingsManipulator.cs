using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SydaRio.Communication;
using static SydaRio.Communication.WBCComm;

namespace SydaRio.Data
{
    /// <summary>
    /// Provides methods to replace ip configuration in CFG archive files.
    /// </summary>
    public static class SettingsManipulator
    {
        /// <summary>
        /// Multiline makes ^ and $ match at each line start and end, so only whole "key=value"
        /// lines are rewritten. With CRLF files the captured value keeps the trailing \r, which the
        /// replacement drops.
        /// </summary>
        private static readonly Regex _pfcGwRegex = new Regex("^(default-gw-1-ipaddr=)(.+)$", RegexOptions.Multiline);
        private static readonly Regex _pfcIpRegex = new Regex("^(ip-address-eth0=)(.+)$", RegexOptions.Multiline);
        private static readonly Regex _pfcSubmaskRegex = new Regex("^(subnet-mask-eth0=)(.+)$", RegexOptions.Multiline);
        /// <summary>
        /// The dot is unescaped and matches any character. Whole matching lines are replaced with
        /// an empty string, so their text is removed but the line breaks stay as blank lines.
        /// </summary>
        private static readonly Regex _pfcNetworkDataRegex = new Regex("^network.(?:data|version)=(.+)$", RegexOptions.Multiline);

        /// <summary>
        /// The greedy (.+) runs to the last "/&gt; on the same line. A single-line file with
        /// several Data elements would have everything between them replaced.
        /// </summary>
        private static readonly Regex _normalGwRegex = new Regex("(<Data name=\"aucGatewayAddress\" type=\"6\" value=\"0x)(.+)(\"/>)", RegexOptions.Multiline);
        private static readonly Regex _normalIpRegex = new Regex("(<Data name=\"aucIpAddress\" type=\"6\" value=\"0x)(.+)(\"/>)", RegexOptions.Multiline);
        private static readonly Regex _normalSubmaskRegex = new Regex("(<Data name=\"aucSubnetMask\" type=\"6\" value=\"0x)(.+)(\"/>)", RegexOptions.Multiline);

        /// <summary>
        /// Doubled braces are literal JSON braces for string.Format. Values are inserted without
        /// JSON escaping, so they must not contain quotes or backslashes.
        /// </summary>
        private static readonly string _ipSettingsCfgTemplate = "{{\r\n\"config_type\" : \"{0}\",\r\n\"ip_address\" : \"{1}\",\r\n\"subnet_mask\" : \"{2}\",\r\n\"default_gateway\" : \"{3}\"\r\n}}";

        /// <summary>
        /// Replaces ip settings inside CFG archive contents.
        /// </summary>
        /// <param name="isPfc">Whether the CFG is for a PFC.</param>
        /// <param name="info">The new IP settings.</param>
        /// <param name="contents">The original CFG file contents.</param>
        /// <returns>The updated CFG file contents with the new IP settings.</returns>
        public static string ReplaceIpSettings(bool isPfc, IControllerInformation info, string contents)
        {
            if (isPfc)
            {
                // ${1} is used instead of $1 because the address begins with a digit, and
                // "$1192..." would be read as group 11.
                contents = _pfcGwRegex.Replace(contents, $"${{1}}{info.Identification.GatewayAddress}");
                contents = _pfcIpRegex.Replace(contents, $"${{1}}{info.Communication.Address}");
                contents = _pfcSubmaskRegex.Replace(contents, $"${{1}}{info.Identification.SubnetMask}");
                contents = _pfcNetworkDataRegex.Replace(contents, "");
            }
            else
            {
                // Groups 1 and 3 keep the XML around the value, so only the hex digits after "0x"
                // change.
                contents = _normalGwRegex.Replace(contents, $"${{1}}{AddressToAucString(info.Identification.GatewayAddress)}${{3}}");
                contents = _normalIpRegex.Replace(contents, $"${{1}}{AddressToAucString(info.Communication.Address)}${{3}}");
                contents = _normalSubmaskRegex.Replace(contents, $"${{1}}{AddressToAucString(info.Identification.SubnetMask)}${{3}}");
            }
            
            return contents;
        }

        private static string AddressToAucString(string address)
        {
            // If parsing fails, the input string is returned as it is and written unchanged after
            // "0x".
            if(System.Net.IPAddress.TryParse(address, out System.Net.IPAddress ipAddress))
            {
                return string.Join("", ipAddress.GetAddressBytes().Select(x => x.ToString("X2")));
            }

            return address;
        }

        /// <summary>
        /// Replaces ip settings inside CFG archive file.
        /// </summary>
        /// <param name="filePath">Path of the original CFG file.</param>
        /// <param name="isPfc">Whether the CFG is for a PFC.</param>
        /// <param name="info">The new IP settings.</param>
        public static void ReplaceIpSettingsInFile(string filePath, bool isPfc, IControllerInformation info)
        {
            string newContents = ReplaceIpSettings(isPfc, info, File.ReadAllText(filePath));
            File.WriteAllText(filePath, newContents);
        }

        /// <summary>
        /// Replaces ip settings inside CFG archive stream.
        /// </summary>
        /// <param name="input">The stream with the original CFG file contents.</param>
        /// <param name="isPfc">Whether the CFG is for a PFC.</param>
        /// <param name="info">The new IP settings.</param>
        public static Stream ReplaceIpSettingsInStream(Stream input, bool isPfc, IControllerInformation info)
        {
            // The reader is not disposed, so the input stream stays open for the caller.
            string newContents = ReplaceIpSettings(isPfc, info, new StreamReader(input).ReadToEnd());
            var output = new MemoryStream();
            // The writer is flushed but not disposed, because disposing it would close the
            // returned MemoryStream. It uses UTF-8 without a byte-order mark.
            var writer = new StreamWriter(output);
            writer.Write(newContents);
            writer.Flush();
            // The stream is rewound so callers read the new contents from the start.
            output.Seek(0, SeekOrigin.Begin);
            return output;
        }

        /// <summary>
        /// Creates an external ip setting file.
        /// </summary>
        public static void CreateIpSettingsCfgFile(string filePath, IControllerInformation info)
        {
            string settingType;
            switch(info.Identification.IpMode)
            {
                case IpMode.BootP:
                    settingType = "bootp";
                    break;

                case IpMode.DHCP:
                    settingType = "dhcp";
                    break;

                // Any mode other than BootP or DHCP is written as "static".
                default:
                    settingType = "static";
                    break;
            }
            string contents = string.Format(_ipSettingsCfgTemplate,
                settingType,
                info.Communication.Address,
                info.Identification.SubnetMask,
                info.Identification.GatewayAddress);
            File.WriteAllText(filePath, contents);
        }
    }
}
