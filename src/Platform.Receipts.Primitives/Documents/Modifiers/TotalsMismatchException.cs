/*
 * Normalization throws this when the paid total and the item totals cannot be reconciled.
 */
using System;

namespace Platform.Receipts.Primitives.Documents.Modifiers {
    public sealed class TotalsMismatchException(string message) : Exception(message);
}
