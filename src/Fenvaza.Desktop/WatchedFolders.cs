using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fenvaza.Desktop;

/// <summary>
/// Uma pasta que o Fenvaza vigia. Como <c>\\servidor\Fenvaza\Inbox</c>.
///
/// A <see cref="Document" /> é a folha/modelo a imprimir.
/// </summary>
public sealed record WatchedFolder(string Folder, string Document, string Printer, bool OnlyInside = true);

/// <summary>
/// A lista de pastas vigiadas, num ficheiro do Fenvaza do utilizador.
///
/// <c>{"pastas":[{"pasta":"\\servidor\\Fenvaza\\Inbox","documento":"C:\\…\\modelo.tix"}]}</c>
/// </summary>
public static partial class WatchedFolders
{
    /// <summary>O máximo de pastas na lista.</summary>
    public const int MaxFolders = 20;

    public const string DoneFolder = "feitos";

    public const string OnlyInsideKey = "soDaPasta";
    public const string ErrorFolder = "erros";

    private static string FilePath => Path.Combine(DesktopSettings.UserFolder, "pastas-vigiadas.json");

    public static List<WatchedFolder> List() => Parse(ReadFile());

    /// <summary>
    /// O conteúdo do ficheiro que depois se grava.
    /// </summary>
    public static string Serialize(IEnumerable<WatchedFolder> folders)
        => Json.Serialize(new Dictionary<string, object>
        {
            ["pastas"] = folders.Take(MaxFolders).Select(w => new Dictionary<string, object>
            {
                ["pasta"] = w.Folder, ["documento"] = w.Document,
                ["impressora"] = w.Printer, [OnlyInsideKey] = w.OnlyInside,
            }).ToList(),
        });

    /// <summary>
    /// Põe uma pasta na lista — a mesma pasta, outra vez, é o mesmo sítio: fica o último.
    /// Nunca mais do que <see cref="MaxFolders" />.
    /// </summary>
    public static List<WatchedFolder> Save(WatchedFolder folder)
    {
        // Save stores the full path, so relative input is resolved against the current directory
        // here, not when read back.
        var full = Clean(folder.Folder) ?? throw new InvalidOperationException(Texts.WatchFolderMissing);
        if (!Directory.Exists(full)) throw new InvalidOperationException(Texts.WatchFolderMissing);
        var doc = Clean(folder.Document);
        if (doc == null || !RecentFiles.IsDocument(doc) || !File.Exists(doc))
            throw new InvalidOperationException(Texts.WatchDocumentMissing);

        // A broken file reads as an empty list, so this save rewrites it with only the new entry.
        var list = List();
        // Matching uses SamePath, so case or a trailing backslash does not make a second entry,
        // and a match is replaced in place.
        var i = list.FindIndex(w => SamePath(w.Folder, full));
        var entry = new WatchedFolder(full, doc, PrinterOffsets.CleanName(folder.Printer), folder.OnlyInside);
        if (i >= 0) list[i] = entry;
        else
        {
            // The limit only stops new folders; replacing one already listed works even with the
            // list full.
            if (list.Count >= MaxFolders) throw new InvalidOperationException(Texts.WatchTooMany(MaxFolders));
            list.Add(entry);
        }
        Write(list);
        return list;
    }

    /// <summary>Tira a pasta da lista — e não faz mais nada: os ficheiros não se tocam.</summary>
    public static List<WatchedFolder> Remove(string folder)
    {
        var list = List();
        // With a null folder nothing is removed, but the file is still rewritten.
        list.RemoveAll(w => folder != null && SamePath(w.Folder, folder));
        Write(list);
        return list;
    }

    private static void Write(List<WatchedFolder> list)
    {
        try
        {
            Directory.CreateDirectory(DesktopSettings.UserFolder);
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(FilePath, Serialize(list), new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(Texts.WatchNotSaved(ex.Message.TrimEnd('.')));
        }
    }

    public static bool SamePath(string a, string b)
    {
        try
        {
            // Both sides lose trailing backslashes, so C:\Inbox\ equals c:\inbox; a path
            // GetFullPath rejects never matches.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static string Clean(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Path.GetFullPath(path.Trim()); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>Lê o ficheiro; se não der, devolve nada.</summary>
    private static string ReadFile()
    {
        // A missing or unreadable file gives null, which Parse turns into an empty list.
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
