using System.Collections.Generic;
using System.Linq;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [BootP] and [Dhcp] sections: each entry assigns an IP address to a MAC address
    /// ("00:30:DE:01:02:03=192.168.1.17").
    /// </summary>
    public class AddressAssignmentSection : Section
    {
        public AddressAssignmentSection(string name) : base(name) { }

        public IEnumerable<KeyValuePair<string, string>> GetPairs()
        {
            return Entries.Select(x => new KeyValuePair<string, string>(x.Name, x.Value));
        }
    }
}
