namespace Fenvaza.Desktop;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>The language one printer is driven in, chosen marker by marker.</summary>
/// <param name="Printer">The printer this applies to.</param>
/// <param name="Language">The language id — zpl, tspl, epl, dpl or sbpl.</param>
public sealed record PrinterLanguageChoice(string Printer, string Language);

/// <summary>Which label language each printer is driven in.
/// A marker names its own printer, and the printer may not be connected then — so, as with
/// the mm of <see cref="PrinterOffsets"/>, what you choose against the printer is saved by its name.</summary>
public static class PrinterLanguages {
    /// <summary>The file on a desktop machine. It holds the machine's own choices.</summary>
    static string FilePath => Path.Combine(DesktopSettings.UserFolder, "impressoras.json");

    /// <summary>
    /// "(?!-Z)" rejects a "-Z" right after the number, so "TLP 2844-Z" is not EPL. "T?" and the
    /// optional space also take "LP2844" and "TLP 2824".
    /// </summary>
    static readonly Regex Epl = new("\\(EPL\\)|\\bT?LP ?28[24]4\\b(?!-Z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Word boundaries keep TSC or SATO inside a longer word from matching.
    /// </summary>
    static readonly Regex Tsc = new("\\bTSC\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Sato = new("\\bSATO\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The language a driver name suggests.
    /// Null when nothing in the name points at a language.</summary>
    /// <param name="driver">The Windows driver name. Null for none.</param>
    public static string? Detect(string? driver) {
        if (string.IsNullOrWhiteSpace(driver)) return null;
        // EPL reads "(EPL)" and TLP 2844 / TLP 2824 (not the TLP 2844-Z). ZPL reads as ZDesigner.
        if (Epl.IsMatch(driver)) return "epl";
        if (driver.IndexOf("ZDesigner", StringComparison.OrdinalIgnoreCase) >= 0
            || driver.IndexOf("Zebra", StringComparison.OrdinalIgnoreCase) >= 0) return "zpl";
        if (Tsc.IsMatch(driver)) return "tspl";
        if (driver.IndexOf("Datamax", StringComparison.OrdinalIgnoreCase) >= 0) return "dpl";
        if (Sato.IsMatch(driver)) return "sbpl";
        return null;
    }

    /// <summary>The printer's own choice, when it has one, or the language its driver suggests.</summary>
    /// <param name="driver">The printer's driver name.</param>
    /// <param name="choice">The choice this printer was saved with. Null for none.</param>
    public static string? Effective(string? driver, string? choice) =>
        choice switch {
            None => null,
            null => Detect(driver),
            _ => choice,
        };

    /// <summary>What one machine chose, printer by printer.</summary>
    public static IReadOnlyList<PrinterLanguageChoice> List() => Parse(ReadFile());

    /// <summary>The language one printer was saved with, the printer names case-blind.</summary>
    public static string? ChoiceFor(IEnumerable<PrinterLanguageChoice> choices, string? printer) =>
        choices.FirstOrDefault(c => string.Equals(c.Printer, printer, StringComparison.OrdinalIgnoreCase))?.Language;

    /// <summary>Keep one printer's language — or, with none, take those choices away — and
    /// write the whole list compact.</summary>
    /// <exception cref="InvalidOperationException">No printer, a language the application does not know, or no writable folder.</exception>
    public static IReadOnlyList<PrinterLanguageChoice> Save(string? printer, string? language) {
        var name = PrinterOffsets.CleanName(printer) ?? throw new InvalidOperationException(Texts.PrinterMissing);
        // An empty language removes the printer's entry. "nenhuma" passes Valid and is saved, and
        // Effective then gives null instead of detecting from the driver.
        var chosen = !string.IsNullOrEmpty(language) ? Valid(language) ?? throw new InvalidOperationException(Texts.PrinterLanguageUnknown) : null;
        // This is the same impressoras.json that PrinterOffsets writes "acertos" into. With keeps
        // every other key, so both lists survive each save.
        var json = With(ReadFile(), name, chosen);
        try {
            Directory.CreateDirectory(DesktopSettings.UserFolder);
            File.WriteAllText(FilePath, json, new UTF8Encoding(false));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            throw new InvalidOperationException(Texts.PrinterLanguageNotSaved(ex.Message));
        }
        // The returned list is parsed from the text just written, not read back from disk.
        return Parse(json);
    }

    /// <summary>The choices a file holds — bad entries dropped, one per printer name, at most
    /// <see cref="PrinterOffsets.MaxPrinters"/>. No file, or broken JSON, holds none.</summary>
    public static List<PrinterLanguageChoice> Parse(string? json) {
        var choices = new List<PrinterLanguageChoice>();
        if (string.IsNullOrWhiteSpace(json)) return choices;
        Dictionary<string, object?> doc;
        try { doc = Json.ParseObject(json); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return choices; }
        // A string is an IEnumerable too, so it is ruled out before walking the list.
        if (!doc.TryGetValue("linguagens", out var listValue) || listValue is not IEnumerable list || listValue is string) return choices;

        foreach (var item in list) {
            if (choices.Count >= PrinterOffsets.MaxPrinters) break;
            if (item is not IDictionary<string, object?> entry) continue;
            entry.TryGetValue("impressora", out var nv);
            var name = PrinterOffsets.CleanName(nv as string);
            if (name == null) continue;
            entry.TryGetValue("linguagem", out var lv);
            var language = Valid(lv as string);
            // Only valid entries count as duplicates, compared case-blind. The first valid entry
            // for a name wins, and a bad one does not shadow a later good one.
            if (language == null || choices.Any(p => string.Equals(p.Printer, name, StringComparison.OrdinalIgnoreCase))) continue;
            choices.Add(new PrinterLanguageChoice(name, language));
        }
        return choices;
    }

    /// <summary>The same file with one printer's language kept — its own entry moved first — or
    /// taken away. What is there otherwise stays.</summary>
    public static string With(string? json, string? printer, string? language) {
        Dictionary<string, object?> doc;
        // A file that does not parse starts a fresh document, so its other keys, "acertos"
        // included, are not carried over.
        try { doc = string.IsNullOrWhiteSpace(json) ? [] : Json.ParseObject(json); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { doc = []; }
        // Re-parsing the old text drops its bad entries and this printer's previous entry.
        var others = Parse(json).Where(p => !string.Equals(p.Printer, printer, StringComparison.OrdinalIgnoreCase));
        // The new entry goes first so Take never cuts it. With 200 already kept, the last of the
        // others is dropped.
        var list = (language != null ? new[] { new PrinterLanguageChoice(printer!, language) }.Concat(others) : others)
            .Take(PrinterOffsets.MaxPrinters)
            .Select(p => (object?)new Dictionary<string, object?> { ["impressora"] = p.Printer, ["linguagem"] = p.Language })
            .ToList();
        doc["linguagens"] = list;
        return Json.Serialize(doc);
    }

    /// <summary>The id when the application knows it (or <see cref="None"/>), trimmed and lower-cased — null otherwise.</summary>
    public static string? Valid(string? language) {
        var id = language?.Trim().ToLowerInvariant();
        // None passes although it is not in All. Anything else must be in All after trimming and
        // lower-casing, so " ZPL " gives "zpl".
        return id != None && (id == null || !All.Contains(id)) ? null : id;
    }

    /// <summary>The language ids the application knows.</summary>
    public static readonly IReadOnlyList<string> All = new[] { "zpl", "tspl", "epl", "dpl", "sbpl" };

    /// <summary>The choice word for no language at all — not a language, so outside
    /// <see cref="All"/>.</summary>
    public const string None = "nenhuma";

    /// <summary>
    /// A file that cannot be read counts as no file.
    /// </summary>
    static string? ReadFile() {
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
