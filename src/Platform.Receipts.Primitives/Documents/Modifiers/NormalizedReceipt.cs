/*
 * Holds the result of normalization: the receipt total and modifier, the per-item results, the
 * printed lines, two text fields explaining applied and excluded adjustments, and totals metadata.
 */
using System.Collections.Generic;

namespace Platform.Receipts.Primitives.Documents.Modifiers {
    public sealed record NormalizedReceipt(
        long Total,
        long? Modifier,
        IReadOnlyList<NormalizedItem> Items,
        IReadOnlyList<PrintedLine> Lines,
        string Explanation,
        string Excluded,
        TotalsNormalization Totals);
}
