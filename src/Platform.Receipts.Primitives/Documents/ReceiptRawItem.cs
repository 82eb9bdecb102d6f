/*
 * Holds one raw item as read from JSON, with optional discount data.
 */
namespace Platform.Receipts.Primitives.Documents {
    public sealed record ReceiptRawItem
    {
        public string Name { get; init; }
        /// <summary>
        /// Quantity is decimal, so it can be fractional: 0.5 × 798 gives 399.
        /// </summary>
        public decimal? Quantity { get; init; }
        public long? Price { get; init; }
        public long Total { get; init; }
        /// <summary>
        /// The tests derive the discount from TotalWithoutDiscount or from DiscountPercent when
        /// Discount is absent.
        /// </summary>
        public long? TotalWithoutDiscount { get; init; }
        public decimal? DiscountPercent { get; init; }
        public long? Discount { get; init; }
        public long? Markup { get; init; }
        public bool? DiscountIncludedInTotal { get; init; }
        public bool? MarkupIncludedInTotal { get; init; }
    }
}
