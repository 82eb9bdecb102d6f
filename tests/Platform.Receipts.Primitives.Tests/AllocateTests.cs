/*
 * Checks that Allocate splits an amount over weights so that the parts sum to the amount.
 */
using Platform.Receipts.Primitives.Documents.Modifiers;
using Xunit;

namespace Platform.Receipts.Primitives.Tests {
    public class AllocateTests
    {
        [Theory]
        [InlineData(-100, new long[] { 450, 450 }, new long[] { -50, -50 })]
        [InlineData(3, new long[] { 1, 3, 1 }, new long[] { 1, 1, 1 })]
        [InlineData(5, new long[] { 0, -3 }, new long[] { 5, 0 })]
        public void SplitsAmountOverWeights(long amount, long[] weights, long[] expected) =>
            Assert.Equal(expected, ReceiptRawNormalizer.Allocate(amount, weights));
    }
}
