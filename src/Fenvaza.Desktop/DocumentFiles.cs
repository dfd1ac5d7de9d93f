/*
 * Reads, saves and lists the editor's document files. A shared list of known and hidden paths is
 * loaded lazily from a JSON file in the user folder and rewritten after each change. Reading a
 * file caps its size and records a stamp of its write time and length. A later save of a known
 * .tix path hands that stamp to WriteKnown, which reports a conflict instead of writing when the
 * file has changed; writes go through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace Fenvaza.Desktop;

public static class DocumentFiles
{
    /// <summary>Limite por ficheiro (64 MiB).</summary>
    public const long MaxFileBytes = 64L << 20;

    const int MaxKnownFiles = 500;

    /// <summary>
    /// Shared state behind every list member; the members that touch it call Load first, so it is
    /// filled from disk before any read or change.
    /// </summary>
    static readonly KnownFilesList Lists = new(MaxKnownFiles);
    static readonly object LoadSync = new();
    static readonly object SaveSync = new();

    static string KnownFile => Path.Combine(DesktopSettings.UserFolder, "ficheiros.json");

    /// <summary>
    /// Double-checked lazy load: the unlocked check skips the lock once loading is done, and the
    /// second check stops two threads from both reading the file. A missing file leaves the lists
    /// empty, and read or permission errors are swallowed; _loaded is still set, so a failed read
    /// is not retried.
    /// </summary>
    static void Load()
    {
        if (_loaded) return;
        lock (LoadSync)
        {
            if (_loaded) return;
            try
            {
                if (File.Exists(KnownFile))
                {
                    string content = File.ReadAllText(KnownFile);
                    Lists.Fill(ParseKnown(content), ParseHidden(content));
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            _loaded = true;
        }
    }

    static volatile bool _loaded;

    /// <summary>Lista de ficheiros conhecidos (<c>ficheiros</c>).</summary>
    public static List<string> ParseKnown(string json) => ParseList(json, "ficheiros");

    /// <summary>Lista de ficheiros escondidos (<c>escondidos</c>).</summary>
    public static List<string> ParseHidden(string json) => ParseList(json, "escondidos");

    /// <summary>
    /// Returns only the string entries under key. A missing key, a value that is not a list, or a
    /// parse error raised as ArgumentException or InvalidOperationException gives an empty list;
    /// {"ficheiros":["a.tix",3]} yields ["a.tix"].
    /// </summary>
    static List<string> ParseList(string json, string key)
    {
        try
        {
            return Json.ParseObject(json).TryGetValue(key, out var value)
                && value is System.Collections.IEnumerable list and not string
                ? list.OfType<string>().ToList()
                : [];
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>Todos os conhecidos, os escondidos incluídos.</summary>
    public static List<string> KnownPaths { get { Load(); return Lists.Known(); } }

    /// <summary>Conhecidos realmente abertos.</summary>
    public static List<string> RecentPaths
    {
        get
        {
            Load();
            return Lists.Recent();
        }
    }

    /// <summary>
    /// Drops hidden entries ignoring case and keeps the order of known, so known [A.tix, b.tix]
    /// with hidden [a.TIX] gives [b.tix].
    /// </summary>
    public static List<string> Visible(IEnumerable<string> known, IEnumerable<string> hidden)
    {
        var drop = new HashSet<string>(hidden, StringComparer.OrdinalIgnoreCase);
        return known.Where(p => !drop.Contains(p)).ToList();
    }

    /// <summary>Esconde dos recentes; o ficheiro continua onde estava.</summary>
    public static void HideRecent(string path)
    {
        // Authorization throws before anything changes, so a path not in the list leaves both the
        // lists and the file untouched.
        var authorized = AuthorizeRecent(path, RecentPaths);
        Lists.Hide(authorized);
        SaveLists();
    }

    /// <summary>O caminho tem de ser um dos conhecidos, escondidos ou não.</summary>
    public static string AuthorizeRecent(string path, IReadOnlyList<string> known)
    {
        // The path must be a document both as given and after normalisation; if GetFullPath fails,
        // full stays null and the path is rejected. The match ignores case, and callers get the
        // normalised form back.
        string? full = null;
        if (RecentFiles.IsDocument(path)) try { full = Path.GetFullPath(path); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { }
        if (full == null || !RecentFiles.IsDocument(full)
            || !known.Any(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(Texts.NotInRecents);
        return full;
    }

    public const int MaxDropped = 20;

    /// <summary>Filtra o que foi largado no editor: só documentos, sem duplicados, no máximo 20.</summary>
    public static List<string> DroppedPaths(IEnumerable<object?> paths)
    {
        // Skips non-strings and paths that are not importable, and compares duplicates as given,
        // ignoring case. Stops at the twentieth accepted path and throws the drop-document message
        // when nothing is accepted.
        var accepted = new List<string>();
        foreach (var item in paths)
        {
            if (item is not string path || !RecentFiles.IsImportable(path)) continue;
            if (accepted.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase))) continue;
            accepted.Add(path);
            if (accepted.Count == MaxDropped) break;
        }
        if (accepted.Count == 0) throw new InvalidOperationException(Texts.DropDocument);
        return accepted;
    }

    public static void Remember(string path)
    {
        Load();
        Lists.Remember(Path.GetFullPath(path));
        SaveLists();
    }

    static void SaveLists()
    {
        // Loading first stops a Lists that was never loaded from overwriting the saved file with
        // empty lists.
        Load();
        lock (SaveSync)
        {
            // The snapshot and the write both happen under SaveSync, so concurrent saves write the
            // file one at a time; write errors are ignored and the in-memory lists stay as they
            // are.
            var (known, hidden) = Lists.Snapshot();
            try
            {
                Directory.CreateDirectory(DesktopSettings.UserFolder);
                File.WriteAllText(KnownFile,
                    Json.Serialize(new { ficheiros = known, escondidos = hidden }),
                    new UTF8Encoding(false));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    internal static bool IsKnown(string path)
    {
        Load();
        return Lists.Contains(Path.GetFullPath(path));
    }

    /// <summary>
    /// The path is remembered only after ReadInfo succeeds, so an oversized or unreadable file is
    /// never added to the list.
    /// </summary>
    public static object Read(string path)
    {
        var result = ReadInfo(path);
        Remember(path);
        return result;
    }

    public static object ReadInfo(string path)
    {
        var info = new FileInfo(path);
        if (info.Length > MaxFileBytes)
            throw new InvalidOperationException(Texts.FileTooLarge);
        // Format follows the extension, checked in order: .pub, then .zpl or .prn, then .pdf, and
        // anything else counts as a fenvaza document; FILE.PRN gives zpl.
        var format = path.EndsWith(".pub", StringComparison.OrdinalIgnoreCase) ? "pub"
                   : IsZpl(path) ? "zpl" : IsPdf(path) ? "pdf" : "fenvaza";
        // The stamp is taken before the bytes are read and goes back to the editor, which can pass
        // it to a later save for the conflict check in WriteKnown.
        var stamp = Stamp(path);
        var content = Convert.ToBase64String(File.ReadAllBytes(path));
        return new Dictionary<string, object?>
        {
            ["name"] = info.Name,
            ["format"] = format,
            ["data"] = content,
            ["path"] = info.FullName,
            ["stamp"] = stamp
        };
    }

    public static bool IsZpl(string path)
        => path.EndsWith(".zpl", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".prn", StringComparison.OrdinalIgnoreCase);

    public static bool IsPdf(string path)
        => path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>Data e tamanho reunidos; <c>null</c> quando o ficheiro já não existe.</summary>
    public static string? Stamp(string path)
    {
        // Refresh makes the check reflect the file as it is now; the stamp, shaped like
        // 638000000000000000:1234, changes whenever the write time or the length does.
        var info = new FileInfo(path);
        info.Refresh();
        return info.Exists ? $"{info.LastWriteTimeUtc.Ticks}:{info.Length}" : null;
    }

    /// <summary>
    /// Guarda no caminho indicado. Com carimbo esperado e sem sobrescrever,
    /// devolve o conflito se o ficheiro mudou ou desapareceu.
    /// </summary>
    public static SaveResult WriteKnown(string target, string content, string? expectedStamp, bool overwrite)
    {
        try
        {
            // Conflicts are checked only when a stamp is expected and overwriting is not forced. A
            // vanished file counts as deleted unless its folder is gone too, which throws and
            // becomes the folder-unavailable error; a changed stamp reports the current time and
            // length. A conflict has a null path, so Save does not remember it.
            if (expectedStamp != null && !overwrite)
            {
                var existing = new FileInfo(target);
                if (!existing.Exists)
                {
                    if (!Directory.Exists(existing.DirectoryName))
                        throw new DirectoryNotFoundException(existing.DirectoryName);
                    return new SaveResult(null, null, new FileConflict(deleted: true, null, null));
                }
                if (Stamp(target) != expectedStamp)
                    return new SaveResult(null, null,
                        new FileConflict(false, existing.LastWriteTimeUtc, existing.Length));
            }
            WriteAtomic(target, content);
            return new SaveResult(Path.GetFullPath(target), Stamp(target), null);
        }
        catch (IOException error)
        {
            // Every IOException, including the missing folder above, becomes one message naming
            // the target's folder, with the system message's final full stop removed.
            throw new InvalidOperationException(
                Texts.SaveFolderUnavailable(Path.GetDirectoryName(Path.GetFullPath(target)), error.Message.TrimEnd('.')));
        }
    }

    /// <summary>Escolha de ficheiros a abrir, a começar na pasta do último acedido.</summary>
    public static string[] ChooseToOpen(Window? owner, bool import, string? near = null)
    {
        var dialog = new OpenFileDialog
        {
            Title = import ? Texts.ImportDialogTitle : Texts.OpenDialogTitle,
            Filter = import ? Texts.PublisherFilter : Texts.OpenFilter,
            Multiselect = true,
            CheckFileExists = true
        };
        if (!import)
        {
            var start = StartFolder(near, UserFolders.Labels);
            if (start != null) dialog.InitialDirectory = start;
        }
        return dialog.ShowDialog(owner) == true ? dialog.FileNames : [];
    }

    /// <summary>
    /// Pasta onde começa o diálogo: a do último ficheiro acedido, se ainda existir,
    /// ou a pasta do utilizador indicada.
    /// </summary>
    internal static string StartFolder(string? near, string userFolder)
    {
        if (!string.IsNullOrWhiteSpace(near))
        {
            try
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(near));
                if (folder != null && Directory.Exists(folder)) return folder;
            }
            catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { }
        }
        return UserFolders.Ensure(userFolder);
    }

    public static SaveResult Save(Window? owner, string? path, string? suggestedPath, string suggestedName,
        string content, string? expectedStamp = null, bool overwrite = false, bool noDialog = false)
    {
        if (Encoding.UTF8.GetByteCount(content) > MaxFileBytes)
            throw new InvalidOperationException(Texts.DocumentTooLarge);

        // Only a .tix path already in the list is written in place with the conflict check; any
        // other path, such as an opened .pub, goes through the save dialog.
        if (path != null && IsTix(path) && IsKnown(path))
        {
            var direct = WriteKnown(path, content, expectedStamp, overwrite);
            if (direct.Path != null) Remember(direct.Path);
            return direct;
        }

        // An all-null result means nothing was written, whether the dialog was suppressed or
        // cancelled.
        if (noDialog) return new SaveResult(null, null, null);
        var target = ChooseToSave(owner, path ?? suggestedPath, suggestedName);
        if (target == null) return new SaveResult(null, null, null);
        var result = WriteKnown(target, content, null, true);
        Remember(target);
        return result;
    }

    static string? ChooseToSave(Window? owner, string? suggestedPath, string suggestedName)
    {
        var dialog = new SaveFileDialog
        {
            Title = Texts.SaveDialogTitle,
            Filter = Texts.SaveFilter,
            DefaultExt = ".tix",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = Path.GetFileName(suggestedName)
        };
        // The labels folder is the default start. A suggested path whose folder exists replaces
        // it, and its name is reused with .tix, so C:\a\label.pub suggests label.tix.
        var userFolder = UserFolders.Ensure(UserFolders.Labels);
        if (userFolder != null) dialog.InitialDirectory = userFolder;
        if (!string.IsNullOrWhiteSpace(suggestedPath))
        {
            try
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(suggestedPath));
                if (folder != null && Directory.Exists(folder)) dialog.InitialDirectory = folder;
                dialog.FileName = Path.GetFileNameWithoutExtension(suggestedPath) + ".tix";
            }
            catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { }
        }
        if (dialog.ShowDialog(owner) != true) return null;
        return IsTix(dialog.FileName) ? dialog.FileName : dialog.FileName + ".tix";
    }

    static bool IsTix(string path) => path.EndsWith(".tix", StringComparison.OrdinalIgnoreCase);

    public static string? SaveExport(Window? owner, ExportFile file)
    {
        var dialog = new SaveFileDialog
        {
            Title = file.Kind.Title,
            Filter = file.Kind.Filter,
            DefaultExt = file.Kind.Extension,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = file.FileName
        };
        var userFolder = UserFolders.Ensure(UserFolders.Exports);
        if (userFolder != null) dialog.InitialDirectory = userFolder;
        if (dialog.ShowDialog(owner) != true) return null;
        var target = ExportFiles.WithExtension(dialog.FileName, file.Kind.Extension);
        WriteAtomic(target, file.Content);
        return Path.GetFullPath(target);
    }

    static void WriteAtomic(string path, string content) => WriteAtomic(path, new UTF8Encoding(false).GetBytes(content));

    internal static void WriteAtomic(string path, byte[] content)
    {
        // The temporary file sits beside the target, so Replace and Move stay in one folder. A
        // read-only target is refused after the temporary file is written. File.Replace swaps in
        // the content and falls back to an overwriting copy on IOException, while a missing target
        // is moved into place. Permission errors become the no-write message, and finally removes
        // any leftover temporary file.
        var temporary = path + ".tmp-fenvaza";
        try
        {
            File.WriteAllBytes(temporary, content);
            if (File.Exists(path))
            {
                if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) throw new InvalidOperationException(Texts.ReadOnlyFile);
                try { File.Replace(temporary, path, null); }
                catch (IOException) { File.Copy(temporary, path, true); }
            }
            else File.Move(temporary, path);
        }
        catch (UnauthorizedAccessException) { throw new InvalidOperationException(Texts.NoWritePermission); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
