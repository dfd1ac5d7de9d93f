using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace Fenvaza.Desktop;

/// <summary>
/// A instalação e a desinstalação do Fenvaza para o utilizador atual: a pasta, o registo do
/// desinstalador, as associações de ficheiros e os atalhos.
///
/// Usa-se na linha de comandos (--install, --uninstall) e dentro da aplicação. Tudo fica
/// sob a conta de quem a corre: o código em %APPDATA%, os registos em HKEY_CURRENT_USER.
/// Uma instalação anterior em %LOCALAPPDATA%\Programs é retirada ao instalar.
///
/// Correr a instalação com uma versão já instalada é a actualização: nunca se põe uma
/// versão mais antiga por cima de uma mais nova.
/// </summary>
public static class Installer
{
    // O registo que o Windows mostra em Aplicações e Funcionalidades (desinstalar).
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Fenvaza";

    // O registo do runtime WebView2.
    private const string WebViewClient = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    /// <summary>O executável que está a correr: o do processo, pois o Location da assembly de entrada
    /// pode vir vazio ou ser uma biblioteca.</summary>
    public static string CurrentExe => Process.GetCurrentProcess().MainModule?.FileName
                                       ?? Assembly.GetEntryAssembly()!.Location;

    /// <summary>A pasta da instalação, com o código.</summary>
    public static string InstallFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Fenvaza");

    /// <summary>Onde fica o Fenvaza instalado.</summary>
    public static string InstalledExe => Path.Combine(InstallFolder, "Fenvaza.exe");

    /// <summary>Onde uma instalação anterior pôs o código.</summary>
    public static string OldInstallFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Fenvaza");

    /// <summary>O executável dessa instalação anterior.</summary>
    public static string OldInstalledExe => Path.Combine(OldInstallFolder, "Fenvaza.exe");

    /// <summary>A versão do que está a correr (nunca null).</summary>
    public static Version CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Se dois caminhos dizem respeito ao mesmo sítio. Um caminho vazio ou inválido
    /// nunca conta como igual.
    /// </summary>
    public static bool SamePath(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }
        try
        {
            // Relative paths resolve against the current directory; links are not followed.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Se está a correr a cópia instalada. Compara os caminhos completos, sem distinguir
    /// maiúsculas de minúsculas.
    /// </summary>
    public static bool IsInstalledCopy => SamePath(CurrentExe, InstalledExe);

    /// <summary>A versão da cópia instalada, se existir, ou null.</summary>
    public static Version? InstalledVersion
    {
        get
        {
            if (!File.Exists(InstalledExe))
            {
                return null;
            }
            var version = FileVersionInfo.GetVersionInfo(InstalledExe).FileVersion;
            // An unreadable FileVersion counts as no installed copy in the version checks.
            return Version.TryParse(version, out var v) ? v : null;
        }
    }

    // O atalho no menu Iniciar.
    private static string StartMenuShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Fenvaza.lnk");
    // O atalho no Ambiente de trabalho.
    private static string DesktopShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Fenvaza.lnk");

    /// <summary>A linha de desinstalação em silêncio, com o executável entre aspas.</summary>
    public static string QuietUninstallString(string exe) => "\"" + exe + "\" " + CliOptions.Uninstall + " " + CliOptions.Silent;

    /// <summary>Se corre na conta SYSTEM, onde a instalação ficaria sob uma conta que não é a do utilizador.</summary>
    public static bool IsSystemAccount()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem;
    }

