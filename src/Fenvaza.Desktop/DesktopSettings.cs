namespace Fenvaza.Desktop;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>Configuração do cliente, lida do <c>desktop.json</c> da pasta de dados do usuário, do
/// <c>fenvaza-desktop.json</c> ao lado do app e do embutido. Formato da lista de endereços:
/// <code>{
///   "servidor": "http://192.168.0.100:3010",
///   "servidores": ["http://maquina2:3010", "http://reserva:3010"]
/// }</code>
/// <c>servidores</c> são candidatos alternativos ao principal.</summary>
public static class DesktopSettings {
  /// <summary>
  /// Null until UseDataFolder is called. Once DatabaseStore's static stores exist, a later change
  /// does not move their files.
  /// </summary>
  static string? _dataFolder;

  /// <summary>Muda a pasta de dados efetiva (antes de qualquer leitura) — o <c>--data-dir</c>.</summary>
  public static void UseDataFolder(string folder) => _dataFolder = folder;

  /// <summary>Pasta de dados efetiva (default: <c>%LOCALAPPDATA%\Fenvaza</c>, ou a do --data-dir).</summary>
  public static string UserFolder
      => _dataFolder
      ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenvaza");

  /// <summary>Pasta de dados informada por <c>--data-dir</c> na linha de comando (null: o default).</summary>
  public static string? CustomDataFolder => _dataFolder;

  /// <summary>Pasta de dados do default (%LOCALAPPDATA%\Fenvaza), para quem quer confrontar.</summary>
  public static string DefaultUserFolder
      => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenvaza");

  public static bool TestMode => false;

