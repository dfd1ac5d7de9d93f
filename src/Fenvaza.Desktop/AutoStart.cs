using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Fenvaza.Desktop;

/// <summary>
/// The current user's Run entry that starts Fenvaza at sign-in, hidden in the notification area.
/// </summary>
public static class AutoStart
{
    /// <summary>O valor em <c>HKCU</c>: aponta para o Fenvaza instalado, nunca para a pasta de extração ou de descarregamento, que o Windows limpa.</summary>
    public const string ValueName = "Fenvaza";

    /// <summary>A marca pela qual uma abertura feita pelo arranque se distingue de uma feita à mão.</summary>
    public const string TrayArgument = CliOptions.Tray;

    /// <remarks>
    /// A chave usada nos testes. Fica fora do Run real porque os testes também escrevem nele: uma
    /// opção activada dentro de um teste deixava o Windows a arrancar um Fenvaza da pasta do teste, que um
    /// teste seguinte tinha apagado.
    /// </remarks>
    public const string TestRunKey = @"Software\Fenvaza-teste\Run";

    /// <summary>
    /// Com <c>--data-dir</c> (como nos testes) escreve na chave de teste e nunca na chave de arranque do Windows: uma
    /// verificação que activava a opção ficava a arrancar um Fenvaza apagado no arranque seguinte, e nada
    /// limpava porque os testes nunca desligavam o que ligavam.
    /// </summary>
    public static string KeyPath => DesktopSettings.CustomDataFolder == null ? RunKey : TestRunKey;
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>O executável que o Windows tem de lançar: o que o instalador deixou, se existir; senão o que está a correr.</summary>
    public static string Exe => File.Exists(Installer.InstalledExe) ? Installer.InstalledExe : Installer.CurrentExe;

    /// <summary>Entre aspas, porque a pasta de instalação é a do utilizador e pode ter espaços: sem aspas o Windows corria uma pasta chamada "Users".</summary>
    public static string Command(string exe) => $"\"{exe}\" {TrayArgument}";

    /// <summary>Um valor vazio conta como desligado.</summary>
    public static bool IsEnabled(string keyPath)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(keyPath);
            // A value that is not a string, or is blank, counts as off, and so does a key that
            // cannot be read.
            return key?.GetValue(ValueName) is string value && value.Trim().Length > 0;
        }
        catch (Exception failure) when (failure is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>Ligado, escreve o comando com o caminho atual; desligado, apaga o valor.</summary>
    public static void Set(string keyPath, bool on, string exe)
    {
        try
        {
            // A null key becomes an IOException, so it is reported like any other registry
            // failure.
            using var key = Registry.CurrentUser.CreateSubKey(keyPath) ?? throw new IOException(keyPath);
            if (on) key.SetValue(ValueName, Command(exe), RegistryValueKind.String);
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception failure) when (failure is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Every registry failure reaches the caller as an InvalidOperationException with the
            // user-facing text.
            throw new InvalidOperationException(Texts.AutoStartNotSaved(failure.Message));
        }
    }

    public static bool StartsInTray(IEnumerable<string> args) => CliOptions.Has(args, TrayArgument);
}
