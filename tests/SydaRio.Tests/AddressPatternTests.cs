/*
 * Checks that a lone * in an address segment expands to the 254 values 1 through 254, so 0 and 255
 * are left out.
 */
using System.Linq;
using SydaRio.ViewModels;
using Xunit;

namespace SydaRio.Tests
{
    public class AddressPatternTests
    {
        [Fact]
        public void WildcardSegmentCoversUsableHostAddresses()
        {
            var values = Permutations.GetPermutations("*").ToList();
            Assert.Equal(254, values.Count);
            Assert.Equal(1, values.First());
            Assert.Equal(254, values.Last());
        }
    }
}
