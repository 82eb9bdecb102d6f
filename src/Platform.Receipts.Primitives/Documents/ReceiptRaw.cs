/*
 * Holds the receipt as read from JSON: the paid total, an optional check discount and markup, and
 * the raw items.
 */
using System.Collections.Generic;

namespace Platform.Receipts.Primitives.Documents {
    public sealed record ReceiptRaw
    {
        public long Total { get; init; }
        /// <summary>
        /// Discounts are negative amounts in the tests, for example -100.
        /// </summary>
        public long? Discount { get; init; }
        public long? Markup { get; init; }
        public IReadOnlyList<ReceiptRawItem> Items { get; init; }
    }
}
