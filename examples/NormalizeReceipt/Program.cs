/*
 * Reads a raw receipt as JSON from standard input and normalizes it with ReceiptRawNormalizer. On
 * success it prints the result as indented JSON and exits with 0. If totals cannot be reconciled,
 * it prints the error message to standard error and exits with 1.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using Platform.Receipts.Primitives.Documents;
using Platform.Receipts.Primitives.Documents.Modifiers;

// Web defaults make property names camelCase and case-insensitive. Relaxed escaping writes
// non-ASCII names, such as Cyrillic, unescaped.
var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var raw = JsonSerializer.Deserialize<ReceiptRaw>(Console.OpenStandardInput(), options);
try
{
    Console.WriteLine(JsonSerializer.Serialize(ReceiptRawNormalizer.Normalize(raw), options));
    return 0;
}
catch (TotalsMismatchException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
