/*
 * Checks that VirtualTreeNodeAddress values order depth first, index by index, with a parent
 * before its children. It also checks that equal paths act as one dictionary key, and that
 * GetParent and GetCommonAncestor give addresses equal to ones built directly.
 */
namespace Veldelor.Tests.Library
{
    using System.Collections.Generic;
    using System.Linq;
    using Veldelor.Technology.UI;
    using Xunit;

    public class VirtualTreeNodeAddressTests
    {
        [Fact]
        public void AddressesOrderDepthFirstAndEqualAddressesAreOneKey()
        {
            var addresses = new[]
            {
                new VirtualTreeNodeAddress(1, 3), new VirtualTreeNodeAddress(10), new VirtualTreeNodeAddress(1, 2, 0),
                new VirtualTreeNodeAddress(), new VirtualTreeNodeAddress(new VirtualTreeNodeAddress(1, 2), 5),
                new VirtualTreeNodeAddress(1, 2), new VirtualTreeNodeAddress(2),
            };

            // Indexes compare as numbers, not text, so 2 comes before 10. The empty root comes
            // first, and 1.2 comes before 1.2.0, which comes before 1.3. The address built from
            // (1, 2) plus 5 sorts as 1.2.5.
            var ordered = addresses.OrderBy(address => address).Select(address => string.Join(".", address.Addresses));
            Assert.Equal(new[] { "", "1.2", "1.2.0", "1.2.5", "1.3", "2", "10" }, ordered);

            var names = new Dictionary<VirtualTreeNodeAddress, string> { { new VirtualTreeNodeAddress(1, 2), "node" } };
            Assert.Equal("node", names[new VirtualTreeNodeAddress(1, 2, 0).GetParent()]);
            Assert.False(names.ContainsKey(new VirtualTreeNodeAddress(2, 1)));
            Assert.Equal(new VirtualTreeNodeAddress(1, 2), new VirtualTreeNodeAddress(1, 2, 3).GetCommonAncestor(new VirtualTreeNodeAddress(1, 2, 7)));
        }
    }
}
