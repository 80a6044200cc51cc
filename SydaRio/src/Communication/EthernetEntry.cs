using System;
using System.Collections.Generic;
using System.Linq;
using SydaRio.ViewModels;

namespace SydaRio.Communication
{
    /// <summary>
    /// An address filter as typed on the controller page: four segments, each a number, "*" or a
    /// range such as "[10-20]" or "1[0-3]" (see Permutations), optionally followed by a comment,
    /// e.g. "192.168.1.[10-20] Hall 2".
    /// </summary>
    public class EthernetEntry
    {
        /// <exception cref="FormatException">The text holds no valid address pattern.</exception>
        public EthernetEntry(string text)
        {
            text = (text ?? "").Trim();
            var space = text.IndexOfAny(new[] { ' ', '\t' });
            IpAddress = space < 0 ? text : text.Substring(0, space);
            Name = space < 0 ? "" : text.Substring(space + 1).Trim();

            var segments = IpAddress.Split('.');
            if (segments.Length != 4 || segments.Any(x => !GetSegmentValues(x).Any()))
            {
                throw new FormatException($"'{IpAddress}' is no address pattern.");
            }
        }

        /// <summary>
        /// The address pattern.
        /// </summary>
        public string IpAddress { get; private set; }

        /// <summary>
        /// The comment, empty if there is none.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Every address the pattern stands for, in ascending order.
        /// </summary>
        public IEnumerable<string> GetMatchingAddresses(string pattern)
        {
            IEnumerable<string> result = new[] { "" };
            foreach (var segment in pattern.Split('.'))
            {
                var values = GetSegmentValues(segment).ToList();
                result = result.SelectMany(prefix => values.Select(value => prefix.Length == 0 ? value.ToString() : prefix + "." + value));
            }
            return result;
        }

        private static IEnumerable<int> GetSegmentValues(string segment)
        {
            IEnumerable<int> values;
            try
            {
                values = (segment.Contains("[") ? Permutations.GetLimitedPermutations(segment, false) : Permutations.GetPermutations(segment)).ToList();
            }
            catch (Exception)
            {
                values = Enumerable.Empty<int>();
            }
            return values.Where(x => x >= 0 && x <= 255);
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Name) ? IpAddress : IpAddress + " " + Name;
        }
    }
}
