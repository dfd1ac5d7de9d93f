using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Fenvaza.Desktop;

/// <summary>
/// Identificador estável da máquina: SHA-256 de MachineGuid e da UUID de hardware
/// da placa (SMBIOS), ambos normalizados. Quando a leitura WMI da UUID falha,
/// usa-se a última UUID guardada no registry do utilizador.
/// </summary>
public static class MachineId
{
    public const string Prefix = "fenvaza-maquina-v1";

    private const string RememberedKey = @"Software\Fenvaza";
    private const string RememberedValue = "UuidDaPlaca";

    private static readonly MachineIdSource Source = new(
        ReadMachineGuid,
        ReadUuid,
        Recall,
        Remember,
        () => DateTime.UtcNow);

    public static string Current => Source.Current;

    /// <summary>
    /// Pura: sempre SHA-256(Prefix + '|' + guid + '|' + uuid), ambos passados
    /// por Normalize antes.
    /// </summary>
    public static string Compute(string machineGuid, string uuid)
    {
        // Prefix, separators and field order all go into the hash, so changing any of them changes
        // every machine's ID.
        var payload = Prefix + "|" + Normalize(machineGuid) + "|" + NormalizeUuid(uuid);
        using var sha = SHA256.Create();
        // The result is always 64 lowercase hex characters.
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(payload))
            .Select(b => b.ToString("x2")));
    }

    /// <summary>Minúsculas e trim; sempre um string, nunca null. Só a UUID
    /// usa NormalizeUuid por cima disto.</summary>
    public static string Normalize(string value) =>
        (value ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Normalize e, além disso, uma UUID só de zeros ou só de 'f' (sem contar
    /// os hífens) passa a vazio.
    /// </summary>
    public static string NormalizeUuid(string uuid)
    {
        var norm = Normalize(uuid);
        var bare = norm.Replace("-", "");
        // The length check keeps an empty or hyphen-only value unchanged.
        // "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF" becomes "" and hashes the same as a null UUID.
        return bare.Length > 0 &&
               (bare.All(c => c == '0') || bare.All(c => c == 'f'))
            ? ""
            : norm;
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem
                    ? RegistryView.Registry64
                    : RegistryView.Default);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is SecurityException or
            System.UnauthorizedAccessException or System.IO.IOException)
        {
            Log.Error("licenca", "Não foi possível ler o MachineGuid: " + ex.Message);
            return null;
        }
    }

    private static UuidRead ReadUuid()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (var item in searcher.Get())
            {
                using var obj = item;
                // Only the first row is used; the using disposes it before returning.
                return new UuidRead(true, obj["UUID"] as string);
            }
            return new UuidRead(false, null);
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or
            System.Runtime.InteropServices.COMException or
            System.UnauthorizedAccessException)
        {
            Log.Error("licenca", "Não foi possível ler o UUID da placa: " + ex.Message);
            return new UuidRead(false, null);
        }
    }

    private static string Recall()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RememberedKey);
            return key?.GetValue(RememberedValue) as string;
        }
        catch (Exception ex) when (ex is SecurityException or
            System.UnauthorizedAccessException or System.IO.IOException)
        {
            // Tratado como ausência, não como erro.
            return null;
        }
    }

    private static void Remember(string uuid)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RememberedKey);
            // Writes only when the stored value differs, so a successful read does not rewrite the
            // registry each time.
            if ((key.GetValue(RememberedValue) as string) != uuid)
                key.SetValue(RememberedValue, uuid, RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is SecurityException or
            System.UnauthorizedAccessException or System.IO.IOException)
        {
            Log.Error("licenca", "Não foi possível lembrar o UUID da placa: " + ex.Message);
        }
    }
}

/// <summary>
/// Uma leitura de Win32_ComputerSystemProduct.UUID: Ok é falso quando a WMI
/// falha ou não devolve nenhum resultado.
/// </summary>
internal readonly record struct UuidRead(bool Ok, string Value);

/// <summary>
/// A lógica por trás do MachineId, parametrizada nas leituras, na memória do
/// registry e no relógio para poder ser testada. Só fica em cache o valor
/// calculado a partir de uma leitura bem-sucedida da UUID.
/// </summary>
internal sealed class MachineIdSource
{
    // Depois de uma leitura falhada da UUID, só se volta a tentar passado este tempo.
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private readonly Func<string> _readGuid;
    private readonly Func<UuidRead> _readUuid;
    private readonly Func<string> _recall;
    private readonly Action<string> _remember;
    private readonly Func<DateTime> _now;
    private string _final;
    private DateTime? _lastFailure;

    public MachineIdSource(Func<string> readGuid, Func<UuidRead> readUuid,
        Func<string> recall, Action<string> remember, Func<DateTime> now)
    {
        _readGuid = readGuid;
        _readUuid = readUuid;
        _recall = recall;
        _remember = remember;
        _now = now;
    }

    public string Current
    {
        get
        {
            lock (_gate)
            {
                if (_final != null) return _final;
                var guid = _readGuid();
                // Inside the 30 s window after a failed UUID read, WMI is not queried again and
                // the remembered UUID is used instead. With a failure at 10:00:00, a call at
                // 10:00:20 uses the registry value and one at 10:00:31 queries WMI again. If the
                // clock is now earlier than the failure time, the window counts as over.
                if (_lastFailure is { } failedAt &&
                    _now() - failedAt < RetryAfter && _now() >= failedAt)
                    return MachineId.Compute(guid, _recall());
                var uuid = _readUuid();
                if (uuid.Ok)
                {
                    var normalized = MachineId.NormalizeUuid(uuid.Value);
                    // The normalized form is stored, so an all-zero or all-'f' UUID is remembered
                    // as empty.
                    _remember(normalized);
                    _lastFailure = null;
                    // Only a successful read is cached, and after that neither the registry nor
                    // WMI is read again in this process. A successful read whose value is null or
                    // a placeholder is cached with an empty UUID.
                    return _final = MachineId.Compute(guid, normalized);
                }
                // Each failed retry restarts the 30 s window.
                _lastFailure = _now();
                // Leitura falhada: usa a UUID lembrada, sem guardar em cache.
                return MachineId.Compute(guid, _recall());
            }
        }
    }
}
