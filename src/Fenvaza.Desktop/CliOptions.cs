namespace Fenvaza.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;

// Every command-line switch the app accepts, as one table of canonical names
// and their aliases.
//
// Matching ignores case: the switch is a token, not a path the app passes to
// Windows.
public static class CliOptions
{
    /// <summary>
    /// Each constant must equal its canonical key in Names exactly, case included. `Is` compares
    /// the looked-up canonical with these using ordinal `==`.
    /// </summary>
    public const string Print = "--print";
    public const string Records = "--records";
    public const string Printer = "--printer";
    public const string Copies = "--copies";
    public const string Quantity = "--quantity";
    public const string Pdf = "--pdf";
    public const string Result = "--result";
    public const string Silent = "--silent";
    public const string Resume = "--resume";
    public const string Help = "--help";
    public const string DataDir = "--data-dir";
    public const string EditorUrl = "--editor-url";
    public const string LicenseServer = "--license-server";
    public const string LockWarning = "--lock-warning";
    public const string MigrationServer = "--migration-server";
    public const string UpdatesFolder = "--updates-folder";
    public const string AfterUpdate = "--after-update";
    public const string Dev = "--dev";
    public const string LockLicenses = "--lock-licenses";
    public const string Portable = "--portable";
    public const string Install = "--install";
    public const string Uninstall = "--uninstall";
    public const string Tray = "--tray";
    public const string Operator = "--operator";
    public const string UpdateBlocked = "--update-blocked";

    /// <summary>
    /// All three tables share this comparer, so "-P", "--PRINT" and "--Imprimir" all resolve to
    /// "--print".
    /// </summary>
    static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

    // Canonical name → aliases.
    // `-h`, `-?`, `/?` and `--help` all mean help.
    static readonly Dictionary<string, string> Names = Build(
        ("--print", ["-p", "--imprimir"]),
        ("--records", ["-r", "--registos", "--registros"]),
        ("--printer", ["-d", "--impressora"]),
        ("--copies", ["-c", "--copias", "--cópias"]),
        ("--quantity", ["-q", "--quantidade"]),
        ("--pdf", ["-o"]),
        ("--result", ["--resultado"]),
        ("--silent", ["-s", "--silencioso"]),
        ("--resume", ["--continuar"]),
        ("--help", ["-h", "-?", "/?", "--ajuda"]),
        ("--data-dir", ["--dados"]),
        ("--editor-url", ["--editor"]),
        ("--license-server", ["--licencas"]),
        ("--lock-warning", ["--aviso-bloqueio"]),
        ("--migration-server", ["--servidor"]),
        ("--updates-folder", ["--atualizacoes"]),
        ("--after-update", ["--depois-de"]),
        ("--dev", []),
        ("--lock-licenses", ["--bloquear-licencas"]),
        ("--portable", ["--portatil"]),
        ("--install", ["--instalar"]),
        ("--uninstall", ["--desinstalar"]),
        ("--tray", ["--area-notificacao"]),
        ("--operator", ["--operador"]),
        ("--update-blocked", ["--atualizacao-bloqueada"]));

    // Switches that take a value as the next argument. The rest are flags —
    // presence is the whole value.
    static readonly HashSet<string> StartupWithValue = new(Comparer)
    {
        "--data-dir", "--editor-url", "--license-server", "--lock-warning",
        "--migration-server", "--updates-folder", "--after-update",
    };

    /// <summary>
    /// Job switches that take the next argument as their value. Every other switch, such as
    /// `--silent` and `--resume`, is a flag.
    /// </summary>
    static readonly HashSet<string> JobWithValue = new(Comparer)
    {
        "--print", "--records", "--printer", "--copies", "--quantity", "--pdf", "--result",
    };

    static Dictionary<string, string> Build(params (string Canonical, string[] Aliases)[] options)
    {
        var map = new Dictionary<string, string>(Comparer);
        foreach (var (canonical, aliases) in options)
        {
            // Add throws on a duplicate key, compared ignoring case. An alias that repeats another
            // alias or canonical name makes the static initializer fail, so CliOptions becomes
            // unusable on first touch.
            map.Add(canonical, canonical);
            foreach (var alias in aliases)
            {
                map.Add(alias, canonical);
            }
        }

        return map;
    }

    // The canonical name for `arg`, or `null` when it is not one of ours.
    public static string? Canonical(string arg) =>
        Names.TryGetValue(arg, out var canonical) ? canonical : null;

    /// <summary>
    /// False for anything not in the table, since its canonical is null.
    /// </summary>
    public static bool Is(string arg, string canonical) => Canonical(arg) == canonical;

    public static bool Has(IEnumerable<string> args, string canonical) =>
        args.Any(a => Is(a, canonical));

    // `arg` takes a value as the next argument, judged by its canonical name
    // — so the alias `--atualizacoes` is skipped the same way `--updates-folder` is.
    public static bool IsStartupWithValue(string arg)
    {
        // The Dictionary and HashSet lookups throw on a null key, so `arg` must not be null.
        var canonical = Canonical(arg);
        return canonical != null && StartupWithValue.Contains(canonical);
    }

    /// <summary>
    /// Judged by canonical name, like the startup switches: "-d" takes a value just as "--printer"
    /// does.
    /// </summary>
    public static bool IsJobWithValue(string arg)
    {
        var canonical = Canonical(arg);
        return canonical != null && JobWithValue.Contains(canonical);
    }

    /// <summary>
    /// True for any help spelling in any case, e.g. "/?", "-H" or "--AJUDA".
    /// </summary>
    public static bool WantsHelp(IEnumerable<string> args) => Has(args, Help);
}
