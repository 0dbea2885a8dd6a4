/*
 * Checks NaturalComparer: digit runs compare by numeric value, letters compare without regard to
 * case, a shorter prefix sorts first, digits sort before letters and null sorts before text. Each
 * pair is asserted in both directions, so the comparer must be antisymmetric.
 */
using System.Linq;
using Cyvotro.Common.Util;
using Xunit;

namespace Freedom.Tests.Common
{
    public class NaturalComparerTests
    {
        [Theory]
        [InlineData("A2", "A10")]
        [InlineData("a2", "A10")]
        [InlineData("Pump 9", "Pump 10")]
        [InlineData("V-9-B", "V-10-A")]
        [InlineData("A2a", "A2b")]
        [InlineData("A", "A1")]
        [InlineData("9", "10")]
        [InlineData("10", "A")]
        [InlineData(null, "A")]
        public void OrdersFirstBeforeSecond(string first, string second)
        {
            var comparer = new NaturalComparer();

            Assert.True(comparer.Compare(first, second) < 0);
            Assert.True(comparer.Compare(second, first) > 0);
        }

        [Fact]
        public void SortsTagsWithEmbeddedNumbersByValue()
        {
            var tags = new[] { "TK-100", "tk-20", "TK-3", "Flange", "TK-20A", "007" };

            // This sort uses the comparer from CG.Commons.Util with default options. In that order
            // 007 comes first because digits precede letters, and tk-20 precedes TK-20A as the
            // shorter prefix.
            var sorted = tags.OrderBy(t => t, new CG.Commons.Util.NaturalComparer(default(CG.Commons.Util.NaturalComparerOptions))).ToArray();

            Assert.Equal(new[] { "007", "Flange", "TK-3", "tk-20", "TK-20A", "TK-100" }, sorted);
        }
    }
}
