/*
 * Reads the saved batch stops from a JSON file into a dictionary keyed by batch, keeping only
 * entries whose fields pass type and range checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Fenvaza.Desktop
{
    public static partial class BatchStops
    {
        // The file is ours but lives in a folder anyone on the account can edit: a
        // missing or damaged file is no stop at all, and an entry Save would not
        // have written is dropped rather than offered.
        private static Dictionary<string, Entry> Load()
        {
            var entries = new Dictionary<string, Entry>();
            Dictionary<string, object> root;
            try
            {
                if (!File.Exists(FilePath)) return entries;
                // A read or parse failure of the caught kinds gives the same empty result as a
                // missing file.
                root = Json.ParseObject(BoundedFile.ReadAllText(FilePath, 1024 * 1024, FileShare.Read));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                      || e is ArgumentException || e is InvalidOperationException)
            { return entries; }

            // A string is enumerable too, so it is ruled out explicitly: "lotes" must be a real
            // list.
            if (!root.TryGetValue("lotes", out var value) || value is not IEnumerable list || value is string) return entries;
            foreach (var item in list)
            {
                if (item is not IDictionary<string, object> fields) continue;
                var key = fields.TryGetValue("lote", out var k) ? k as string : null;
                var fingerprint = fields.TryGetValue("impressao", out var f) ? f as string : null;
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(fingerprint)) continue;
                if (!fields.TryGetValue("linha", out var l) || l is not int line || line < 0) continue;
                // The line may be 0, but the label item must lie in 1..MaxItem.
                if (!fields.TryGetValue("etiqueta", out var i) || i is not int labelItem || labelItem < 1 || labelItem > MaxItem) continue;
                int? items = null;
                // An absent or null "etiquetas" leaves the count unknown; a present one outside
                // 1..MaxItem, such as 0, drops the whole entry.
                if (fields.TryGetValue("etiquetas", out var n) && n != null)
                {
                    if (n is not int count || count < 1 || count > MaxItem) continue;
                    items = count;
                }
                // Only a JSON true counts; any other value reads as false.
                var records = fields.TryGetValue("registos", out var r) && r is bool b && b;
                // A missing or unreadable "quando" leaves atUtc at DateTime.MinValue instead of
                // dropping the entry.
                DateTime.TryParse(fields.TryGetValue("quando", out var q) ? q as string : null, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var atUtc);
                // A later entry for the same batch key replaces an earlier one.
                entries[key!] = new Entry(fingerprint!, new BatchStop(line, labelItem, items, records, atUtc));
            }
            return entries;
        }
    }
}
