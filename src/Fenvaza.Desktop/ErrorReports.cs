/*
 * Masks personal details in error report text. Clean cuts the input to 8000 characters and runs
 * ordered regex replacements that swap web hosts, e-mail addresses, connection-string values,
 * paths, document names and known printer names for fixed markers. Body cleans each field of a
 * report message and caps it to its own limit; a message whose cleaned text is empty yields no
 * report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fenvaza.Desktop;

public static class ErrorReports
{
    /// <summary>
    /// Caps applied by Body after cleaning, since markers can make a field longer than its input.
    /// </summary>
    public const int MaxVersion = 40;
    public const int MaxWindows = 100;
    public const int MaxWebView = 60;
    public const int MaxLanguage = 20;
    public const int MaxMessage = 2000;
    public const int MaxLines = 200;
    public const int MaxLine = 500;
    public const int MaxPrinterName = 200;
    public const int MaxPrinters = 100;
    public const string PathMark = "<caminho>";
    public const string FileMark = "<ficheiro>";

    static readonly Regex Email = new(
        @"(?<![A-Za-z0-9._%+-])[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
        RegexOptions.CultureInvariant);
    static readonly Regex Unc = new(
        @"\\\\(?:[^\\/\r\n""'<>|:*?]*[\\/])*[^\s""'<>|]*",
        RegexOptions.CultureInvariant);
    static readonly Regex DrivePath = new(
        @"(?<![A-Za-z])[A-Za-z]:[\\/](?:[^\\/\r\n""'<>|:*?]*[\\/])*[^\s""'<>|]*",
        RegexOptions.CultureInvariant);
    // Caminhos de código-fonte (.cs, como nos rastos de pilha) apontam para o
    // repositório, não para a máquina do utilizador: ficam íntegros.
    static readonly Regex FenvazaCode = new(@"\.cs(:line)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Uma pasta de utilizador é caminho independentemente da forma.
    static readonly Regex UserFolder = new(@"[\\/]Users[\\/]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // "ficheiro.tix" sem caminho nenhum denuncia o utilizador da mesma forma.
    static readonly Regex DocumentName = new(
        @"(?<![^\s\\/:*?""<>|])[^\s\\/:*?""<>|]+\.(?:tix|pub|csv|txt|xlsx|xls|pdf|png|jpe?g|bmp|gif|zpl|prn|json)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Pares de ligação: só os delimitados (palavra completa) e os da ADO.NET,
    // nunca uma palavra qualquer a seguir a "=".
    static readonly Regex ConnectionPair = new(
        @"(?<![A-Za-z0-9_])(Server|Data Source|DataSource|Host|Hostname|Address|Addr|Network Address|Dsn|Dbq|Initial Catalog|Database|User ID|User Id|UserId|User|Uid|Username|Pwd|Password)(\s*=\s*)(?:""[^""\r\n]*""|'[^'\r\n]*'|[^;\s""']*)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Endereços web, também com credenciais incorporadas (https://utilizador:senha@máquina).
    static readonly Regex WebAddress = new(
        @"\b(https?|ftps?|wss?)://[^\s""'<>]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Os domínios próprios do FenvaZa ficam íntegros.
    static readonly Regex OwnHosts = new(
        @"^(fenvaza\.local|localhost|127\.0\.0\.1|\[::1\]|vendor\.example|[a-z0-9-]+\.vendor\.example)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex AddressTail = new(@"[)\]},.;:]+$", RegexOptions.CultureInvariant);

    static string CleanWebAddress(Match match)
    {
        var scheme = match.Groups[1].Value;
        var raw = match.Value;
        var tail = AddressTail.Match(raw).Value;
        var address = tail.Length > 0 ? raw.Substring(0, raw.Length - tail.Length) : raw;
        var authority = address.Substring(scheme.Length + 3).Split('/', '?', '#')[0];
        var host = authority.Substring(authority.LastIndexOf('@') + 1);
        var colon = host.LastIndexOf(':');
        if (colon >= 0 && colon < host.Length - 1 && host.Substring(colon + 1).All(char.IsDigit))
            host = host.Substring(0, colon);
        return !OwnHosts.IsMatch(host) || authority.IndexOf('@') >= 0
            ? scheme + "://" + HostMark + tail
            : raw;
    }

    /// <summary>
    /// Names under 3 or over 200 characters are skipped, at most 100 are kept, and the longest go
    /// first, so "Office Laser 2" is masked whole before "Office Laser" could mask only its prefix.
    /// </summary>
    static List<string> PrinterNames(IEnumerable<string>? printers) => (printers ?? Array.Empty<string>())
        .Select(p => p.Trim())
        .Where(p => p.Length is >= 3 and <= MaxPrinterName)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderByDescending(p => p.Length)
        .Take(MaxPrinters)
        .ToList();

    /// <summary>
    /// Null or empty input gives an empty string, never null, which Body's non-null use of the
    /// result depends on.
    /// </summary>
    public static string Clean(string? text, IEnumerable<string>? printers = null)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Primeiro os endereços web inteiros, para que o e-mail e os caminhos
        // isolados não os estraguem.
        var result = WebAddress.Replace(Cut(text, MaxCleanInput), CleanWebAddress);
        result = Email.Replace(result, EmailMark);
        // Group 2 keeps the original spacing around the equals sign and only the value is masked,
        // so Password = 'x' becomes Password = <credencial>.
        result = ConnectionPair.Replace(result, m => m.Groups[1].Value + m.Groups[2].Value + ConnectionMark(m.Groups[1].Value));
        result = Unc.Replace(result, PathMark);
        // Source paths ending in .cs or .cs:line stay intact unless they pass through a Users
        // folder, so C:\build\App.cs:line survives while C:\Users\x\App.cs does not.
        result = DrivePath.Replace(result,
            m => FenvazaCode.IsMatch(m.Value) && !UserFolder.IsMatch(m.Value) ? m.Value : PathMark);
        // Runs after the path passes, so a bare report.tix standing alone becomes <ficheiro>.
        result = DocumentName.Replace(result, FileMark);
        // Por fim, os nomes das impressoras conhecidas, dos mais longos para os mais curtos.
        foreach (var name in PrinterNames(printers))
            result = Regex.Replace(result, Regex.Escape(name), PrinterMark, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return result;
    }

    public const string EmailMark = "<email>";
    public const int MaxCleanInput = 8000;
    public const string ServerMark = "<servidor>";
    public const string DatabaseMark = "<base de dados>";
    public const string CredentialMark = "<credencial>";
    public const string HostMark = "<anfitrião>";
    public const string PrinterMark = "<impressora>";

    /// <summary>
    /// Catalog and database keys map to DatabaseMark, user and password keys to CredentialMark, and
    /// every other key, such as host or data source, to ServerMark.
    /// </summary>
    static string ConnectionMark(string name)
    {
        var key = name.ToLowerInvariant();
        if (key is "initial catalog" or "database") return DatabaseMark;
        if (key is "pwd" or "password" or "uid" or "user" or "username" or "user id" or "userid") return CredentialMark;
        return ServerMark;
    }

    static string? Cut(string? text, int max) => text?.Substring(0, Math.Min(text.Length, max));

    public static Dictionary<string, object?>? Body(Dictionary<string, object?> message, IReadOnlyList<string>? printers = null)
    {
        var text = Cut(Clean(Json.GetString(message, "mensagem"), printers).Trim(), MaxMessage);
        if (text!.Length == 0) return null;
        var lines = new List<string>();
        // A string is itself enumerable, so it is excluded. Non-string entries are skipped, and
        // the count is checked before adding, which stops the list at 200 lines.
        if (message.TryGetValue("linhas", out var value) && value is System.Collections.IEnumerable values and not string)
            foreach (var line in values)
            {
                if (lines.Count == MaxLines) break;
                if (line is string raw) lines.Add(Cut(Clean(raw, printers), MaxLine)!);
            }
        // Version, Windows and WebView are cleaned without printer names, and Clean turns missing
        // fields into empty strings; the language is only cut, defaulting to empty.
        return new()
        {
            ["versao"] = Cut(Clean(Json.GetString(message, "versao"), null), MaxVersion),
            ["windows"] = Cut(Clean(Json.GetString(message, "windows"), null), MaxWindows),
            ["webview"] = Cut(Clean(Json.GetString(message, "webview"), null), MaxWebView),
            ["lingua"] = Cut(Json.GetString(message, "lingua") ?? "", MaxLanguage),
            ["mensagem"] = text,
            ["linhas"] = lines
        };
    }
}
