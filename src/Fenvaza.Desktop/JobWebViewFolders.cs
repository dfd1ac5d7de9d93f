using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvaza.Desktop;

/// <summary>
/// As pastas de perfil do WebView2 dos <i>trabalhos</i>.
///
/// Só uma instância de cada vez usa a pasta partilhada, guardada por um mutex com o hash
/// da pasta de utilizador; as restantes recebem uma pasta própria, com o número do processo.
/// </summary>
public static class JobWebViewFolders
{
    /// <summary>O nome da pasta partilhada, dentro da pasta de utilizador.</summary>
    public const string Shared = "WebView2-trabalhos";

    /// <summary>O mutex que faz desta instância a dona da pasta partilhada, enquanto ela viver.</summary>
    private static Mutex? _owner;

    /// <summary>
    /// A pasta dos trabalhos, dada a pasta de utilizador. A instância que obtém o mutex fica
    /// com a pasta partilhada e apaga em segundo plano as pastas próprias que sobraram; as
    /// outras usam <see cref="OwnFolder"/>.
    /// </summary>
    /// <returns>A pasta partilhada em <paramref name="userFolder"/>, ou a pasta própria deste processo.</returns>
    public static string Choose(string userFolder)
    {
        var shared = Path.Combine(userFolder, Shared);
        // This process keeps the mutex for the rest of its life, so a later call skips the mutex
        // and returns the shared folder again.
        if (_owner is not null)
        {
            return shared; // esta instância já é a dona
        }
        // The name carries the hash of the user folder, so only instances with the same user
        // folder compete for it. "Local\\" limits it to the current session.
        var mutex = new Mutex(false, "Local\\Fenvaza-webview-trabalhos-" + SingleInstance.FolderHash(userFolder));
        bool acquired;
        try
        {
            // Sem esperar.
            acquired = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException) // o dono anterior terminou sem o largar
        {
            // The wait still acquires an abandoned mutex, so ownership passes to this instance.
            acquired = true;
        }
        if (!acquired)
        {
            // The handle is released at once because it does not make this instance the owner.
            mutex.Dispose();
            return OwnFolder(userFolder, Process.GetCurrentProcess().Id);
        }
        _owner = mutex;
        // Only the owner removes leftover folders, and it does so off the calling thread so that
        // choosing the folder does not wait on the disk.
        Task.Run(() => DeleteOld(userFolder));
        return shared;
    }

    /// <summary>A pasta própria de uma instância que não é a dona, com o número do processo.</summary>
    public static string OwnFolder(string userFolder, int pid) =>
        Path.Combine(userFolder, Shared + "-" + pid.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Apaga as pastas próprias que instâncias anteriores deixaram; as de um processo que ainda
    /// corre ficam, e também as que não se deixam apagar.
    /// </summary>
    public static void DeleteOld(string userFolder)
    {
        string[] folders;
        try
        {
            folders = Directory.GetDirectories(userFolder, Shared + "-*");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return;
        }
        foreach (var folder in folders)
        {
            // "WebView2-trabalhos-4120" gives 4120. NumberStyles.None rejects signs and spaces,
            // and a suffix that does not parse is deleted like a dead one.
            if (int.TryParse(Path.GetFileName(folder).Substring(Shared.Length + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var pid) && IsRunning(pid))
            {
                continue; // o perfil de outra instância viva: apagá-lo estragava-o
            }
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            // The handle is disposed at once because only whether the process exists matters.
            using (Process.GetProcessById(pid)) return true;
        }
        catch (ArgumentException) // já terminou
        {
            return false;
        }
    }
}
