using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace Fenvaza.Desktop;

/// <summary>
/// As associações de ficheiros do utilizador atual, em HKEY_CURRENT_USER\Software\Classes: os
/// documentos (.tix) e os lotes (.tixbat) abrem no Fenvaza; os ficheiros do Publisher (.pub)
/// ganham o Fenvaza na lista «Abrir com», sem lhe tirar o programa que já os abre.
/// </summary>
public static class FileAssociations
{
    /// <summary>
    /// Under HKEY_CURRENT_USER the keys apply to this user only and need no administrator rights.
    /// </summary>
    private const string Classes = @"Software\Classes\";

    // A extensão, o ProgId, o nome do tipo no idioma de quem regista e se o Fenvaza fica a ser o
    // programa que a abre.
    private static (string Extension, string ProgId, string Name, bool Opens)[] Kinds => new[]
    {
        (".tix", "Fenvaza.tix", Texts.DocumentTypeName, true),
        (DocumentBatches.Extension, "Fenvaza.tixbat", Texts.BatchTypeName, true),
        (".pub", "Fenvaza.pub", Texts.PublisherTypeName, false),
    };

    private const int AssociationsChanged = 0x08000000;   // SHCNE_ASSOCCHANGED
    private const uint IdList = 0;                         // SHCNF_IDLIST

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    /// <summary>A linha de abertura: o executável e o ficheiro, cada um entre aspas.</summary>
    private static string Command(string exe) => "\"" + exe + "\" \"%1\"";

    /// <summary>Regista os três tipos para o executável dado; sem ele, o que está a correr.</summary>
    public static void Register(string? exe = null)
    {
        exe ??= Installer.CurrentExe;
        foreach (var kind in Kinds)
        {
            using (var progId = Registry.CurrentUser.CreateSubKey(Classes + kind.ProgId))
            {
                // The ProgId's default value is the type name that Explorer shows.
                progId.SetValue("", kind.Name);
                // The icon is the first one in the executable.
                using (var icon = progId.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
                using (var command = progId.CreateSubKey(@"shell\open\command")) command.SetValue("", Command(exe));
            }
            using var extension = Registry.CurrentUser.CreateSubKey(Classes + kind.Extension);
            // The extension's default value is set only for kinds that open in Fenvaza. A .pub
            // file keeps the handler it already has and only gains the Open With entry.
            if (kind.Opens) extension.SetValue("", kind.ProgId);
            using var openWith = extension.CreateSubKey("OpenWithProgids");
            // The value name is the ProgId with empty data, which is how an OpenWithProgids entry
            // is written.
            openWith.SetValue(kind.ProgId, "");
        }
        // Without this notification Explorer can keep showing the old icons and handlers until it
        // restarts.
        SHChangeNotify(AssociationsChanged, IdList, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>Retira o que <see cref="Register"/> escreveu; o que outro programa lá pôs fica.</summary>
    public static void Unregister()
    {
        foreach (var kind in Kinds)
        {
            // A ProgId that is already missing is no error, so unregistering twice or after a
            // partial register does not fail.
            Registry.CurrentUser.DeleteSubKeyTree(Classes + kind.ProgId, throwOnMissingSubKey: false);
            using (var extension = Registry.CurrentUser.OpenSubKey(Classes + kind.Extension, writable: true))
            {
                if (extension is null) continue;
                // The default is cleared only while it still names this ProgId. Another program
                // that took the extension over keeps it.
                if (extension.GetValue("") as string == kind.ProgId) extension.DeleteValue("", throwOnMissingValue: false);
                using var openWith = extension.OpenSubKey("OpenWithProgids", writable: true);
                openWith?.DeleteValue(kind.ProgId, throwOnMissingValue: false);
            }
            // OpenWithProgids goes first so that the extension key can itself become empty and be
            // removed.
            DeleteIfEmpty(Classes + kind.Extension + @"\OpenWithProgids");
            DeleteIfEmpty(Classes + kind.Extension);
        }
        SHChangeNotify(AssociationsChanged, IdList, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>Se algum dos tipos do Fenvaza abre com este executável.</summary>
    public static bool OpensWith(string exe)
    {
        // A registry that cannot be read counts as not opening with the executable. Any other
        // exception propagates.
        try
        {
            foreach (var kind in Kinds)
            {
                using var command = Registry.CurrentUser.OpenSubKey(Classes + kind.ProgId + @"\shell\open\command");
                // Only the executable is compared, so different arguments in the command still
                // match.
                if (command?.GetValue("") is string line && Installer.SamePath(Target(line), exe)) return true;
            }
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException) { }
        return false;
    }

    /// <summary>O executável de uma linha de abertura: entre aspas, ou até ao primeiro espaço.</summary>
    private static string Target(string line)
    {
        line = line.Trim();
        if (line.StartsWith("\"", StringComparison.Ordinal))
        {
            // An opening quote with no closing quote takes the rest of the line. "\"C:\\A
            // B\\f.exe\" \"%1\"" gives C:\A B\f.exe, and C:\f.exe %1 gives C:\f.exe.
            var end = line.IndexOf('"', 1);
            return end < 0 ? line.Substring(1) : line.Substring(1, end - 1);
        }
        var space = line.IndexOf(' ');
        return space < 0 ? line : line.Substring(0, space);
    }

    private static void DeleteIfEmpty(string path)
    {
        // The key is closed before it is deleted. A key holding any value or subkey is kept, so
        // whatever another program wrote there remains.
        using (var key = Registry.CurrentUser.OpenSubKey(path))
        {
            if (key is null || key.SubKeyCount > 0 || key.ValueCount > 0) return;
        }
        Registry.CurrentUser.DeleteSubKey(path, throwOnMissingSubKey: false);
    }
}
