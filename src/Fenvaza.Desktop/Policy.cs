namespace Fenvaza.Desktop;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

/// <summary>A preference a policy may fix. {Min, Max} only concern numbers.</summary>
public sealed class PolicyKey(string name, PolicyKind kind, int min = 0, int max = 0)
{
    public string Name { get; } = name;
    public PolicyKind Kind { get; } = kind;
    public int Min { get; } = min;
    public int Max { get; } = max;
}

/// <summary>The values the policy fixes, and where each one came from.</summary>
/// <remarks>Invariant: a value that fails {Validate} is IGNORED — the key stays
/// free to be set by other sources. A fixed key neither shows nor changes anywhere;
/// the screens tell the user who fixed it and where.</remarks>
public sealed partial class PolicyValues
{
    public const int MaxText = 1000;
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _origins = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _ignored = [];

    /// <summary>Sources in decreasing order of priority: first one wins, known keys
    /// and valid values only.</summary>
    public static PolicyValues Build(IEnumerable<(string Origin, IReadOnlyDictionary<string, object?>? Data)> sources)
    {
        PolicyValues result = new();
        foreach ((string origin, IReadOnlyDictionary<string, object?>? data) in sources)
        {
            if (data is null)
            {
                continue;
            }
            foreach (KeyValuePair<string, object?> pair in data)
            {
                PolicyKey? key = Policy.Find(pair.Key);
                if (key is null)
                {
                    // Unknown keys are cut to 60 characters so an oversized name cannot flood the
                    // diagnostics.
                    result._ignored.Add($"{origin}: chave desconhecida '{Truncate(pair.Key)}'");
                    continue;
                }
                // Only the first source that names a key decides it. Key.Name is the canonical
                // spelling, so a later source spelling the key in another case is still skipped.
                if (result._values.ContainsKey(key.Name))
                {
                    continue;
                }
                // An invalid value is recorded and skipped, and the key is not taken. A
                // lower-priority source may still fix it.
                object? value = Validate(key, pair.Value);
                if (value is null)
                {
                    result._ignored.Add($"{origin}: valor inválido em '{key.Name}'");
                    continue;
                }
                result._values[key.Name] = value;
                result._origins[key.Name] = origin;
            }
        }
        return result;
    }

    /// <summary>Shortens an unknown key for the diagnostics.</summary>
    private static string Truncate(string text)
    {
        return text.Length <= 60 ? text : text.Substring(0, 60);
    }

    /// <summary>
    /// Null means the key is not fixed, so callers compare with "== true" to treat unfixed as off.
    /// </summary>
    public bool? Bool(PolicyKey key) { return _values.TryGetValue(key.Name, out object? value) && value is bool flag ? flag : null; }
    public int? Number(PolicyKey key) { return _values.TryGetValue(key.Name, out object? value) && value is int whole ? whole : null; }
    public string? Text(PolicyKey key) { return _values.TryGetValue(key.Name, out object? value) ? value as string : null; }

    /// <summary>The fixed keys — the screens explain why they lock.</summary>
    public IReadOnlyCollection<string> Locked { get { return _values.Keys; } }

    /// <summary>Who fixed a key ('registo da máquina', 'ficheiro…', 'teste').</summary>
    public string? OriginOf(PolicyKey key)
    {
        return _origins.TryGetValue(key.Name, out string? origin) ? origin : null;
    }

    /// <summary>Ignored values, with the reason — shown by the diagnostics.</summary>
    public IReadOnlyList<string> Ignored { get { return _ignored; } }
}

/// <summary>Policy fixed by the organisation (GPO) — it caps the preferences the
/// program offers. It never builds anything: it only pins values read from the
/// registry or a ProgramData file.</summary>
public static partial class Policy
{
    /// <summary>HKLM wins over HKCU and the fixed file.</summary>
    public const string RegistryPath = @"SOFTWARE\Policies\Fabrikam\Fenvaza";

    public const string FileName = "politica.json";

