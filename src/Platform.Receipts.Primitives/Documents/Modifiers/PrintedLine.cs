/*
 * Holds one printed receipt line; a check-discount line has null quantity and price.
 */
namespace Platform.Receipts.Primitives.Documents.Modifiers {
    public sealed record PrintedLine(string Name, decimal? Quantity, long? Price, long Total, long? Modifier);
}
