/*
 * Reconciles a raw receipt's item lines with its paid total and builds a normalized receipt. Each
 * raw item first becomes a Modifiers record, which fills in a missing discount or markup and
 * guesses whether it is already inside the item total. One to three hypotheses about those
 * inclusion flags are each read against the paid total. The reading with the smallest unexplained
 * gap wins, and Normalize throws if that gap exceeds 10% of the larger of the total and the item
 * sum. Any remaining gap is then booked on one rounded item or spread over the items, and printed
 * lines are rebuilt from the chosen reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform.Receipts.Primitives.Documents.Modifiers {
public static class ReceiptRawNormalizer
{
        /// <summary>
        /// Amounts are longs in minor units, so 12345 means 123.45, which is how Money formats it.
        /// </summary>
        public const long MinorUnitsPerCurrencyUnit = 100;
        /// <summary>
        /// Evaluates to one minor unit, so a line total that is off by one minor unit from price
        /// times quantity still counts as a match.
        /// </summary>
        private const long LineTolerance = MinorUnitsPerCurrencyUnit / 100;
        public const decimal MaxUnexplainedMismatchShare = 0.10M;

        /// <summary>
        /// How a check-level modifier relates to the items. None, SummaryOfItems and
        /// SummaryOfHidden apply when the items already add up to the paid total. OnCheck applies
        /// when the printed value explains the gap, and NotPrinted or Unexplained when nothing
        /// does.
        /// </summary>
        private enum CheckModifierRole
        {
            None,
            SummaryOfItems,
            SummaryOfHidden,
            OnCheck,
            NotPrinted,
            Unexplained
        }

        public static NormalizedReceipt Normalize(ReceiptRaw raw)
        {
            var items = raw.Items.Select(Modifiers.Of).ToArray();
            // Null only when both check-level fields are absent, so a printed zero stays distinct
            // from no modifier; Discount -500 with no Markup gives -500.
            long? printedCheckModifier = raw.Discount is null && raw.Markup is null ? null : (raw.Discount ?? 0) + (raw.Markup ?? 0);
            // OrderBy is stable, so when readings tie on Unexplained the model-flags hypothesis,
            // yielded first, wins.
            var readingPool = Hypotheses(items).Select(hypothesis => Read(raw.Total, items, hypothesis, printedCheckModifier)).OrderBy(x => x.Unexplained);
            var reading = readingPool.First();

            // Total 10000 and item sum 9500 allow up to 1000 unexplained, so a 500 gap passes and
            // is covered as a compensation.
            var tolerance = Math.Max(Math.Abs(raw.Total), Math.Abs(reading.ItemsAfter)) * MaxUnexplainedMismatchShare;
            if (reading.Unexplained > tolerance)
                throw new TotalsMismatchException(
                    $"Total {Money(raw.Total)} differs from items sum {Money(reading.ItemsAfter)} by {Money(reading.Extra)}, " +
                    $"not explained by printed modifiers ({Money(printedCheckModifier)}) and exceeding {MaxUnexplainedMismatchShare:P0} ({reading.Hypothesis})");

            // ToArray copies After, so the adjustments below leave the Reading intact for
            // PrintedLines.
            var totals = reading.After.ToArray();
            var modifiers = items.Select(x => (x.Discount ?? 0) + (x.Markup ?? 0)).ToArray();
            // A sub-unit gap that makes exactly one fractional item whole goes to that item alone;
            // other non-zero gaps are spread by item totals. Totals 10050 and 20000 with paid
            // 30100 give Extra 50, only item 0 becomes whole, and it ends at 10100 with modifier
            // 50.
            var rounded = RoundedItem(reading.Extra, totals);
            if (rounded is { } index)
            {
                totals[index] += reading.Extra;
                modifiers[index] += reading.Extra;
            }
            else if (reading.Extra != 0)
            {
                var distribution = Allocate(reading.Extra, totals);
                for (var x = 0; x < totals.Length; x++)
                {
                    totals[x] += distribution[x];
                    modifiers[x] += distribution[x];
                }
            }
            else if (reading.Hidden != 0)
            {
                // With no gap, a hidden check modifier only moves into the item modifiers, because
                // the totals already add up to the paid total.
                var distribution = Allocate(reading.Hidden, totals);
                for (var x = 0; x < totals.Length; x++)
                    modifiers[x] += distribution[x];
            }

            // Item modifiers that net to zero are stored as null, and the raw total is kept next
            // to the normalized one.
            var normalized = totals.Select((total, i) => new NormalizedItem(total, modifiers[i] == 0 ? null : modifiers[i], raw.Items[i].Total)).ToArray();
            // The receipt modifier is null when all item modifiers net to zero. Totals records
            // whether any item total changed and carries Extra only for an OnCheck reading whose
            // gap was not taken as rounding.
            return new NormalizedReceipt(
                raw.Total,
                modifiers.Sum() == 0 ? null : modifiers.Sum(),
                normalized,
                PrintedLines(raw, items, reading),
                reading.Describe() + (rounded.HasValue ? $"; {Money(reading.Extra)} is the rounding of item {rounded.Value + 1} «{items[rounded.Value].Name}»" : null),
                Excluded: reading.Unexplained > 0 ? $"Unexplained mismatch {Money(reading.Extra)} between total {Money(raw.Total)} and items sum {Money(reading.ItemsAfter)} is covered by a compensation modifier" : null,
                Totals: new TotalsNormalization(
                    1,
                    raw.Items.Where((item, i) => item.Total != totals[i]).Any(),
                    reading.Role == CheckModifierRole.OnCheck && rounded == null ? reading.Extra : null));
        }

        /// <summary>
        /// Returns the index of the single item whose total has a fractional part and becomes whole
        /// once amount is added. It returns null for zero, for one whole unit or more in either
        /// direction, and when no item or several items qualify.
        /// </summary>
        public static int? RoundedItem(long amount, IReadOnlyList<long> totals)
        {
            int? unique = null;
            if (amount is 0 || Math.Abs(amount) >= MinorUnitsPerCurrencyUnit)
                return null;
            for (var i = 0; i < totals.Count; i++)
            {
                var fractional = totals[i] % MinorUnitsPerCurrencyUnit != 0;
                var wholeWithAmount = (totals[i] + amount) % MinorUnitsPerCurrencyUnit == 0;
                if (fractional && wholeWithAmount)
                {
                    if (unique.HasValue)
                        return null;
                    unique = i;
                }
            }
            return unique;
        }

        /// <summary>
        /// Splits amount in proportion to weights, treating negative weights as zero, and each
        /// share is rounded away from zero. For a non-empty list the parts sum to amount because
        /// the remainder goes to the first largest weight: 100 over weights 1,1,1 gives 33 each,
        /// remainder 1, so 34,33,33. If all weights are zero or negative, index 0 takes everything.
        /// </summary>
        public static long[] Allocate(long amount, IReadOnlyList<long> weights)
        {
            var result = new long[weights.Count];
            if (result.Length == 0 || amount == 0)
                return result;
            var nonNegativeWeights = weights.Select(w => Math.Max(w, 0)).ToArray();
            var weightSum = nonNegativeWeights.Sum();
            if (weightSum == 0)
            {
                result[0] = amount;
                return result;
            }
            for (var i = 0; i < result.Length; i++)
                result[i] = (long) Math.Round(amount * (decimal) nonNegativeWeights[i] / weightSum, MidpointRounding.AwayFromZero);
            var remainder = amount - result.Sum();
            var largest = Array.IndexOf(nonNegativeWeights, nonNegativeWeights.Max());
            result[largest] += remainder;
            return result;
        }

        /// <summary>
        /// Per-item data read by the hypotheses: discount and markup, possibly derived, inclusion
        /// flags that are null when unknown, Hint, and price times quantity in minor units.
        /// </summary>
        private sealed record Modifiers(
            string Name,
            decimal? Quantity,
            long? Price,
            long Total,
            long? Discount,
            long? Markup,
            bool? DiscountIncluded,
            bool? MarkupIncluded,
            bool? Hint,
            long? PriceQuantity)
        {
            public static Modifiers Of(ReceiptRawItem item)
            {
                // Price is in minor units, so the rounded product is the expected pre-modifier
                // line total; 1999 × 1.5 = 2998.5 rounds to 2999.
                var priceQuantity = item.Price is { } price && item.Quantity is { } quantity ? (long?)Math.Round(price * quantity, MidpointRounding.AwayFromZero) : null;
                var discount = item.Discount;
                var markup = item.Markup;
                var discountIncluded = item.DiscountIncludedInTotal;
                var markupIncluded = item.MarkupIncludedInTotal;
                // A differing pre-discount total becomes a discount if lower than Total, otherwise
                // a markup unless one exists. Either way it is marked included, since Total is the
                // value after it.
                if (discount is null && item.TotalWithoutDiscount is { } withoutDiscount && withoutDiscount != item.Total)
                {
                    var amount = item.Total - withoutDiscount;
                    if (amount < 0)
                    {
                        discount = amount;
                        discountIncluded = true;
                    }
                    else if (markup is null)
                    {
                        markup = amount;
                        markupIncluded = true;
                    }
                }
                else if (discount is null && item.DiscountPercent is not null && priceQuantity is { } quantityTotal && quantityTotal > item.Total)
                {
                    // A percent with no amount turns the shortfall of Total below price times
                    // quantity into the discount, so 1000 expected and 900 paid give -100.
                    discount = item.Total - quantityTotal;
                    discountIncluded = true;
                }

                var sum = (discount ?? 0) + (markup ?? 0);
                // True when the product plus the modifiers matches Total within tolerance, meaning
                // Total includes them; false when the product alone matches Total; otherwise null.
                // Product 1000, discount -100 and Total 900 give true.
                bool? hint = sum != 0 && priceQuantity is { } q ? Math.Abs(q - (item.Total - sum)) <= LineTolerance ? true : Math.Abs(q - item.Total) <= LineTolerance ? false : null : null;
                return new Modifiers(item.Name, item.Quantity, item.Price, item.Total, discount, markup, discountIncluded, markupIncluded, hint, priceQuantity);
            }

        }

        /// <summary>
        /// Per-item guesses of whether discount and markup are already inside Total; SameAs ignores
        /// Name.
        /// </summary>
        private sealed record Hypothesis(string Name, bool[] DiscountIncluded, bool[] MarkupIncluded)
        {
            public bool SameAs(Hypothesis other) => DiscountIncluded.SequenceEqual(other.DiscountIncluded) && MarkupIncluded.SequenceEqual(other.MarkupIncluded);
        }

        private static bool[] Fill(IReadOnlyList<Modifiers> items, bool value) => items.Select(_ => value).ToArray();

        /// <summary>
        /// Model flags use the explicit flag, then Hint, then true. A later guess is skipped when
        /// its flags repeat an earlier one, so an empty receipt yields only the model.
        /// </summary>
        private static IEnumerable<Hypothesis> Hypotheses(IReadOnlyList<Modifiers> items)
        {
            var model = new Hypothesis("model flags",
                items.Select(x => x.DiscountIncluded ?? x.Hint ?? true).ToArray(),
                items.Select(x => x.MarkupIncluded ?? x.Hint ?? true).ToArray());
            var included = new Hypothesis("all included", Fill(items, true), Fill(items, true));
            var excluded = new Hypothesis("all excluded", Fill(items, false), Fill(items, false));
            yield return model;
            if (!model.SameAs(included))
                yield return included;
            if (!model.SameAs(excluded) && !included.SameAs(excluded))
                yield return excluded;
        }

        /// <summary>
        /// After and ItemsAfter are the item totals and their sum under the hypothesis, and Extra
        /// is paid minus that sum. Hidden is a printed check modifier not matched by item
        /// modifiers, and Unexplained is the size of a gap nothing accounts for.
        /// </summary>
        private sealed record Reading(
            Hypothesis Hypothesis,
            long[] After,
            long ItemsAfter,
            long Extra,
            long Hidden,
            long Unexplained,
            CheckModifierRole Role)
        {
            public string Describe() => $"items: {Hypothesis.Name}; check modifier: {Role}";
        }

        /// <summary>
        /// Adds each modifier not assumed included, so an excluded discount of -100 on Total 1000
        /// reads as 900.
        /// </summary>
        private static Reading Read(long paid, IReadOnlyList<Modifiers> items, Hypothesis hypothesis, long? printedCheckModifier)
        {
            var totals = items.Select((x, i) => x.Total +
                (hypothesis.DiscountIncluded[i] ? 0 : x.Discount ?? 0) +
                (hypothesis.MarkupIncluded[i] ? 0 : x.Markup ?? 0)).ToArray();
            var itemsAfter = totals.Sum();
            var itemModifiers = items.Sum(x => (x.Discount ?? 0) + (x.Markup ?? 0));
            var extra = paid - itemsAfter;

            if (extra == 0) // same as itemsAfter == paid
            {
                // Printed -300 against item modifiers of -100 leaves -200 hidden.
                var hidden = printedCheckModifier is { } v && v != itemModifiers ? v - itemModifiers : 0;
                var role = printedCheckModifier is null
                    ? CheckModifierRole.None
                    : hidden == 0 ? CheckModifierRole.SummaryOfItems : CheckModifierRole.SummaryOfHidden;
                return new Reading(hypothesis, totals, itemsAfter, 0, hidden, 0, role);
            }
            {
                // The gap is explained when the printed value equals it, or equals the item
                // modifiers plus it. Item sum 10000, paid 9500 and printed -500 give OnCheck.
                if (printedCheckModifier is { } v && (v == extra || v == itemModifiers + extra))
                    return new Reading(hypothesis, totals, itemsAfter, extra, 0, 0, CheckModifierRole.OnCheck);
                return new Reading(hypothesis, totals, itemsAfter, extra, 0, Math.Abs(extra),
                    printedCheckModifier != null ? CheckModifierRole.Unexplained : CheckModifierRole.NotPrinted);
            }
        }

        /// <summary>
        /// Uses After, the totals before any rounding or spreading done in Normalize. An item with
        /// modifiers shows its pre-modifier amount plus the modifier, unless the product matches
        /// the after-modifier total but not the pre-modifier one. In that case it is one line with
        /// no modifier.
        /// </summary>
        private static IReadOnlyList<PrintedLine> PrintedLines(ReceiptRaw raw, IReadOnlyList<Modifiers> items, Reading reading)
        {
            var lines = new List<PrintedLine>();
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var printedModifiers = (item.Discount ?? 0) + (item.Markup ?? 0);
                var after = reading.After[i];
                var withoutModifiers = after - printedModifiers;
                var needsMultiplication = printedModifiers != 0 && item.PriceQuantity is { } q && Math.Abs(q - after) <= LineTolerance &&
                                          Math.Abs(q - withoutModifiers) > LineTolerance;
                lines.Add(!needsMultiplication && printedModifiers != 0
                    ? new PrintedLine(item.Name, item.Quantity, item.Price, withoutModifiers, printedModifiers)
                    : new PrintedLine(item.Name, item.Quantity, item.Price, after, null));
            }

            // An explained check modifier gets its own zero-amount line, labelled as a discount or
            // markup by its sign.
            if (reading.Role == CheckModifierRole.OnCheck)
                lines.Add(new PrintedLine(reading.Extra < 0 ? "скидка на чек" : "наценка на чек", null, null, 0, reading.Extra));
            return lines;
        }

        /// <summary>
        /// Formats with two decimals (-12345 as -123.45) using the current culture's separator;
        /// null becomes none.
        /// </summary>
        private static string Money(long? minorUnits) => minorUnits is { } units ? ((decimal) units / MinorUnitsPerCurrencyUnit).ToString("0.00") : "none";
    }
}