    // Every field a policy may fix. Ranges are limited to the safe part of each
    // setting; out of range values are ignored, never raised to the extreme.
    public static readonly PolicyKey DisableUpdates = new("DisableUpdates", PolicyKind.Bool);
    // A pinned update source; an invalid one disables the updates.
    public static readonly PolicyKey UpdateSource = new("UpdateSource", PolicyKind.Text);
    public static readonly PolicyKey DisableErrorReports = new("DisableErrorReports", PolicyKind.Bool);
    public static readonly PolicyKey DisableDevMode = new("DisableDevMode", PolicyKind.Bool);
    public static readonly PolicyKey PrintHistoryDays = new("PrintHistoryDays", PolicyKind.Number, 1, 365);
    public static readonly PolicyKey PrintHistorySummaryOnly = new("PrintHistorySummaryOnly", PolicyKind.Bool);
    public static readonly PolicyKey LogDays = new("LogDays", PolicyKind.Number, 1, 365);
    public static readonly PolicyKey DisableStartWithWindows = new("DisableStartWithWindows", PolicyKind.Bool);
    // False = the organisation allows every kind of source, true = that class is off.
    public static readonly PolicyKey DisableWebSources = new("DisableWebSources", PolicyKind.Bool);
    public static readonly PolicyKey DisableDatabaseSources = new("DisableDatabaseSources", PolicyKind.Bool);

    /// <summary>Every field a policy may fix.</summary>
    private static readonly PolicyKey[] All = [DisableUpdates, UpdateSource, DisableErrorReports,
        DisableDevMode, PrintHistoryDays, PrintHistorySummaryOnly, LogDays, DisableStartWithWindows,
        DisableWebSources, DisableDatabaseSources];

    public static IReadOnlyList<PolicyKey> Keys => All;

