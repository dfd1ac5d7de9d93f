using System;
using System.IO;

namespace Fenvaza.Desktop;

/// <summary>
/// As pastas do Fenvaza no computador do utilizador.
/// </summary>
public static class UserFolders
{
    /// <summary>
    /// Subfolder names joined under Root by Of. Renaming one points the app at a different folder.
    /// </summary>
    public const string Labels = "Labels";
    public const string Batches = "Batches";
    public const string Inbox = "Inbox";
    public const string Exports = "Exports";
    public const string Recovered = "Recovered";

    /// <summary>Onde fica o Fenvaza do utilizador — a nossa, ou a do <see cref="DesktopSettings.CustomDataFolder" />.</summary>
    public static string Root
        => DesktopSettings.CustomDataFolder
           ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Fenvaza");

    public static string Of(string name) => Path.Combine(Root, name);

    /// <summary>
    /// Garante que uma pasta existe. Devolve o caminho, ou nada se não se podia criar.
    /// </summary>
    public static string Ensure(string name)
    {
        var folder = Of(name);
        try
        {
            // CreateDirectory succeeds when the folder already exists, so calling Ensure again
            // does no harm.
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Error("pastas", "Não foi possível criar a pasta " + folder + ": " + ex.Message);
            // Callers must check for null. Exception types other than these four are not caught
            // here.
            return null;
        }
    }
}
