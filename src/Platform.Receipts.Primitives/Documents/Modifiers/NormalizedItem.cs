/*
 * Holds one normalized item: its charged total, any modifier, and the printed total.
 */
namespace Platform.Receipts.Primitives.Documents.Modifiers {
    public sealed record NormalizedItem(long Total, long? Modifier, long PrintedTotal);
}
