/*
 * Keeps a local, per-day record of print jobs on disk and answers the history messages. Save
 * checks and trims the summary, writes the whole job when it fits under the per-entry cap, appends
 * one line to that day's index, then runs Cleanup while still holding the lock. Cleanup removes
 * days past the keeping period. TrimToLimit then deletes the oldest whole days, and after that the
 * oldest job files of the newest day, until the folder fits, and rewrites that day's index so
 * trimmed jobs stop offering reprint. List and ReadIndex read index lines back and skip unreadable
 * ones, and Read finds a job file from the date embedded in its id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Fenvaza.Desktop
{
  /// <summary>
  /// Print history (module "History"): the last N days of
  /// print jobs (setting <c>historicoDias</c>).
  /// Each entry lands under
  /// <c>%LOCALAPPDATA%\Fenvaza\impressoes</c>; one folder per day
  /// holding an index (<c>indice.jsonl</c>, one JSON summary per line) and,
  /// when the job is kept, one file per entry with the whole job, capped at
  /// <see cref="MaxEntryBytes"/>. No network.
  /// </summary>
  public static class PrintHistory
  {
    /// <summary>Where entries live (test seam).</summary>
    public static string Folder { get; set; } =
      Path.Combine(DesktopSettings.UserFolder, "impressoes");

    /// <summary>Keeping period: entries older than this go away on cleanup.</summary>
    public static TimeSpan Keep => TimeSpan.FromDays(DesktopSettings.HistoryDays);

    /// <summary>Size cap per entry: 40 MB.</summary>
    public const int MaxEntryBytes = 41943040; // 40 MiB

    /// <summary>Total size cap of the folder: 500 MB.</summary>
    public static long MaxTotalBytes { get; set; } = 524288000;

    /// <summary>The cap applied to the displayed list.</summary>
    public const int MaxList = 1000;

    /// <summary>
    /// Serializes Save's write and the cleanup that follows it; List and Read do not take this
    /// lock.
    /// </summary>
    static readonly object Sync = new object();

    /// <summary>Saves an entry (message "gravarHistorico"): a new id (sortable). Throws
    /// InvalidOperationException if <c>resumo</c> is missing.</summary>
    public static string Save(Dictionary<string, object> entry, DateTime nowUtc, string user)
    {
      // The summary must be a dictionary under "resumo"; a missing, null or non-dictionary value
      // throws before anything touches the disk.
      if (!entry.TryGetValue("resumo", out var summaryObj) ||
          !(summaryObj is IDictionary<string, object> summary))
        throw new InvalidOperationException(Texts.HistoryInvalid);

      // The timestamp and its three dashes take 20 characters, so the cut keeps 8 lowercase hex
      // digits of the guid; ordinal order of ids is then time order to the millisecond, and Read
      // relies on this exact shape.
      var id = string.Format(CultureInfo.InvariantCulture,
        "{0:yyyyMMdd-HHmmss-fff}-{1:N}", nowUtc, Guid.NewGuid())
        .Substring(0, 28);
      // Day folders are named by UTC date in yyyy-MM-dd, the same form List, Cleanup, TrimToLimit
      // and Read parse back.
      var day = Path.Combine(Folder, nowUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

      // The job is serialized once: it feeds both the size check and the file.
      entry.TryGetValue("trabalho", out var jobObj);
      // No job is kept when "trabalho" is absent or the summary-only setting is on; canReprint is
      // then false and only the index line is written.
      var job = jobObj == null || DesktopSettings.HistorySummaryOnly ? null : Json.Serialize(jobObj);
      // The cap is measured in UTF-8 bytes, not characters; an oversized job is still indexed,
      // just without a reprint file.
      var canReprint = job != null && System.Text.Encoding.UTF8.GetByteCount(job) <= MaxEntryBytes;

      // Text truncates strings and turns non-strings into null, and Count turns negative or
      // non-int values into 0; a result outside ok/cancelada/falhou, including a missing one, is
      // stored as "ok".
      var doc = new Dictionary<string, object>
      {
        ["id"] = id,
        ["quando"] = nowUtc.ToString("o", CultureInfo.InvariantCulture),
        ["utilizador"] = user,
        ["documento"] = Text(summary, "documento", 300),
        ["caminho"] = Text(summary, "caminho", 2000),
        ["impressora"] = Text(summary, "impressora", 300),
        ["etiquetas"] = Count(summary, "etiquetas"),
        ["copias"] = Count(summary, "copias"),
        ["resultado"] = Text(summary, "resultado", 20) is "ok" or "cancelada" or "falhou"
          ? Text(summary, "resultado", 20) : "ok",
        ["mensagem"] = Text(summary, "mensagem", 1000),
        ["reimprimir"] = canReprint,
        ["lote"] = Text(summary, "lote", 300),
      };
      lock (Sync)
      {
        try
        {
          Directory.CreateDirectory(day);
          // The job file is written before the index line, so if that write fails no index line
          // claims a reprint.
          if (canReprint)
            File.WriteAllText(Path.Combine(day, id + ".json"), job, new System.Text.UTF8Encoding(false));
          // One JSON object per line, terminated by "\n", is the format ReadIndex splits on.
          File.AppendAllText(Path.Combine(day, IndexName), Json.Serialize(doc) + "\n",
            new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
          // Disk failures reach the caller as InvalidOperationException with a localized message,
          // and Cleanup is skipped for that save.
          throw new InvalidOperationException(
            Texts.HistoryNotSaved(ex.Message.TrimEnd('.')));
        }
        // Cleanup runs after every successful save, inside the lock, so expiry and the size cap
        // are enforced as the folder grows.
        Cleanup(nowUtc);
      }
      return id;
    }

    /// <summary>
    /// Shared by writing, listing, trimming and reprint marking.
    /// </summary>
    const string IndexName = "indice.jsonl";

    /// <summary>The summaries between the two dates that match the text, recent first.</summary>
    public static List<HistorySummary> List(DateTime fromUtc, DateTime toUtc, string text)
    {
      var result = new List<HistorySummary>();
      // No history folder yet means an empty list, not an error.
      if (!Directory.Exists(Folder)) return result;
      // A null or whitespace-only text means no text filter.
      var needle = text?.Trim();
      // yyyy-MM-dd names sort ordinally in date order, so descending order visits the newest day
      // first.
      var days = Directory.GetDirectories(Folder).OrderByDescending(d => d, StringComparer.Ordinal);
      foreach (var day in days)
      {
        // Folders whose name is not a date are ignored.
        if (!DateTime.TryParseExact(
              Path.GetFileName(day), "yyyy-MM-dd", CultureInfo.InvariantCulture,
              DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
          continue;
        // A coarse filter by whole day; the exact timestamps are checked per entry below.
        if (d.Date > toUtc.Date || d.Date < fromUtc.Date) continue;
        foreach (var s in ReadIndex(Path.Combine(day, IndexName)).OrderByDescending(x => x.AtUtc))
        {
          if (s.AtUtc < fromUtc || s.AtUtc > toUtc) continue;
          // Case-insensitive match against document, printer and batch only; user, path and
          // message are not searched.
          if (!string.IsNullOrEmpty(needle) &&
              s.Document.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) < 0 &&
              s.Printer.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) < 0 &&
              (s.Batch ?? "").IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) < 0)
            continue;
          result.Add(s);
          // Because days and entries are walked newest first, the cap of 1000 keeps the most
          // recent matches.
          if (result.Count >= MaxList) return result;
        }
      }
      return result;
    }

    /// <summary>An entry (the whole job), or null if it is gone.</summary>
    public static string Read(string id)
    {
      // The id comes from a message: only the exact format (timestamp + guid
      // + dashes/hex) — it never even reaches the composed path.
      if (id == null || id.Length != 28 ||
          !id.All(c => char.IsDigit(c) || c == '-' || (c >= 'a' && c <= 'f')))
        return null;
      // The id's first eight digits, yyyyMMdd, become the yyyy-MM-dd folder name.
      var day = id.Substring(0, 4) + "-" + id.Substring(4, 2) + "-" + id.Substring(6, 2);
      var file = Path.Combine(Folder, day, id + ".json");
      // A missing or unreadable file yields null, which EntryReply turns into the HistoryMissing
      // error.
      try { return File.Exists(file) ? File.ReadAllText(file) : null; }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Removes days older than the keeping period.</summary>
    public static void Cleanup(DateTime nowUtc)
    {
      if (!Directory.Exists(Folder)) return;
      foreach (var day in Directory.GetDirectories(Folder))
      {
        if (!DateTime.TryParseExact(
              Path.GetFileName(day), "yyyy-MM-dd", CultureInfo.InvariantCulture,
              DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
          continue;
        // Whole dates are compared: with a 30-day period, a folder 31 days old is deleted, while
        // one exactly 30 days old stays because the difference must exceed Keep.
        if (nowUtc.Date - d.Date > Keep) TryDeleteDay(day);
      }
      // The size cap is checked even when nothing expired.
      TrimToLimit();
    }

    static void TryDeleteDay(string day)
    {
      // Failure is logged and the day is left in place; callers continue.
      try { Directory.Delete(day, recursive: true); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      { Log.Error("historico", "Não foi possível apagar " + day + ": " + ex.Message); }
    }

    static long DaySize(string day)
    {
      try
      {
        // Only files directly in the day folder are counted; an unreadable folder counts as 0.
        return new DirectoryInfo(day).EnumerateFiles().Sum(f => f.Length);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    static void TrimToLimit()
    {
      // Only date-named folders, oldest first.
      var days = Directory.GetDirectories(Folder)
        .Where(d => DateTime.TryParseExact(Path.GetFileName(d), "yyyy-MM-dd",
          CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        .OrderBy(d => d, StringComparer.Ordinal).ToList();
      var sizes = days.Select(DaySize).ToList();
      var total = sizes.Sum();
      // Older days go away whole…
      for (var i = 0; total > MaxTotalBytes && i < days.Count - 1; i++)
      {
        TryDeleteDay(days[i]);
        total -= sizes[i];
      }
      // Done when under the cap or when there are no day folders.
      if (total <= MaxTotalBytes || days.Count == 0) return;
      // …then the oldest job files of the last day, while still over the cap.
      var last = days[days.Count - 1];
      var removed = new HashSet<string>(StringComparer.Ordinal);
      // Job files of the newest day, oldest first since their names start with the time.
      foreach (var file in Directory.GetFiles(last, "*.json").OrderBy(f => f, StringComparer.Ordinal))
      {
        // The index file of that day is never deleted here.
        if (total <= MaxTotalBytes) break;
        try
        {
          var length = new FileInfo(file).Length;
          File.Delete(file);
          total -= length;
          // Ids of deleted job files are collected; a failed delete is logged and leaves the total
          // unchanged.
          removed.Add(Path.GetFileNameWithoutExtension(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log.Error("historico", "Não foi possível apagar " + file + ": " + ex.Message); }
      }
      // Keeps the index from advertising reprint for files just removed.
      MarkNotReprintable(Path.Combine(last, IndexName), removed);
    }

    /// <summary>The index must not advertise "reprint" for jobs whose file was
    /// trimmed away by the size limit.</summary>
    static void MarkNotReprintable(string index, HashSet<string> ids)
    {
      // Nothing removed or no index means no rewrite.
      if (ids.Count == 0 || !File.Exists(index)) return;
      try
      {
        var lines = File.ReadAllLines(index).Select(line =>
        {
          try
          {
            // A line that does not parse is kept exactly as it was.
            var doc = Json.ParseObject(line);
            var id = Json.GetString(doc, "id");
            if (id != null && ids.Contains(id))
            {
              // Only the reprint flag changes; all other fields are serialized back.
              doc["reimprimir"] = false;
              return Json.Serialize(doc);
            }
          }
          catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
          return line;
        }).ToList();
        // The whole index is rewritten, one line per original line.
        File.WriteAllText(index, string.Join("\n", lines) + "\n", new System.Text.UTF8Encoding(false));
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      { Log.Error("historico", "Não foi possível atualizar " + index + ": " + ex.Message); }
    }

    /// <summary>Index summaries (resilient to corrupt lines), oldest first.</summary>
    public static List<HistorySummary> ReadIndex(string file)
    {
      var result = new List<HistorySummary>();
      string[] lines;
      // A missing or unreadable file gives an empty list.
      try { if (!File.Exists(file)) return result; lines = File.ReadAllLines(file); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      { return result; }
      foreach (var line in lines)
      {
        if (string.IsNullOrWhiteSpace(line)) continue;
        try
        {
          var d = Json.ParseObject(line);
          var id = Json.GetString(d, "id");
          // Lines without a 28-character id or a parseable "quando" are dropped.
          if (id == null || id.Length != 28 ||
              !DateTime.TryParse(Json.GetString(d, "quando"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at))
            continue;
          // Missing user, document and printer become "", labels 0, copies 1 and result "ok".
          result.Add(new HistorySummary(
            id, at,
            Json.GetString(d, "utilizador") ?? "", Json.GetString(d, "documento") ?? "",
            Json.GetString(d, "caminho"), Json.GetString(d, "impressora") ?? "",
            Json.GetInt(d, "etiquetas", 0), Json.GetInt(d, "copias", 1),
            Json.GetString(d, "resultado") ?? "ok", Json.GetString(d, "mensagem"),
            Json.GetBool(d, "reimprimir"), Json.GetString(d, "lote")));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
          or FormatException or OverflowException) { }
      }
      return result;
    }

    /// <summary>
    /// Cuts to max characters: a 350-character document name is stored as its first 300.
    /// </summary>
    static string Text(IDictionary<string, object> o, string key, int max)
    {
      if (!o.TryGetValue(key, out var v) || !(v is string s)) return null;
      return s.Length > max ? s.Substring(0, max) : s;
    }
    /// <summary>
    /// Only a boxed int of 0 or more counts; anything else is 0.
    /// </summary>
    static int Count(IDictionary<string, object> o, string key) =>
      o.TryGetValue(key, out var v) && v is int i && i >= 0 ? i : 0;

    /// <summary>"gravarHistorico": entry in the local history.</summary>
    public static object SaveReply(Dictionary<string, object> message) =>
      new { id = Save(message, DateTime.UtcNow, Environment.UserName) };

    /// <summary>"historico": the summaries for the history list.</summary>
    public static object ListReply(Dictionary<string, object> message)
    {
      // A missing or unparseable "de" falls back to the start of the keeping period, and a missing
      // "ate" to now.
      var fromUtc = DateTime.TryParse(Json.GetString(message, "de"), CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
        ? d : DateTime.UtcNow - Keep;
      var toUtc = DateTime.TryParse(Json.GetString(message, "ate"), CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var a)
        ? a : DateTime.UtcNow;
      // Field names mirror the index keys so the page reads the same shape it was saved with.
      var items = List(fromUtc, toUtc, Json.GetString(message, "texto")).Select(s => new
        {
          id = s.Id, quando = s.AtUtc.ToString("o", CultureInfo.InvariantCulture), utilizador = s.User, documento = s.Document,
          caminho = s.Path, impressora = s.Printer, etiquetas = s.Labels, copias = s.Copies, resultado = s.Result,
          mensagem = s.Message, reimprimir = s.CanReprint, lote = s.Batch,
        }).ToList();
      return new { entradas = items };
    }

    /// <summary>"entradaHistorico": the entry (the whole job), for reprinting.</summary>
    public static object EntryReply(Dictionary<string, object> message) =>
      new { entrada = Read(Json.GetString(message, "entrada")) ?? throw new InvalidOperationException(Texts.HistoryMissing) };
  }

  public sealed record HistorySummary(string Id, DateTime AtUtc, string User, string Document, string? Path,
    string Printer, int Labels, int Copies, string Result, string? Message, bool CanReprint, string? Batch);
}
