/*
 * Runs Normalize end to end on receipts built with small helpers. Each test checks item totals and
 * modifiers, the printed lines, the explanation texts and the totals metadata.
 */
using System.Linq;
using Platform.Receipts.Primitives.Documents;
using Platform.Receipts.Primitives.Documents.Modifiers;
using Xunit;

namespace Platform.Receipts.Primitives.Tests {
    public class NormalizeTests
    {
        private static ReceiptRawItem Item(string name, decimal quantity, long price, long total) =>
            new() { Name = name, Quantity = quantity, Price = price, Total = total };

        /// <summary>
        /// The paid argument becomes ReceiptRaw.Total; tests add a check Discount with a with
        /// expression.
        /// </summary>
        private static ReceiptRaw Receipt(long paid, params ReceiptRawItem[] items) => new() { Total = paid, Items = items };

        private static long[] Totals(NormalizedReceipt receipt) => receipt.Items.Select(x => x.Total).ToArray();

        private static long?[] Modifiers(NormalizedReceipt receipt) => receipt.Items.Select(x => x.Modifier).ToArray();

        [Fact]
        public void DiscountOnCheckIsSpreadOverItems()
        {
            // The items sum to 1000 and 900 is paid. The -100 check discount splits over weights
            // 500 and 500 into -50 each, giving 450 each.
            var receipt = ReceiptRawNormalizer.Normalize(Receipt(900, Item("Milk", 1, 500, 500), Item("Bread", 2, 250, 500)) with { Discount = -100 });

            Assert.Equal(new long[] { 450, 450 }, Totals(receipt));
            Assert.Equal(new long?[] { -50, -50 }, Modifiers(receipt));
            Assert.Equal(-100, receipt.Modifier);
            // The final printed line carries the check discount: total 0, modifier -100.
            Assert.Equal(new PrintedLine("скидка на чек", null, null, 0, -100), receipt.Lines[^1]);
            Assert.Equal(-100, receipt.Totals.CheckModifier);
        }

        [Fact]
        public void RoundingGoesToTheOneFractionalItem()
        {
            // 0.5 × 798 = 399, plus 600, is 999 against 1000 paid. The 1 goes to the fractional
            // item, giving 400 with modifier 1.
            var receipt = ReceiptRawNormalizer.Normalize(Receipt(1000, Item("Cheese", 0.5M, 798, 399), Item("Tea", 1, 600, 600)));

            Assert.Equal(new long[] { 400, 600 }, Totals(receipt));
            Assert.Equal(new long?[] { 1, null }, Modifiers(receipt));
            Assert.Contains("rounding of item 1 «Cheese»", receipt.Explanation);
            Assert.Null(receipt.Totals.CheckModifier);
        }

        [Fact]
        public void ItemDiscountIsAppliedOnlyWhenLeftOutOfTotal()
        {
            // Here the item total is 1000 with a -100 discount and 900 paid. The discount is
            // applied, giving 900 charged and 1000 printed, and ItemTotalsChanged is set.
            var excluded = ReceiptRawNormalizer.Normalize(Receipt(900, Item("Milk", 2, 500, 1000) with { Discount = -100 }));
            // The total already includes the discount, so the printed total stays 900 and no
            // totals change.
            var included = ReceiptRawNormalizer.Normalize(Receipt(900, Item("Milk", 2, 500, 900) with { Discount = -100 }));
            // The check discount equals the item discounts, so no separate CheckModifier remains.
            var summed = ReceiptRawNormalizer.Normalize(Receipt(900, Item("Milk", 2, 500, 1000) with { Discount = -100 }) with { Discount = -100 });

            Assert.Equal(new NormalizedItem(900, -100, 1000), excluded.Items.Single());
            Assert.True(excluded.Totals.ItemTotalsChanged);
            Assert.Equal(new NormalizedItem(900, -100, 900), included.Items.Single());
            Assert.False(included.Totals.ItemTotalsChanged);
            Assert.Equal(new NormalizedItem(900, -100, 1000), summed.Items.Single());
            Assert.Null(summed.Totals.CheckModifier);
        }

        [Fact]
        public void CheckDiscountSummingHiddenOnesKeepsTotals()
        {
            // The item totals already equal the 900 paid, yet the -100 check discount still shows
            // as -50 modifiers without changing the totals.
            var receipt = ReceiptRawNormalizer.Normalize(Receipt(900, Item("Milk", 1, 450, 450), Item("Bread", 1, 450, 450)) with { Discount = -100 });

            Assert.Equal(new long[] { 450, 450 }, Totals(receipt));
            Assert.Equal(new long?[] { -50, -50 }, Modifiers(receipt));
        }

        [Fact]
        public void UnexplainedDifferenceIsCompensatedUpToItsShare()
        {
            // 1030 paid against 1000 leaves a 30 gap, which is compensated and noted in Excluded.
            var receipt = ReceiptRawNormalizer.Normalize(Receipt(1030, Item("Milk", 2, 500, 1000)));

            Assert.Equal(new long[] { 1030 }, Totals(receipt));
            Assert.Contains("compensation", receipt.Excluded);
            // A gap of 500 against 1000 is too large to compensate, so Normalize throws.
            Assert.Throws<TotalsMismatchException>(() => ReceiptRawNormalizer.Normalize(Receipt(500, Item("Milk", 2, 500, 1000))));
        }

        [Fact]
        public void DiscountIsDerivedFromTotalWithoutDiscountOrPercent()
        {
            // Milk: 800 - 1000 gives -200. Bread: 2 × 500 = 1000, and 20% of that is -200, leaving
            // 800.
            var receipt = ReceiptRawNormalizer.Normalize(Receipt(1600,
                new ReceiptRawItem { Name = "Milk", Total = 800, TotalWithoutDiscount = 1000 },
                Item("Bread", 2, 500, 800) with { DiscountPercent = 20 }));

            Assert.Equal(new long[] { 800, 800 }, Totals(receipt));
            Assert.Equal(new long?[] { -200, -200 }, Modifiers(receipt));
        }
    }
}
