/*
 * Keeps controller addresses as numbered Controller entries, read as number-address pairs or as
 * plain addresses, and adds or removes them through the Section base helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [Controllers] section: the controllers' addresses as Controller1, Controller2, ...
    /// </summary>
    public class ControllersSection : Section
    {
        public ControllersSection() : base("Controllers") { }

        public IEnumerable<KeyValuePair<int, string>> GetControllers()
        {
            // Pairs each entry's number with its address, so Controller2 gives (2, address).
            return GetNumberedEntries<NumberedEntry>("Controller").Select(x => new KeyValuePair<int, string>(x.Number, x.Value));
        }

        public IEnumerable<string> GetControllerAddresses()
        {
            return GetControllers().Select(x => x.Value);
        }

        public void AddController(string address)
        {
            AddNumberedEntry("Controller", address);
        }

        public void RemoveController(string address)
        {
            // Matches ignore case, so "Host1" also selects an entry stored as "host1".
            RemoveNumberedEntries("Controller", x => string.Equals(x.Value, address, StringComparison.OrdinalIgnoreCase));
        }

        public void RemoveControllers()
        {
            RemoveNumberedEntries("Controller", x => true);
        }
    }
}
