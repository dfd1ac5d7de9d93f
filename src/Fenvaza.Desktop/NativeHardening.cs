using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Fenvaza.Desktop;

/// <summary>
/// Onde o Windows procura as DLL nativas: só na pasta do programa, na System32 e nas pastas
/// acrescentadas aqui — nunca na pasta actual nem no PATH, onde alguém pode pôr uma DLL falsa.
/// </summary>
internal static class NativeHardening
{
    // LOAD_LIBRARY_SEARCH_DEFAULT_DIRS: pasta do programa, System32 e as de AddDllDirectory.
    const uint SearchDefaultDirs = 0x00001000;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetDefaultDllDirectories(uint directoryFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr AddDllDirectory(string newDirectory);

    /// <summary>
    /// Restringe a procura das DLL para todo o processo; chama-se no arranque, antes de se carregar
    /// qualquer DLL nativa. Um Windows sem a função (Windows 7 sem a KB2533623) fica como estava.
    /// </summary>
    public static bool Restrict()
    {
        try { return SetDefaultDllDirectories(SearchDefaultDirs); }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Acrescenta <paramref name="folder"/> (caminho completo) às pastas onde as DLL se procuram.</summary>
    public static void AddDirectory(string folder)
    {
        try
        {
            if (AddDllDirectory(Path.GetFullPath(folder)) == IntPtr.Zero)
                throw new IOException(new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }
        catch (EntryPointNotFoundException) { /* sem a procura restrita, a pasta do carregador é dada por caminho */ }
    }
}
