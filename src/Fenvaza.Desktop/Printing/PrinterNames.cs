namespace Fenvaza.Desktop;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>A short name one printer goes by.</summary>
/// <param name="Name">The short name shown for the printer.</param>
/// <param name="Printer">The printer that comes by it.</param>
public sealed record PrinterName(string Name, string Printer);

/// <summary>The short name each printer goes by. A printer's
/// own name is often long.</summary>
public static class PrinterNames {
    /// <summary>At most this many.</summary>
    public const int MaxNames = 200;

    /// <summary>The longest name kept, in characters.</summary>
    public const int MaxNameLength = 40;

    /// <summary>The file on a desktop machine. It holds the machine's own names.</summary>
    static string FilePath => Path.Combine(DesktopSettings.UserFolder, "nomes-impressoras.json");

    /// <summary>What one machine named, printer by printer.</summary>
    public static IReadOnlyList<PrinterName> List() => Parse(ReadFile());

    /// <summary>Keep these names — the whole list, since all of it is sent here — and write the
    /// file compact. Bad entries are dropped.</summary>
    /// <exception cref="InvalidOperationException">No writable folder.</exception>
    public static IReadOnlyList<PrinterName> Save(object? names) {
        // Incoming names use the JS keys "name" and "printer", while the file uses "nome" and
        // "impressora". The whole "nomes" list is replaced, not merged.
        var json = With(ReadFile(), Read(names));
        try {
            Directory.CreateDirectory(DesktopSettings.UserFolder);
            File.WriteAllText(FilePath, json, new UTF8Encoding(false));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            throw new InvalidOperationException(Texts.PrinterNamesNotSaved(ex.Message));
        }
        return Parse(json);
    }

    /// <summary>The names a file holds — bad entries dropped, at most <see cref="MaxNames"/>. No
    /// file, or broken JSON, holds none.</summary>
    public static List<PrinterName> Parse(string? json) {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try {
            // A document without "nomes" holds no names.
            return Json.ParseObject(json).TryGetValue("nomes", out var value) ? Read(value, "nome", "impressora") : [];
        } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) {
            return [];
        }
    }

    /// <summary>What a JS-shaped list holds — bad entries dropped, one per name, at most
    /// <see cref="MaxNames"/>, in their order. The keys say which fields hold the name and the printer.</summary>
    public static List<PrinterName> Read(object? value, string nameKey = "name", string printerKey = "printer") {
        var names = new List<PrinterName>();
        if (value is not IEnumerable list || value is string) return names;
        foreach (var item in list) {
            if (names.Count >= MaxNames) break;
            if (item is not IDictionary<string, object?> entry) continue;
            entry.TryGetValue(nameKey, out var nv);
            // A bad or over-long short name drops the entry before its printer is looked at.
            var name = CleanShort(nv as string);
            if (name == null) continue;
            entry.TryGetValue(printerKey, out var pv);
            var printer = PrinterOffsets.CleanName(pv as string);
            // Duplicates are found by short name, case-blind, and the first wins. One printer may
            // still go by several names.
            if (printer == null || names.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) continue;
            names.Add(new PrinterName(name, printer));
        }
        return names;
    }

    /// <summary>The same file with these names instead — every other value as it was, fields it
    /// does not know about included.</summary>
    public static string With(string? json, IEnumerable<PrinterName> names) {
        Dictionary<string, object?> doc;
        // Broken JSON starts a fresh document, so its other keys are lost.
        try { doc = string.IsNullOrWhiteSpace(json) ? [] : Json.ParseObject(json); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { doc = []; }
        // Take caps lists that were not built by Read.
        doc["nomes"] = names.Take(MaxNames).Select(n => (object?)new Dictionary<string, object?> { ["nome"] = n.Name, ["impressora"] = n.Printer }).ToList();
        return Json.Serialize(doc);
    }

    /// <summary>The name cleaned as a printer name and no longer than <see cref="MaxNameLength"/> —
    /// null otherwise.</summary>
    public static string? CleanShort(string? name) {
        var clean = PrinterOffsets.CleanName(name);
        // Length is measured after CleanName, so control characters and outer spaces do not count:
        // "  Caixa 1  " is 7 characters.
        return clean == null || clean.Length > MaxNameLength ? null : clean;
    }

    static string? ReadFile() {
        // A file that cannot be read counts as no file.
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