    public static PolicyKey? Find(string name)
    {
        // Lookup ignores case, matching the dictionaries in PolicyValues.
        return All.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Cached so the registry and the file are not read on every check.</summary>
    private static PolicyValues? _current;
    private static readonly object Gate = new();

    /// <summary>An override for the current flow, set through {Use}.</summary>
    private static readonly AsyncLocal<PolicyValues?> Override = new();

    public static PolicyValues Current
    {
        get
        {
            // An override frame wins so tests can mock machine policy.
            if (Override.Value is { } overridden)
            {
                return overridden;
            }
            // The lock makes concurrent first readers build the policy once and log the ignored
            // entries once.
            lock (Gate)
            {
                if (_current is null)
                {
                    // The cached build lasts until Reload.
                    _current = PolicyValues.Build(ReadSources());
                    foreach (string reason in _current.Ignored)
                    {
                        Log.Info("politica", $"Ignorado: {reason}.");
                    }
                }
                return _current;
            }
        }
    }

    /// <summary>Only an override frame; {null} clears the fake. Used by tests while they exercise policy-guarded screens, so the machine's real policy never decides the outcome.</summary>
    public static void Use(PolicyValues? values)
    {
        Override.Value = values;
    }

    /// <summary>Drops the cached policy so it is read again on next use.</summary>
    public static void Reload()
    {
        lock (Gate)
        {
            // Only the cached build is dropped; an override set through Use still wins.
            _current = null;
        }
    }

    /// <summary>The updates are off: disabled, or an invalid source was pinned.</summary>
    public static bool UpdatesDisabled
    {
        get
        {
            bool off = Current.Bool(DisableUpdates) == true;
            string? source = Current.Text(UpdateSource);
            // A pinned source that fails IsValidSource turns updates off rather than falling back
            // to the default source.
            return off || (source is not null && !IsValidSource(source));
        }
    }

    /// <summary>The source the organisation pinned, null when it pinned none.</summary>
    public static string? UpdateSourceFixed
    {
        get
        {
            string? source = Current.Text(UpdateSource);
            return source is not null && IsValidSource(source) ? source : null;
        }
    }

    /// <summary>Every listed address must be usable: HTTPS or a rooted path.</summary>
    public static bool IsValidSource(string source)
    {
        return source.Split('|').All(part => part.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(part, UriKind.Absolute, out _)
            || (part.Length > 2 && Path.IsPathRooted(part) && !part.StartsWith(@"\\.", StringComparison.Ordinal) && !part.StartsWith(@"\\?", StringComparison.Ordinal)));
    }

    public static bool ErrorReportsDisabled { get { return Current.Bool(DisableErrorReports) == true; } }

    public static bool DevModeDisabled { get { return Current.Bool(DisableDevMode) == true; } }

    /// <summary>
    /// Falls back to the desktop default when the policy does not fix the days.
    /// </summary>
    public static int PrintHistoryKeepDays { get { return Current.Number(PrintHistoryDays) ?? DesktopSettings.DefaultHistoryDays; } }

    public static bool PrintHistoryOnlySummary { get { return Current.Bool(PrintHistorySummaryOnly) == true; } }

    /// <summary>
    /// Log retention defaults to 30 days when unfixed.
    /// </summary>
    public static int LogKeepDays { get { return Current.Number(LogDays) ?? 30; } }

    public static bool StartWithWindowsDisabled { get { return Current.Bool(DisableStartWithWindows) == true; } }

    /// <summary>Web sources: allowed unless the organisation denied them.</summary>
    public static bool WebSourcesDisabled { get { return Current.Bool(DisableWebSources) == true; } }

    /// <summary>Database sources: allowed unless the organisation denied them.</summary>
    public static bool DatabaseSourcesDisabled { get { return Current.Bool(DisableDatabaseSources) == true; } }

    /// <summary>Throws for a denied web source, naming why.</summary>
    public static void RequireWebSources()
    {
        if (WebSourcesDisabled)
        {
            throw new InvalidOperationException(Texts.PolicyNoWebSources);
        }
    }

    /// <summary>Throws for a denied database source, naming why.</summary>
    public static void RequireDatabaseSources()
    {
        if (DatabaseSourcesDisabled)
        {
            throw new InvalidOperationException(Texts.PolicyNoDatabaseSources);
        }
    }

    /// <summary>Sources in decreasing order of priority: machine registry, user
    /// registry, machine file. In test mode only the test file in the user folder
    /// is read.</summary>
    public static IEnumerable<(string Origin, IReadOnlyDictionary<string, object?>? Data)> ReadSources()
    {
        if (DesktopSettings.TestMode)
        {
            // In test mode the machine and user registry are never read, so the machine's real
            // policy cannot affect the run.
            yield return ("ficheiro de teste", ReadFile(Path.Combine(DesktopSettings.UserFolder, FileName)));
            yield break;
        }
        // Yield order is the priority order that Build relies on.
        yield return ("registo da máquina", ReadRegistry(RegistryHive.LocalMachine));
        yield return ("registo do utilizador", ReadRegistry(RegistryHive.CurrentUser));
        yield return ("ficheiro da máquina", ReadFile(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fenvaza", FileName)));
    }

    /// <summary>Reads a policy file; null when it is missing, too big or
    /// unreadable.</summary>
    public static IReadOnlyDictionary<string, object?>? ReadFile(string path)
    {
        try
        {
            FileInfo info = new(path);
            // Files over 65536 bytes are treated like a missing file and are not parsed.
            return info.Exists && info.Length <= 65536 ? Json.ParseObject(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // A failed read yields null, which Build skips like an absent source.
            return null;
        }
    }
}

/// <summary>What a policy value must be: a switch, a text or a whole number.</summary>
public enum PolicyKind { Bool, Text, Number }

public sealed partial class PolicyValues
{
    /// <summary>The value as the key's kind, or null when it is not valid for it: a switch
    /// takes a bool or a registry DWORD 0/1, a number must be whole and within {Min, Max},
    /// a text at most {MaxText} characters.</summary>
    public static object? Validate(PolicyKey key, object? value)
    {
        switch (key.Kind)
        {
            case PolicyKind.Bool:
                return value switch
                {
                    bool flag => flag,
                    int dword when dword is 0 or 1 => dword == 1,
                    _ => null,
                };
            case PolicyKind.Number:
                // Only int, long (a registry QWORD) and decimal are accepted. The value must be
                // whole and within Min..Max, so 30.0m passes, while 30.5m and 400 (for 1..365) are
                // rejected. The final Convert.ToInt32 cannot overflow because Min and Max are
                // ints.
                return value is int or long or decimal && decimal.Truncate(Convert.ToDecimal(value)) == Convert.ToDecimal(value)
                    && Convert.ToDecimal(value) >= key.Min && Convert.ToDecimal(value) <= key.Max
                    ? Convert.ToInt32(value)
                    : null;
            default:
                // Text keys land here; anything that is not a string, or is over MaxText
                // characters, is rejected.
                return value is string text && text.Length <= MaxText ? text : null;
        }
    }
}

public static partial class Policy
{
    /// <summary>The values under {RegistryPath} in one hive; null when the key is absent or unreadable.</summary>
    public static IReadOnlyDictionary<string, object?>? ReadRegistry(RegistryHive hive)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using RegistryKey? key = root.OpenSubKey(RegistryPath);
            // A missing subkey gives null through "?.", which makes the whole hive an absent
            // source.
            return key?.GetValueNames().ToDictionary(name => name, name => key.GetValue(name), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
