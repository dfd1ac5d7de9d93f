using System;
using System.Collections;
using System.Collections.Generic;

namespace Fenvaza.Desktop;

public static partial class WatchedFolders
{
    /// <summary>
    /// O inverso de <see cref="Serialize" />: a lista que o ficheiro guarda. Um ficheiro estragado é uma
    /// lista vazia; uma entrada sem pasta ou sem documento fica de fora; nunca mais do que
    /// <see cref="MaxFolders" />.
    /// </summary>
    public static List<WatchedFolder> Parse(string? json)
    {
        var list = new List<WatchedFolder>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        Dictionary<string, object?> doc;
        // Any other parser exception still propagates.
        try { doc = Json.ParseObject(json!); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return list; }
        // A string is also IEnumerable, of its characters, so it is turned away here instead of
        // being walked.
        if (!doc.TryGetValue("pastas", out var value) || value is not IEnumerable entries || value is string) return list;

        foreach (var item in entries)
        {
            // The count only grows with accepted entries, so skipped ones do not use up the limit.
            if (list.Count >= MaxFolders) break;
            if (item is not IDictionary<string, object?> entry) continue;
            var folder = entry.TryGetValue("pasta", out var f) ? f as string : null;
            var document = entry.TryGetValue("documento", out var d) ? d as string : null;
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(document)) continue;
            var printer = PrinterOffsets.CleanName(entry.TryGetValue("impressora", out var p) ? p as string : null);
            // Sem a chave, só vale o que está dentro da pasta — como na página.
            var onlyInside = !entry.TryGetValue(OnlyInsideKey, out var o) || o is not bool only || only;
            list.Add(new WatchedFolder(folder!, document!, printer!, onlyInside));
        }
        return list;
    }
}