  /// <summary>A pasta dos arquivos do app no <c>--data-dir</c> da linha de comando, ou null se
  /// não informada. Exige <b>caminho absoluto</b> (tem letra de unidade, ou é UNC): um relativo seria
  /// relativo ao diretório de onde o programa foi chamado.</summary>
  public static string? DataFolderFromArgs(IList<string> args) {
    int i = -1;
    // The last --data-dir wins. If the option is the final argument with no value, the result is
    // null, not an error.
    for (int k = 0; k < args.Count; k++) if (CliOptions.Is(args[k], CliOptions.DataDir)) i = k;
    if (i < 0 || i + 1 >= args.Count) return null;
    string value = args[i + 1];
    // Path.IsPathRooted accepts "\dados" and "C:dados", which depend on the current drive or on
    // that drive's current folder, so both are refused explicitly.
    if (value.Length == 0 || !Path.IsPathRooted(value)
        || (value.StartsWith(@"\", StringComparison.Ordinal) && !value.StartsWith(@"\\", StringComparison.Ordinal))
        || (value.Length > 1 && value[1] == ':' && (value.Length == 2 || value[2] is not ('\\' or '/'))))
      // Caminho relativo, so com a barra inicial ou so com a unidade (C:pasta): caminho absoluto obrigatorio.
      throw new ArgumentException(Texts.DataFolderNotFull(value));
    // GetFullPath normaliza barras/pontos; só a barra final de uma raiz (C:\) fica.
    string full = Path.GetFullPath(value);
    // Trailing separators are cut except on a drive root. "D:\dados\" becomes "D:\dados", while
    // "C:\" (length 3) stays, because "C:" alone would mean the current folder on C.
    return full.Length > 3 ? full.TrimEnd(Path.DirectorySeparatorChar) : full;
  }

  /// <summary>O <c>desktop.json</c> da pasta de dados.</summary>
  static string UserFile => Path.Combine(UserFolder, "desktop.json");

  /// <summary>Candidatos a servidor, nesta ordem: o <c>--migration-server</c>, o <c>desktop.json</c> da
  /// pasta de dados, o <c>fenvaza-desktop.json</c> ao lado do app e o embutido; repetidos e invalidos saem.</summary>
  public static List<Uri> Candidates(string[] args) {
    var servers = new List<string>();
    // Unlike the other options here, the first --migration-server counts, not the last.
    int i = Array.FindIndex(args, a => CliOptions.Is(a, CliOptions.MigrationServer));
    if (i >= 0 && i + 1 < args.Length) servers.Add(args[i + 1]);
    servers.AddRange(ReadServers(ReadFile(UserFile)));
    servers.AddRange(ReadServers(ReadFile(Path.Combine(AppContext.BaseDirectory!, "fenvaza-desktop.json"))));
    servers.AddRange(ReadServers(Embedded.ReadText("fenvaza-desktop.json")));
    var seen = new HashSet<string>();
    return servers.Select(ParseServer).OfType<Uri>().Where(u => seen.Add(u.ToString())).ToList();
  }

  /// <summary>Onde buscar atualizacoes: nada se a politica desligar; senao a fonte fixa da politica,
  /// o <c>--updates-folder</c>, o <c>desktop.json</c> da pasta de dados, o <c>fenvaza-desktop.json</c>
  /// ao lado do app ou o embutido.</summary>
  public static string? UpdateFolder(string[] args)
      => Policy.UpdatesDisabled ? null : Policy.UpdateSourceFixed
      ?? UpdateFolderFromArgs(args)
      ?? ReadUpdateFolder(ReadFile(UserFile))
      ?? ReadUpdateFolder(ReadFile(Path.Combine(AppContext.BaseDirectory!, "fenvaza-desktop.json")))
      ?? ReadUpdateFolder(Embedded.ReadText("fenvaza-desktop.json"));

  /// <summary>A pasta informada na linha de comando (<c>--updates-folder</c>), ja resolvida;
  /// null se nao informada.</summary>
  public static string? UpdateFolderFromArgs(IList<string> args) {
    int i = -1;
    // The last --updates-folder wins. A blank value counts as not given.
    for (int k = 0; k < args.Count; k++) if (CliOptions.Is(args[k], CliOptions.UpdatesFolder)) i = k;
    return i < 0 || i + 1 >= args.Count || string.IsNullOrWhiteSpace(args[i + 1]) ? null
        : StartupFolder.Resolve(args[i + 1]);
  }

  /// <summary>O endereco das atualizacoes do <c>desktop.json</c> (campo <c>atualizacoes</c>); null se
  /// ausente ou se o JSON for invalido.</summary>
  public static string? ReadUpdateFolder(string? json) {
    if (string.IsNullOrWhiteSpace(json)) return null;
    try {
      // The value is only trimmed here, not resolved like the command-line folder.
      string? value = Json.GetString(Json.ParseObject(json), "atualizacoes");
      return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    } catch (ArgumentException) {
      return null;
    } catch (InvalidOperationException) {
      return null;
    }
  }

  /// <summary>Idioma salvo no <c>desktop.json</c> (campo <c>idioma</c>), nos formatos da app ("pt-BR", "en-US", "es-ES"); null se ausente ou invalido.</summary>
  public static string? Language => ReadLanguage(ReadFile(UserFile));

  /// <summary>Grava o campo <c>idioma</c> no <c>desktop.json</c> da pasta de dados (preserva os demais campos do usuário).</summary>
  public static void SaveLanguage(string language) {
    // The whole file is read, one field is changed, and the result is written back. A malformed
    // file makes WithValue throw before anything is written, so the user's other fields are not
    // lost.
    string json = WithLanguage(ReadFile(UserFile), language);
    try { Directory.CreateDirectory(UserFolder); File.WriteAllText(UserFile, json, new UTF8Encoding(false)); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
  { throw new InvalidOperationException(Texts.LanguageNotSaved(e.Message)); }
  }

  /// <summary>Idioma do <c>desktop.json</c>; null se ausente (<paramref name="json"/> vindo do chamador em vez de disco, p/ testar).</summary>
  public static string? ReadLanguage(string? json) {
    if (string.IsNullOrWhiteSpace(json)) return null;
    try {
      string? lang = Json.GetString(Json.ParseObject(json), "idioma");
      // A language the app does not support counts as no preference.
      return Texts.IsSupported(lang) ? lang : null;
    } catch (ArgumentException) {
      return null;
    } catch (InvalidOperationException) {
      return null; // desktop.json invalido -> sem preferencia salva
    }
  }

  /// <summary>Texto do <c>desktop.json</c> com o campo <c>idioma</c> regravado (os demais campos ficam);
  /// texto ausente comeca de <c>{}</c>.</summary>
  public static string WithLanguage(string? json, string language) => WithValue(json, "idioma", language, Texts.LanguageNotSaved);

  /// <summary>Canal de teste do <c>desktop.json</c> (campo <c>versoesDeTeste</c>); false se ausente.</summary>
  public static bool TestChannel => ReadTestChannel(ReadFile(UserFile));

  /// <summary>Canal de teste do <c>desktop.json</c> (<paramref name="json"/> vindo do chamador em vez de disco, p/ testar).</summary>
  public static bool ReadTestChannel(string? json) {
    if (string.IsNullOrWhiteSpace(json)) return false;
    try {
      return Json.GetBool(Json.ParseObject(json), "versoesDeTeste");
    } catch (ArgumentException) {
      return false;
    } catch (InvalidOperationException) {
      return false; // desktop.json invalido -> sem preferencia salva
    }
  }

  public static string WithTestChannel(string? json, bool on)
      => WithValue(json, "versoesDeTeste", on, Texts.TestChannelNotSaved);

  /// <summary>Grava o canal de teste no <c>desktop.json</c> da pasta de dados (preserva os demais campos).</summary>
  public static void SaveTestChannel(bool on) {
    string json = WithTestChannel(ReadFile(UserFile), on);
    try { Directory.CreateDirectory(UserFolder); File.WriteAllText(UserFile, json, new UTF8Encoding(false)); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new InvalidOperationException(Texts.TestChannelNotSaved(e.Message)); }
  }

  /// <summary>Manter na area de notificacao (campo <c>areaNotificacao</c>); false se ausente.</summary>
  public static bool KeepInTray => ReadKeepInTray(ReadFile(UserFile));

  /// <summary>"Manter na area de notificacao" do <c>desktop.json</c> (<paramref name="json"/> vindo do chamador em vez de disco, p/ testar).</summary>
  public static bool ReadKeepInTray(string? json) {
    if (string.IsNullOrWhiteSpace(json)) return false;
    try {
      return Json.GetBool(Json.ParseObject(json), "areaNotificacao");
    } catch (ArgumentException) {
      return false;
    } catch (InvalidOperationException) {
      return false; // desktop.json invalido -> sem preferencia salva
    }
  }

  public static string WithKeepInTray(string? json, bool on)
      => WithValue(json, "areaNotificacao", on, Texts.KeepInTrayNotSaved);

  /// <summary>Grava o campo <c>areaNotificacao</c> no <c>desktop.json</c> da pasta de dados (preserva os demais
  /// campos).</summary>
  public static void SaveKeepInTray(bool on) {
    string json = WithKeepInTray(ReadFile(UserFile), on);
    try { Directory.CreateDirectory(UserFolder); File.WriteAllText(UserFile, json, new UTF8Encoding(false)); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new InvalidOperationException(Texts.KeepInTrayNotSaved(e.Message)); }
  }

  /// <summary>Alcance padrao dos relatorios de impressao, em dias.</summary>
  public const int DefaultHistoryDays = 90;

  /// <summary>O alcance dos relatorios de impressao: o da politica, o campo <c>historicoDias</c> do
  /// <c>desktop.json</c> ou o default.</summary>
  public static int HistoryDays
    => Policy.Current.Number(Policy.PrintHistoryDays) ?? ReadHistoryDays(ReadFile(UserFile)) ?? DefaultHistoryDays;

  /// <summary>Ficar so na folha-resumo: o da politica ou o campo <c>historicoSoResumo</c> do
  /// <c>desktop.json</c>.</summary>
  public static bool HistorySummaryOnly
    => Policy.Current.Bool(Policy.PrintHistorySummaryOnly) ?? ReadHistorySummaryOnly(ReadFile(UserFile));

  /// <summary>O alcance do historico (<c>historicoDias</c>); null se ausente ou invalido
  /// (<paramref name="json"/> vindo do chamador em vez de disco, p/ testar).</summary>
  public static int? ReadHistoryDays(string? json) {
    if (string.IsNullOrWhiteSpace(json)) return null;
    try {
      // A missing field reads as 0, which is outside 1..365. So absence and out-of-range values
      // both give null, and HistoryDays falls through to the default of 90.
      int days = Json.GetInt(Json.ParseObject(json), "historicoDias", 0);
      return days is < 1 or > 365 ? null : days; // fora de 1..365 -> sem preferencia
    } catch (ArgumentException) {
      return null;
    } catch (InvalidOperationException) {
      return null; // desktop.json invalido -> sem preferencia salva
    }
  }

  /// <summary>Se so a folha-resumo (<c>historicoSoResumo</c>); false se ausente (<paramref name="json"/>
  /// vindo do chamador em vez de disco, p/ testar).</summary>
  public static bool ReadHistorySummaryOnly(string? json) {
    if (string.IsNullOrWhiteSpace(json)) return false;
    try {
      return Json.GetBool(Json.ParseObject(json), "historicoSoResumo");
    } catch (ArgumentException) {
      return false;
    } catch (InvalidOperationException) {
      return false; // desktop.json invalido -> sem preferencia salva
    }
  }

  /// <summary>Regrava o <c>desktop.json</c> com os valores recebidos (preserva os demais campos); nulo
  /// fica como esta, e os dias ficam entre 1 e 365.</summary>
  public static void SaveHistory(int? days, bool? summaryOnly) {
    string? json = ReadFile(UserFile);
    // Clamped before writing: 400 is stored as 365, and 0 as 1. A null argument leaves its field
    // as it is.
    if (days is { } d) json = WithValue(json, "historicoDias", Math.Max(1, Math.Min(365, d)), Texts.HistorySettingsNotSaved);
    if (summaryOnly is { } s) json = WithValue(json, "historicoSoResumo", s, Texts.HistorySettingsNotSaved);
    // With neither value given and no file present, an empty object is written.
    try { Directory.CreateDirectory(UserFolder); File.WriteAllText(UserFile, json ?? "{}", new UTF8Encoding(false)); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
      throw new InvalidOperationException(Texts.HistorySettingsNotSaved(e.Message));
    }
  }

  /// <summary>Texto do <c>desktop.json</c> com o campo <paramref name="key"/> regravado (os demais
  /// campos ficam), texto ausente comeca de <c>{}</c>; arquivo invalido recusa
  /// gravar (<paramref name="notSaved"/> ganha a mensagem — sem apagar nada por adivinhacao).</summary>
  static string WithValue(string? json, string key, object value, Func<string, string> notSaved) {
    // An unparseable file is not replaced by one holding a single field. Saving is refused
    // instead, so nothing the user wrote is discarded.
    Dictionary<string, object?> data;
    if (string.IsNullOrWhiteSpace(json)) data = new Dictionary<string, object?>();
    else {
      try { data = Json.ParseObject(json); }
      catch (Exception e) when (e is ArgumentException or InvalidOperationException)
      { throw new InvalidOperationException(notSaved(Texts.SettingsFileInvalid)); }
    }
    // Only this key is overwritten. Every other field parsed from the file, including unknown
    // ones, is serialized back.
    data[key] = value;
    return Json.Serialize(data);
  }

  /// <summary>Endereco de servidor normalizado para a raiz (sem esquema vale http); null se nao for
  /// http/https valido.</summary>
  public static Uri? ParseServer(string value) {
    string text = value.Trim();
    if (text.IndexOf("://", StringComparison.Ordinal) < 0) text = "http://" + text;
    if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? url) || (url.Scheme != "http" && url.Scheme != "https"))
      return null;
    return new Uri(url.GetLeftPart(UriPartial.Authority));
  }

  /// <summary>Texto do arquivo; null se ausente ou ilegivel.</summary>
  static string? ReadFile(string path) {
    try {
      // A file removed or locked after the Exists check still ends in the catch and reads as
      // absent.
      return File.Exists(path) ? File.ReadAllText(path) : null;
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
      return null;
    }
  }

  /// <summary>Os enderecos <c>servidor</c> e <c>servidores</c> do JSON; nada se ausente ou invalido.</summary>
  static IEnumerable<string> ReadServers(string? json) {
    // This is an iterator, so the text is parsed only when the result is enumerated.
    if (string.IsNullOrWhiteSpace(json)) yield break;
    Dictionary<string, object?> data;
    try {
      // A yield return cannot sit inside a try block that has a catch clause. Parsing is therefore
      // done first, and the values are yielded afterwards.
      data = Json.ParseObject(json);
    } catch (ArgumentException) {
      yield break;
    } catch (InvalidOperationException) {
      yield break;
    }
    string? server = Json.GetString(data, "servidor");
    if (server != null) yield return server;
    // A single string under "servidores" enumerates as characters, none of which is a string, so
    // it contributes nothing. Non-string items in a list are skipped the same way.
    if (data.TryGetValue("servidores", out object? list) && list is System.Collections.IEnumerable items) {
      foreach (object? item in items) {
        if (item is string text) yield return text;
      }
    }
  }
}
