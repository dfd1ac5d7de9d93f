using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace Fenvaza.Desktop;

/// <summary>A crash as a report shows it.</summary>
public sealed record Crash(string Id, DateTime Utc, string Source, string Message, string? Stack, bool Seen);

/// <summary>
/// Where the application's own crashes are collected: the desktop side keeps the
/// last crash in a slot file, and it is shown until the operator has seen it.
/// </summary>
public static class Crashes
{
    /// <summary>
    /// These caps apply when a crash is recorded and again when it is read back, so a file edited
    /// by hand still shows no more than 2000 message and 8000 stack characters.
    /// </summary>
    public const int MaxMessageChars = 2000;
    public const int MaxStackChars = 8000;

    public static string FilePath(string folder) => Path.Combine(folder, "falha.json");

    /// <summary>
    /// Replaces the slot file with this crash, capped and not yet seen.
    /// </summary>
    public static void Record(string folder, DateTime utc, string source, string message, string? stack)
    {
        // The whole save is guarded: a folder the policy denies or a full disk must
        // not throw on the path that is recording another crash.
        try
        {
            // CreateDirectory does nothing when the folder exists, so the first crash on a new
            // profile creates the folder.
            Directory.CreateDirectory(folder);
            var fields = new Dictionary<string, object?>
            {
                ["id"] = Guid.NewGuid().ToString("N"),
                ["quando"] = utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["origem"] = source,
                ["mensagem"] = Cut(message, MaxMessageChars),
                ["pilha"] = stack == null ? null : Cut(stack, MaxStackChars),
                ["vista"] = false,
            };
            // The whole file is replaced, so only the latest crash survives and any earlier one,
            // seen or not, is lost.
            File.WriteAllText(FilePath(folder), Json.Serialize(fields), new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException or
                                      ArgumentException) { }
    }

    /// <summary>The crash to show the operator: the saved one unless he has seen
    /// it.</summary>
    public static Crash? Pending(string folder)
    {
        var crash = Read(folder);
        // Null covers three cases: no file, a file that does not read as a crash, and a crash
        // already seen.
        return crash == null || crash.Seen ? null : crash;
    }

    /// <summary>Flips the filed crash to seen, leaving every other field alone. A
    /// failure leaves the file as it was.</summary>
    public static bool MarkSeen(string folder, string? id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        var crash = Read(folder);
        // The id must match because a crash recorded after the page fetched this one has a new id,
        // and marking that one would hide a crash never shown.
        if (crash == null || crash.Id != id || crash.Seen) return false; // a newer crash waits
        try
        {
            // The file is parsed again rather than rebuilt from the Crash, so values Read capped
            // or normalised stay on disk exactly as they were.
            var fields = Json.ParseObject(File.ReadAllText(FilePath(folder)));
            fields["vista"] = true;
            File.WriteAllText(FilePath(folder), Json.Serialize(fields), new UTF8Encoding(false));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or
                                      InvalidOperationException) { return false; }
    }

    /// <summary>Reads the filed crash in full, id and seen flag included; a file
    /// without a usable id, message or time reads as no crash.</summary>
    public static Crash? Read(string folder)
    {
        try
        {
            var file = FilePath(folder);
            if (!File.Exists(file)) return null;
            var fields = Json.ParseObject(File.ReadAllText(file));
            var id = Json.GetString(fields, "id");
            // A recorded id is 32 hex characters; anything empty or over 64 characters reads as no
            // crash.
            if (id is not { Length: > 0 and <= 64 }) return null;
            var message = Json.GetString(fields, "mensagem");
            if (message == null
                || !DateTime.TryParse(Json.GetString(fields, "quando"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
                return null;

            // Any source other than "editor", missing values included, is reported as "aplicacao".
            var source = Json.GetString(fields, "origem") == "editor" ? "editor" : "aplicacao";
            var stack = Json.GetString(fields, "pilha");
            return new Crash(id, utc, source, Cut(message, MaxMessageChars),
                stack != null ? Cut(stack, MaxStackChars) : null, Json.GetBool(fields, "vista"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or
                                      InvalidOperationException) { return null; }
    }

    /// <summary>The reply the editor page receives for a crash, or for none.</summary>
    public static object Reply(Crash? crash) => new Dictionary<string, object?>
    {
        ["falha"] = crash == null ? null : new Dictionary<string, object?>
        {
            ["id"] = crash.Id,
            ["quando"] = crash.Utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["origem"] = crash.Source,
            ["mensagem"] = crash.Message,
            ["pilha"] = crash.Stack,
        },
    };

    private static string Cut(string text, int max) => text.Length <= max ? text : text.Substring(0, max);
}