    /// <summary>A versão instalada do runtime WebView2, ou null se não houver.</summary>
    public static string? WebViewRuntimeVersion()
    {
        foreach (var (hive, path) in new[]
                 {
                     (hive: RegistryHive.LocalMachine, path: @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
                     (hive: RegistryHive.LocalMachine, path: WebViewClient),
                     (hive: RegistryHive.CurrentUser, path: WebViewClient),
                 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var client = root.OpenSubKey(path);
                if (client?.GetValue("pv") is string version && !string.IsNullOrWhiteSpace(version) && version != "0.0.0.0")
                {
                    return version;
                }
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return null;
    }

    /// <summary>
    /// A instalação, com o código de saída (0 = feita) e a mensagem para quem a pediu.
    /// Testa, por esta ordem, a conta, o WebView2 e a versão antes de instalar.
    /// </summary>
    public static int InstallCode(Func<bool> isSystem, Func<string?> webViewVersion, Action install, Version? installed, Version current, bool isInstalledCopy, out string? message)
    {
        message = null;
        // The checks run in a fixed order and the first match wins: 12 system, 11 no WebView2, 13
        // older, 10 already done, 1 install error, 0 done.
        if (isSystem())
        {
            message = Texts.InstallAsSystem;
            return 12;
        }
        if (webViewVersion() is null)
        {
            message = Texts.InstallNoWebView;
            return 11;
        }
        if (installed is not null && current < installed)
        {
            message = Texts.InstallOlder(installed.ToString(3), current.ToString(3));
            return 13;
        }
        // --install a partir da pasta instalada copiaria o executável sobre si próprio.
        if (isInstalledCopy || (installed is not null && current == installed))
        {
            message = Texts.InstallAlreadyDone(current.ToString(3));
            return 10;
        }
        try
        {
            install();
            return 0;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            message = e.Message;
            return 1;
        }
    }

    /// <summary>Para a linha de comandos (--install): <see cref="InstallCode"/> com os valores reais.</summary>
    public static int InstallWithCode(out string? message) => InstallCode(
        isSystem: IsSystemAccount,
        webViewVersion: WebViewRuntimeVersion,
        install: Install,
        installed: InstalledVersion,
        current: CurrentVersion,
        isInstalledCopy: IsInstalledCopy,
        out message);

    /// <summary>
    /// Copia este executável (e o ficheiro de definições ao lado dele, se houver) para a
    /// pasta da instalação, retira uma instalação anterior, cria o atalho no menu Iniciar
    /// e regista o desinstalador e as associações de ficheiros.
    /// </summary>
    public static void Install()
    {
        // These checks repeat InstallCode's, because Install is public and can be called on its
        // own.
        if (IsInstalledCopy)
        {
            throw new InvalidOperationException(Texts.AlreadyInstalled);
        }

        CheckNotOlder(InstalledVersion, CurrentVersion);

        Directory.CreateDirectory(InstallFolder);
        try
        {
            // The copy comes before any removal or registry change, so a failed copy leaves the
            // previous state untouched.
            CopyContent(CurrentExe, InstalledExe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(Texts.InstalledOpen);
        }

        var settings = Path.Combine(Path.GetDirectoryName(CurrentExe)!, "fenvaza-desktop.json");
        if (File.Exists(settings))
        {
            CopyContent(settings, Path.Combine(InstallFolder, "fenvaza-desktop.json"));
        }

        // The old installation goes only after the new exe exists, so file associations moved off
        // it point at InstalledExe.
        if (HasOldInstallation)
        {
            RemoveOldInstallation();
        }

        CreateShortcut(StartMenuShortcut);

        // The registry is written after the copy, so EstimatedSize reads the copied file.
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", "Fenvaza");
            key.SetValue("DisplayVersion", CurrentVersion.ToString(3));
            key.SetValue("Publisher", "Contoso Software");
            key.SetValue("DisplayIcon", "\"" + InstalledExe + "\",0");
            key.SetValue("InstallLocation", InstallFolder);
            // The path is quoted so a folder with spaces still parses.
            key.SetValue("UninstallString", "\"" + InstalledExe + "\" " + CliOptions.Uninstall);
            key.SetValue("QuietUninstallString", QuietUninstallString(InstalledExe));
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The size is in KiB: 5,242,880 bytes gives 5120.
            key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
        }

        FileAssociations.Register(InstalledExe);
    }

    /// <summary>Recusa pôr uma versão por cima de outra mais nova.</summary>
    public static void CheckNotOlder(Version? installed, Version current)
    {
        if (installed is not null && current < installed)
        {
            throw new InvalidOperationException(Texts.InstallOlder(installed.ToString(3), current.ToString(3)));
        }
    }

    /// <summary>A pasta de utilizador que a desinstalação remove.</summary>
    public static string UserFolderToRemove => DesktopSettings.DefaultUserFolder;

    /// <summary>Se sobra uma instalação anterior para retirar.</summary>
    public static bool HasOldInstallation =>
        !SamePath(CurrentExe, OldInstalledExe) && Directory.Exists(OldInstallFolder);

    /// <summary>
    /// Retira uma instalação anterior: os atalhos e o registo do desinstalador que apontam
    /// para ela, as associações de ficheiros que a abriam e a pasta.
    /// </summary>
    public static void RemoveOldInstallation()
    {
        // This refuses to run from the old folder, since that folder is deleted below.
        if (SamePath(CurrentExe, OldInstalledExe))
        {
            throw new InvalidOperationException(Texts.IsOldCopy);
        }
        foreach (var shortcut in new[] { StartMenuShortcut, DesktopShortcut })
        {
            // Only shortcuts aimed at the old exe are deleted. A missing or unreadable one yields
            // null, which never matches.
            if (SamePath(ShortcutTarget(shortcut), OldInstalledExe))
            {
                File.Delete(shortcut);
            }
        }
        string? location;
        using (var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            location = uninstall?.GetValue("InstallLocation") as string;
        }
        // The uninstall entry is dropped only if it records the old folder.
        if (SamePath(location, OldInstallFolder))
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
        if (FileAssociations.OpensWith(OldInstalledExe))
        {
            // This falls back to CurrentExe when nothing is installed, so associations never point
            // into the folder about to be deleted.
            FileAssociations.Register(File.Exists(InstalledExe) ? InstalledExe : CurrentExe);
        }
        try
        {
            if (Directory.Exists(OldInstallFolder))
            {
                Directory.Delete(OldInstallFolder, true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Steps already done are not undone; the error names the folder.
            throw new InvalidOperationException(Texts.OldFolderNotDeleted(OldInstallFolder));
        }
    }

    /// <summary>
    /// Retira a instalação deste utilizador: os atalhos, as associações de ficheiros, o
    /// registo do desinstalador, o arranque automático e as pastas. Devolve se as pastas
    /// ficaram limpas; o que sobrar apaga-o um cmd.exe lançado no fim, depois de este
    /// processo sair.
    /// </summary>
    public static bool Uninstall()
    {
        foreach (var shortcut in new[] { StartMenuShortcut, DesktopShortcut })
        {
            // Shortcuts aimed elsewhere are left alone.
            if (SamePath(ShortcutTarget(shortcut), InstalledExe))
            {
                File.Delete(shortcut);
            }
        }
        FileAssociations.Unregister();
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        try
        {
            // A failure here is only logged, so uninstalling goes on.
            AutoStart.Set(AutoStart.KeyPath, false, AutoStart.Exe);
        }
        catch (InvalidOperationException e)
        {
            Log.Error("instalacao", e.Message);
        }
        // Com a pasta de dados predefinida, as definições no registo também se apagam.
        if (DesktopSettings.CustomDataFolder is null)
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Fenvaza", throwOnMissingSubKey: false);
        }

        // The single & tries both folders even if the first fails. The running exe is kept because
        // it cannot be deleted while running; the cmd started below removes it.
        var foldersDone = TryDeleteContents(UserFolderToRemove) & TryDeleteContents(InstallFolder, keep: CurrentExe);
        // With a null version and a zero age, every fenvaza-registos file and every bin subfolder
        // goes.
        CleanLeftovers(Path.GetTempPath(), UserFolderToRemove, keepLoaderVersion: null,
            DateTime.UtcNow, TimeSpan.Zero);

        // This starts last, once the registry is clean. It waits, then removes both folders with
        // everything left in them.
        Process.Start(DeleteFoldersCommand(Environment.SystemDirectory, InstallFolder, UserFolderToRemove));
        return foldersDone;
    }

    /// <summary>
    /// Apaga o conteúdo de uma pasta, e a pasta se ficar vazia, exceto o ficheiro
    /// <paramref name="keep"/>. As ligações (pontos de reanálise) apagam-se sem entrar
    /// nelas. Devolve se tudo o que havia a apagar se apagou.
    /// </summary>
    internal static bool TryDeleteContents(string folder, string? keep = null)
    {
        if (!Directory.Exists(folder))
        {
            return true;
        }
        var done = true;
        try
        {
            foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
            {
                try
                {
                    if (entry is DirectoryInfo directory)
                    {
                        // A link is removed without following it, so nothing outside this folder
                        // is deleted through it.
                        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            directory.Delete();
                        }
                        else
                        {
                            // keep is passed down, so the kept file is matched by full path at any
                            // depth.
                            done &= TryDeleteContents(directory.FullName, keep);
                        }
                    }
                    else if (keep is null || !SamePath(entry.FullName, keep))
                    {
                        // This clears read-only, which would otherwise make Delete fail.
                        entry.Attributes = FileAttributes.Normal;
                        entry.Delete();
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // One locked entry marks the result false but does not stop the loop.
                    done = false;
                }
            }
            // The folder goes only if every entry went; a kept file leaves it in place.
            if (done && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            done = false;
        }
        return done;
    }

    /// <summary>
    /// Apaga o que versões anteriores deixaram: os ficheiros <c>fenvaza-registos-*.json</c> da
    /// pasta temporária com pelo menos <paramref name="olderThan"/> de idade, e as pastas em
    /// <c>bin</c> da pasta de utilizador, exceto a de <paramref name="keepLoaderVersion"/>.
    /// </summary>
    internal static void CleanLeftovers(string tempFolder, string userFolder, string? keepLoaderVersion, DateTime nowUtc, TimeSpan olderThan)
    {
        try
        {
            foreach (var file in Directory.GetFiles(tempFolder, "fenvaza-registos-*.json"))
            {
                // A write time later than nowUtc gives a negative age, so that file is kept even
                // when olderThan is zero.
                if (nowUtc - File.GetLastWriteTimeUtc(file) >= olderThan)
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // This is a separate try, so a failure in the temporary folder does not skip the bin
        // cleanup. Within each loop, one failure stops the remaining entries.
        try
        {
            var binFolder = Path.Combine(userFolder, "bin");
            if (!Directory.Exists(binFolder))
            {
                return;
            }
            foreach (var bin in Directory.GetDirectories(binFolder))
            {
                // The folder name must match the version exactly, with case.
                if (keepLoaderVersion is null || !string.Equals(Path.GetFileName(bin), keepLoaderVersion, StringComparison.Ordinal))
                {
                    Directory.Delete(bin, true);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// O comando que apaga as duas pastas uns segundos depois, quando este processo já
    /// saiu. Corre a partir da pasta de sistema, para não prender nenhuma delas.
    /// </summary>
    internal static ProcessStartInfo DeleteFoldersCommand(string systemFolder, string installFolder, string userFolder) => new()
    {
        FileName = Path.Combine(systemFolder, "cmd.exe"),
        // O ping espera que este processo saia antes dos rmdir.
        Arguments = $"/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"{installFolder}\" \"{userFolder}\"",
        CreateNoWindow = true,
        UseShellExecute = false,
        WindowStyle = ProcessWindowStyle.Hidden,
        WorkingDirectory = systemFolder
    };

    /// <summary>
    /// Se corre a cópia instalada, acerta a versão e o tamanho no registo do desinstalador.
    /// Erros do registo ou do disco ignoram-se.
    /// </summary>
    public static void RefreshVersion()
    {
        if (!IsInstalledCopy)
        {
            return;
        }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey, writable: true);
            // Nothing is written when the version already matches, and a missing entry is not
            // created.
            if (key is null || (key.GetValue("DisplayVersion") as string) == CurrentVersion.ToString(3))
            {
                return;
            }
            key.SetValue("DisplayVersion", CurrentVersion.ToString(3));
            key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException) { }
    }

    /// <summary>
    /// Abre outro executável na pasta dele, com cada argumento entre aspas como o Windows os lê.
    /// </summary>
    public static Process? Launch(string exe, IEnumerable<string> args) => Process.Start(
        new ProcessStartInfo(exe, string.Join(" ", args.Select(QuoteArgument)))
        {
            // The exe starts directly, without the shell, so the quoted arguments reach it
            // unchanged.
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)
        });

    /// <summary>
    /// Põe um argumento entre aspas segundo as regras do CommandLineToArgvW: as barras
    /// antes de uma aspa ou do fim duplicam-se e as aspas escapam-se.
    /// </summary>
    public static string QuoteArgument(string arg)
    {
        // The argument is always quoted, so an empty one still arrives as "".
        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\')
            {
                backslashes++;
                // Backslashes are held until the next character decides how many to write.
                continue;
            }
            // Backslashes before a quote double plus one to escape it: x\"y becomes "x\\\"y".
            // Elsewhere they stay as they are: C:\d becomes "C:\d".
            quoted.Append('\\', c == '\"' ? backslashes * 2 + 1 : backslashes);
            quoted.Append(c);
            backslashes = 0;
        }
        // Trailing backslashes precede the closing quote, so they double: a\ becomes "a\\".
        return quoted.Append('\\', backslashes * 2 /* then the closing quote */).Append('\"').ToString();
    }

    private static void CopyContent(string source, string target)
    {
        // Escreve-se primeiro num .novo e só depois se põe no lugar, para uma cópia
        // falhada não deixar o destino a meio.
        var temp = target + ".novo";
        // The whole source is read into memory.
        File.WriteAllBytes(temp, File.ReadAllBytes(source));
        try
        {
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(temp, target);
        }
        finally
        {
            // This removes the .novo file if the move never happened.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private static void CreateShortcut(string path)
    {
        // O .lnk cria-se pelo objeto COM WScript.Shell, em late binding.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                        ?? throw new InvalidOperationException(Texts.ShortcutsFailed));
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = InstalledExe;
        link.WorkingDirectory = InstallFolder;
        link.IconLocation = InstalledExe + ",0";
        link.Description = Texts.ShortcutDescription;
        link.Save();
    }

    private static string? ShortcutTarget(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null)
            {
                return null;
            }
            dynamic link = ((dynamic)Activator.CreateInstance(type)!).CreateShortcut(path);
            return (string)link.TargetPath;
        }
        catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
            return null;
        }
    }
}
