/*
 * Checks RoundedItem, which returns the index of the single item that accounts for a rounding
 * amount, or null.
 */
using Platform.Receipts.Primitives.Documents.Modifiers;
using Xunit;

namespace Platform.Receipts.Primitives.Tests {
    public class RoundedItemTests
    {
        [Fact]
        public void FindsTheOneFractionalItem() => Assert.Equal(1, ReceiptRawNormalizer.RoundedItem(1, new long[] { 600, 399 }));

        [Theory]
        [InlineData(1, 399, 199)]
        [InlineData(0, 600, 399)]
        [InlineData(101, 600, 399)]
        public void GivesNullWhenNoSingleItemExplainsTheAmount(long amount, long first, long second) =>
            Assert.Null(ReceiptRawNormalizer.RoundedItem(amount, new[] { first, second }));
    }
}
