/*
 * Holds metadata about totals: whether item totals changed, and any check-level modifier.
 */
namespace Platform.Receipts.Primitives.Documents.Modifiers {
    public sealed record TotalsNormalization(int Version, bool ItemTotalsChanged, long? CheckModifier);
}
