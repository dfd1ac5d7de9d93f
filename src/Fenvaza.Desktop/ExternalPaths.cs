using System;
using System.IO;

namespace Fenvaza.Desktop;

/// <summary>Caminhos que vêm de ficheiros em que não se confia (lotes, pastas vigiadas, a página):
/// os de rede e de dispositivo nunca se sondam, para que abrir um ficheiro não ligue a um servidor
/// que ele escolheu.</summary>
public static class ExternalPaths
{
    /// <summary>UNC, <c>\\?\</c>, <c>\\.\</c> ou uma unidade de rede mapeada; um caminho inválido conta como um.</summary>
    public static bool IsNetworkOrDevice(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            return true;
        try
        {
            var full = Path.GetFullPath(path);
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) return true;
            var root = Path.GetPathRoot(full);
            return root is not { Length: > 0 } || new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException
            or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return true;
        }
    }

    /// <summary>O caminho está dentro da pasta (a própria pasta não conta).</summary>
    public static bool IsInside(string path, string folder)
    {
        var file = Full(path);
        var parent = Full(folder);
        if (file == null || parent == null) return false;
        parent = parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return file.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    public static bool Same(string? a, string? b) => a != null && b != null && WatchedFolders.SamePath(a, b);

    /// <summary>O caminho completo, ou null quando não é um caminho com raiz válido.</summary>
    public static string? Full(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Path.IsPathRooted(path) ? Path.GetFullPath(path) : null; }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>A pasta onde um diálogo começa: fica quando é local ou conhecida, senão nenhuma.</summary>
    public static string? LocalHint(string? near, Func<string, bool> known)
        => string.IsNullOrWhiteSpace(near) || (IsNetworkOrDevice(near!) && !known(near!)) ? null : near;
}
