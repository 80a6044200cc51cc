/*
 * Encodes and decodes DHCPv4 options as code, length and value byte sequences. buildDhcpOption
 * emits one option, while parseDhcpOptions walks a buffer option by option until the End code,
 * skipping Pad bytes, and returns the options in buffer order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace DhcpDotNet
{
    public class Dhcpv4Option
    {
        public Dhcpv4OptionIds optionId { get; set; } // Optionscode Code
        public byte optionIdBytes { get; set; } = 0; //  Option code Byte
        public byte optionLength { get; set; } = 0; // Optionen Laenge
        public byte[] optionValue { get; set; } = new byte[0]; // Optionswert

 
        public byte[] buildDhcpOption ()
        {
            // optionIdBytes is replaced only when optionId is a defined enum member; otherwise its
            // current value (default 0) is written.
            if ( Enum.IsDefined(typeof(Dhcpv4OptionIds), optionId) ) {
                var convert = Convert.ChangeType(optionId, optionId.GetTypeCode());
                optionIdBytes = Convert.ToByte(convert);
            }

            // optionLength is not derived from optionValue, so the caller must keep them matching;
            // code 3, length 2 and value {10,11} give {3,2,10,11}.
            return (new byte[] { optionIdBytes, optionLength }).Concat(optionValue).ToArray();
        }

        public List<Dhcpv4Option> parseDhcpOptions(byte [] pPayload)
        {
            List<Dhcpv4Option> result = new List<Dhcpv4Option>();

            using (System.IO.MemoryStream memStream = new System.IO.MemoryStream(pPayload)) {
                using ( System.IO.BinaryReader bReader = new System.IO.BinaryReader(memStream) ) {
                    bool nextOpt = false;
                    do {
                        // If the buffer runs out before an End code, ReadByte throws
                        // EndOfStreamException.
                        byte tmpOptId = bReader.ReadByte();
                        byte tmpOptLengt = 0;
                        byte[] tmpValue = null;

                        // In a do-while, continue jumps to the condition, and nextOpt is still
                        // false, so reading resumes at the next byte.
                        if ( tmpOptId.Equals((byte)Dhcpv4OptionIds.Pad) ) {
                            // Pad: a single byte without length or value.
                            continue;
                        }
                        if ( !tmpOptId.Equals((byte)Dhcpv4OptionIds.End) ) {
                            tmpOptLengt = bReader.ReadByte();
                            tmpValue = bReader.ReadBytes(Convert.ToInt32(tmpOptLengt));

                            // Unknown codes are kept, cast to undefined enum values.
                            Dhcpv4Option tmpDhcpOption = new Dhcpv4Option() {
                                optionId = (Dhcpv4OptionIds)tmpOptId,
                                optionIdBytes = tmpOptId,
                                optionLength = tmpOptLengt,
                                optionValue = tmpValue
                            };

                            result.Add(tmpDhcpOption);
                        } else {
                            nextOpt = true;
                        }
                    } while ( !nextOpt );
                }
            }
            return result;
        }

      }
}
