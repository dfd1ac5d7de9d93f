namespace Fenvaza.Desktop;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>How far the labels drift
/// on one machine's printer — mm and sign. Saved by the printer's name.</summary>
/// <param name="Printer">The name Windows and the spoolers know it by.</param>
/// <param name="XMm">The correction across in mm — positive pushes to the right.</param>
/// <param name="YMm">The correction down the page in mm — positive pushes it down.</param>
public sealed record PrinterOffset(string Printer, double XMm, double YMm);

/// <summary>One machine's printer corrections.</summary>
public static class PrinterOffsets {
    /// <summary>The cap, in mm each way.</summary>
    public const double MaxMm = 20d;

    /// <summary>At most this many.</summary>
    public const int MaxPrinters = 200;

    /// <summary>The longest printer name kept, in characters.</summary>
    public const int MaxNameLength = 256;

    /// <summary>The file on a desktop machine. It holds the machine's own corrections.</summary>
    static string FilePath => Path.Combine(DesktopSettings.UserFolder, "impressoras.json");

    /// <summary>What one machine corrected, printer by printer.</summary>
    public static IReadOnlyList<PrinterOffset> List() => Parse(ReadFile());

    /// <summary>Keep one printer's correction and write the file compact.</summary>
    /// <exception cref="InvalidOperationException">No printer, or no writable folder.</exception>
    public static IReadOnlyList<PrinterOffset> Save(string? printer, object? xMm, object? yMm) {
        var name = CleanName(printer) ?? throw new InvalidOperationException(Texts.PrinterMissing);
        // Both values are clamped before writing, so the file holds nothing beyond ±20 mm or past
        // two decimals. A value that is not a number saves as 0.
        var json = With(ReadFile(), name, Clamp(PdfExport.Number(xMm)), Clamp(PdfExport.Number(yMm)));
        try {
            Directory.CreateDirectory(DesktopSettings.UserFolder);
            File.WriteAllText(FilePath, json, new UTF8Encoding(false));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            throw new InvalidOperationException(Texts.PrinterOffsetNotSaved(ex.Message));
        }
        return Parse(json);
    }

    /// <summary>The corrections a file holds — bad entries dropped, one per printer name, at most
    /// <see cref="MaxPrinters"/>, zeros left out. No file, or broken JSON, holds none.</summary>
    public static List<PrinterOffset> Parse(string? json) {
        var offsets = new List<PrinterOffset>();
        if (string.IsNullOrWhiteSpace(json)) return offsets;
        Dictionary<string, object?> doc;
        try { doc = Json.ParseObject(json); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return offsets; }
        if (!doc.TryGetValue("acertos", out var listValue) || listValue is not IEnumerable list || listValue is string) return offsets;

        foreach (var item in list) {
            if (offsets.Count >= MaxPrinters) break;
            if (item is not IDictionary<string, object?> entry) continue;
            entry.TryGetValue("impressora", out var nv);
            var name = CleanName(nv as string);
            // The duplicate check sees only entries already kept. A first entry that is all zero
            // therefore does not block a later one for the same printer.
            if (name == null || offsets.Any(p => string.Equals(p.Printer, name, StringComparison.OrdinalIgnoreCase))) continue;
            entry.TryGetValue("xMm", out var xv);
            // For example, 25.456 becomes 20, -3.14159 becomes -3.14, and no number becomes 0.
            var x = Clamp(PdfExport.Number(xv));
            entry.TryGetValue("yMm", out var yv);
            var y = Clamp(PdfExport.Number(yv));
            // 0,0 is no correction, so it is not kept. With relies on this to remove a printer.
            if (x == 0 && y == 0) continue;
            offsets.Add(new PrinterOffset(name, x, y));
        }
        return offsets;
    }

    /// <summary>The same file with one printer's mm instead — its own entry moved first, zeros
    /// taking it away. What is there otherwise stays.</summary>
    public static string With(string? json, string? printer, double xMm, double yMm) {
        Dictionary<string, object?> doc;
        // Broken JSON starts a fresh document, dropping its other keys, "linguagens" included.
        try { doc = string.IsNullOrWhiteSpace(json) ? [] : Json.ParseObject(json); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { doc = []; }
        var others = Parse(json).Where(p => !string.Equals(p.Printer, printer, StringComparison.OrdinalIgnoreCase));
        // Zero on both axes removes the printer's entry. Otherwise the entry goes first so Take
        // never cuts it.
        var list = (xMm != 0 || yMm != 0 ? new[] { new PrinterOffset(printer!, xMm, yMm) }.Concat(others) : others)
            .Take(MaxPrinters)
            .Select(p => (object?)new Dictionary<string, object?> { ["impressora"] = p.Printer, ["xMm"] = p.XMm, ["yMm"] = p.YMm })
            .ToList();
        // "linguagens" from PrinterLanguages sits in the same document and is kept as it was.
        doc["acertos"] = list;
        return Json.Serialize(doc);
    }

    /// <summary><paramref name="mm"/> held within ±<see cref="MaxMm"/> and rounded to the hundredth
    /// of a mm — no number becomes none.</summary>
    public static double Clamp(double? mm) => mm is { } v ? Math.Round(Math.Max(-MaxMm, Math.Min(MaxMm, v)), 2) : 0;

    /// <summary>The name with control characters removed and trimmed.
    /// Null for one that is blank or too long.</summary>
    public static string? CleanName(string? name) {
        if (name == null) return null;
        // Control characters are removed anywhere in the name, not only at the ends, before
        // trimming: "HP\tLaser " becomes "HPLaser".
        var clean = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // The 1 to 256 bound is counted on the cleaned name.
        return clean.Length is > 0 and <= MaxNameLength ? clean : null;
    }

    static string? ReadFile() {
        // A file that cannot be read counts as no file.
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
