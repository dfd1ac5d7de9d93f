using System;
using System.Collections.Generic;
using System.IO;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

/// <summary>A temporary data folder: DesktopSettings points at it until Dispose, which puts
/// back the folder of before and deletes this one.</summary>
public sealed class TempData : IDisposable
{
    /// <summary>
    /// Read in the field initializer, before the constructor switches folders, so Dispose can
    /// restore it.
    /// </summary>
    readonly string? _previous = DesktopSettings.CustomDataFolder;

    /// <summary>
    /// A new Guid per instance, so no two tests share a folder.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "fenvaza-tests-" + Guid.NewGuid().ToString("N"));

    public TempData()
    {
        Directory.CreateDirectory(Root);
        DesktopSettings.UseDataFolder(Root);
    }

    /// <summary>A path inside the folder, written when a text is given.</summary>
    public string File(string name, string? text = null)
    {
        var path = Path.Combine(Root, name);
        // The parent is created even when no text is given, so names with subfolders work and the
        // caller can write the file itself.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (text != null) System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        // Switched back before deleting, so settings never point at the folder being removed.
        DesktopSettings.UseDataFolder(_previous!);
        // A folder that cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(Root, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Messages as the page sends them (single quotes for readability) and replies as it
/// reads them, through the program's own JSON.</summary>
static class Page
{
    /// <summary>
    /// Every single quote becomes a double quote, so a message cannot hold a literal apostrophe.
    /// </summary>
    public static Dictionary<string, object> Message(string json) => Json.ParseObject(json.Replace('\'', '"'));

    public static Dictionary<string, object> Reply(object reply) => Json.ParseObject(Json.Serialize(reply));

    public static string Refusal(Action action) => Assert.ThrowsAny<InvalidOperationException>(action).Message;

    /// <summary>A text of Texts by its name, in the language in use.</summary>
    public static string Text(string name) => (string)typeof(Texts).GetProperty(name)!.GetValue(null)!;

    public static string Quoted(string text) => Json.Serialize(text);
}
