/*
 * Keeps per-document counters in a JSON side file and hands out blocks of numbers from them. The
 * reply methods check the document with AuthorizedDocument, turn the message into requests with
 * Number and CleanName, and call Reserve, Return or Set. Each of these validates its input and
 * then runs its change through Update, which holds a lock file while it reads, parses, changes and
 * atomically rewrites the side file. Peek reads the file without the lock and reports a damaged
 * file as empty. Each stored value carries a period string, so daily and monthly counters restart
 * at their start value once the period changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Fenvaza.Desktop;

/// <summary>The document counters: the next number each counter hands out, per
/// document. They live beside the document, in `&lt;file&gt;.contadores`, so they
/// follow it.
///
/// Every change is a read-modify-write over that file and runs under an exclusive
/// lock file, so a batch never reserves the same number twice.</summary>
public static class Counters
{
    // A request naming more counters than this is refused.
    public const int MaxCounters = 20;
    /// <summary>
    /// Reserve refuses any block whose end passes this value, and Number reads back nothing above
    /// it.
    /// </summary>
    public const long MaxValue = 999_999_999_999_999L;
    /// <summary>
    /// With MaxUnits this bounds a block: 1,000,000 × 50,000 = 50,000,000,000, which added to
    /// MaxValue still fits in a long.
    /// </summary>
    public const long MaxStep = 1_000_000L;
    // The most units a single reservation may cover.
    public const long MaxUnits = 50_000;
    // The most counters one document keeps; a file with more is read up to this many.
    public const int MaxStored = 100;

    /// <summary>The bound on reading the side file: a legible counters file stays far
    /// below 1 MB. Reading goes through a bounded stream — see
    /// <see cref="BoundedFile"/>.</summary>
    public const long MaxFileBytes = 1024L * 1024;

    /// <summary>The counters file's suffix beside the document it belongs to.</summary>
    public const string Suffix = ".contadores";

    /// <summary>How long a change waits for the lock file before giving up.</summary>
    public static TimeSpan LockWait { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// AuthorizedDocument compares the full form of a requested path against this set and
    /// OperatorDocuments.
    /// </summary>
    public static PathSet JobDocuments { get; } = new PathSet();

    public static PathSet OperatorDocuments { get; } = new PathSet();

    /// <summary>
    /// The full path makes relative and absolute spellings of one document share one counters file
    /// and one lock file.
    /// </summary>
    public static string FileFor(string documentPath) => Path.GetFullPath(documentPath) + Suffix;

    /// <summary>The period a counter's value belongs to: a day, a month, or none.</summary>
    public static string Period(string reset, DateTime now) => reset switch
    {
        "daily" => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "monthly" => now.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        _ => "",
    };

    /// <summary>The states in a counters file; null when the file is damaged.</summary>
    public static Dictionary<string, CounterState>? Parse(string? json)
    {
        // Names compare ignoring case, so "Lote" and "lote" are one counter. A blank file is no
        // counters, not a damaged file.
        var states = new Dictionary<string, CounterState>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return states;

        Dictionary<string, object> root;
        // A parse failure, or a missing or non-object "contadores", gives null. Update turns that
        // into a damaged-file error, and Peek turns it into an empty, flagged result.
        try { root = Json.ParseObject(json); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return null; }

        if (!root.TryGetValue("contadores", out var value) || value is not IDictionary<string, object> counters)
            return null;

        foreach (var pair in counters)
        {
            // Once MaxStored names are kept, the remaining entries are skipped rather than treated
            // as an error.
            if (states.Count >= MaxStored) continue;
            if (pair.Value is not IDictionary<string, object> fields) continue;
            // Entries with an illegal name, a non-object body or an invalid "proximo" are dropped
            // one at a time, and the rest of the file stays usable.
            var name = CleanName(pair.Key);
            if (name == null) continue;
            var next = Number(fields.TryGetValue("proximo", out var n) ? n : null);
            if (!next.HasValue) continue;
            // A missing, non-string or over-long period reads as "", the same as a counter that
            // never resets. The longest period Period produces, "yyyy-MM-dd", is exactly 10
            // characters.
            var period = fields.TryGetValue("periodo", out var p) && p is string s && s.Length <= 10 ? s : "";
            states[name] = new CounterState(next.Value, period);
        }
        return states;
    }

    /// <summary>
    /// Keys are written sorted ignoring case, so the same states always serialize to the same text.
    /// </summary>
    public static string Serialize(IReadOnlyDictionary<string, CounterState> states) =>
        Json.Serialize(new Dictionary<string, object>
        {
            ["contadores"] = states
                .OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(s => s.Key, s => (object)new Dictionary<string, object>
                {
                    ["proximo"] = s.Value.Next,
                    ["periodo"] = s.Value.Period,
                }),
        });

    /// <summary>The states without taking the lock; a damaged or unreadable file reads as
    /// empty and is flagged.</summary>
    public static (Dictionary<string, CounterState> States, bool Damaged) Peek(string documentPath)
    {
        Dictionary<string, CounterState>? states;
        // With no lock taken, a file that is too large, unreadable or denied counts as damaged
        // instead of throwing.
        try { states = Parse(ReadShared(FileFor(documentPath))); }
        catch (Exception e) when (e is BoundedFile.TooLargeException or IOException or UnauthorizedAccessException) { states = null; }

        if (states != null) return (states, false);
        // An empty dictionary keeps the same case-insensitive comparer as a parsed one.
        return (new Dictionary<string, CounterState>(StringComparer.OrdinalIgnoreCase), true);
    }

    /// <summary>
    /// Checks the whole request before taking the lock. Under the lock, each counter gets Step ×
    /// units numbers, starting at its stored next value, or at Start when there is none or the
    /// period has moved on. Example: Start 100, Step 2, units 5 with nothing stored gives first 100
    /// and end 110, and 110 is stored as the next value.
    /// </summary>
    public static List<CounterReservation> Reserve(string documentPath, IReadOnlyList<CounterRequest> counters,
        long units, DateTime now)
    {
        if (counters.Count == 0 || counters.Count > MaxCounters || units < 1 || units > MaxUnits)
            throw new InvalidOperationException(Texts.CountersInvalid);
        foreach (var c in counters)
        {
            if (CleanName(c.Name) == null || c.Start < 0 || c.Start > MaxValue || c.Step < 1 || c.Step > MaxStep)
                throw new InvalidOperationException(Texts.CountersInvalid);
        }

        var reserved = new List<CounterReservation>();
        // If any counter throws inside this change, Update writes nothing, so counters earlier in
        // the same request are not advanced either.
        Update(documentPath, states =>
        {
            foreach (var c in counters)
            {
                var period = Period(c.Reset, now);
                // A daily counter stored under yesterday's period restarts at Start. A
                // never-resetting counter always has period "" and so continues.
                var first = states.TryGetValue(c.Name, out var state) && state.Period == period ? state.Next : c.Start;
                var end = first + c.Step * units;
                if (end > MaxValue) // the next number is stored too, and read back only up to MaxValue
                    throw new InvalidOperationException(Texts.CounterOverflow(c.Name));
                states[c.Name] = new CounterState(end, period);
                // End is exclusive: the block handed out is first, first+Step, … up to end−Step.
                reserved.Add(new CounterReservation(c.Name, first, end));
            }
        });
        return reserved;
    }

    /// <summary>Gives unused numbers back, but only where nothing was reserved after
    /// them.</summary>
    public static int Return(string documentPath, IReadOnlyList<CounterReturn> returns)
    {
        var changed = 0;
        // An empty or oversized list returns 0 without taking the lock or touching the file.
        if (returns.Count == 0 || returns.Count > MaxCounters) return 0;

        Update(documentPath, states =>
        {
            foreach (var r in returns)
            {
                // Applies only while the stored next value still equals the reservation's end.
                // Example: block 100–110 with numbers up to 106 used returns 106. If another batch
                // has since moved the counter to 120, nothing changes.
                if (r.Next >= 0 && r.Next <= r.End && states.TryGetValue(r.Name, out var state) && state.Next == r.End)
                {
                    // The stored period is kept; only the next value goes back.
                    states[r.Name] = state with { Next = r.Next };
                    changed++;
                }
            }
        });
        return changed;
    }

    /// <summary>
    /// Overwrites any stored value unconditionally and stamps it with the current period, so a
    /// daily or monthly value holds only until that period ends.
    /// </summary>
    public static CounterState Set(string documentPath, string name, long next, string reset, DateTime now)
    {
        if (CleanName(name) == null || next < 0 || next > MaxValue)
            throw new InvalidOperationException(Texts.CountersInvalid);

        var state = new CounterState(next, Period(reset, now));
        Update(documentPath, states => states[name] = state);
        return state;
    }

    private static void Update(string documentPath, Action<Dictionary<string, CounterState>> change)
    {
        var file = FileFor(documentPath);
        // The lock is a separate file opened without sharing and deleted on close, so disposing
        // the stream both releases and removes it.
        using (AcquireLock(file + ".bloqueio"))
        {
            string? json;
            try
            {
                // A missing file reads as null, which parses to no counters, so the first change
                // creates the file.
                json = File.Exists(file) ? BoundedFile.ReadAllText(file, MaxFileBytes, FileShare.Read) : null;
            }
            catch (BoundedFile.TooLargeException)
            {
                throw new InvalidOperationException(Texts.CountersDamaged(Path.GetFileName(file)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException(Texts.CountersUnavailable(e.Message.TrimEnd('.')));
            }

            // A damaged file is never overwritten with fresh counters; the change fails instead.
            var states = Parse(json)
                ?? throw new InvalidOperationException(Texts.CountersDamaged(Path.GetFileName(file)));
            // Exceeding MaxStored is checked only after the change, since the change is what may
            // add the extra name.
            change(states);
            // More would be dropped on the next read, and their numbers handed out again.
            if (states.Count > MaxStored) throw new InvalidOperationException(Texts.CountersInvalid);

            try
            {
                DocumentFiles.WriteAtomic(file, new UTF8Encoding(false).GetBytes(Serialize(states)));
            }
            catch (IOException e)
            {
                throw new InvalidOperationException(Texts.CountersUnavailable(e.Message.TrimEnd('.')));
            }
        }
    }

    private static FileStream AcquireLock(string path)
    {
        // The deadline uses UTC, so local clock shifts do not stretch or cut the wait.
        var deadline = DateTime.UtcNow + LockWait;
        while (true)
        {
            try
            {
                // FileShare.None makes every other open fail while one holder exists; that failure
                // is what the retry loop waits on.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                    FileOptions.DeleteOnClose);
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && DateTime.UtcNow < deadline)
            {
                // Retries every 50 ms. The two clauses below are reached only once the deadline
                // has passed.
                Thread.Sleep(50);
            }
            catch (IOException)
            {
                // A lock still held at the deadline becomes CountersLocked, and denied access
                // becomes NoWritePermission.
                throw new InvalidOperationException(Texts.CountersLocked);
            }
            catch (UnauthorizedAccessException)
            {
                throw new InvalidOperationException(Texts.NoWritePermission);
            }
        }
    }

    private static string? ReadShared(string file)
    {
        try
        {
            // Sharing Read, Write and Delete lets this unlocked read run alongside a writer
            // replacing the file.
            return File.Exists(file)
                ? BoundedFile.ReadAllText(file, MaxFileBytes, FileShare.Read | FileShare.Write | FileShare.Delete)
                : null;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return null; // gone between the check and the read
        }
    }

    /// <summary>The name when it is a legal counter name, otherwise null.</summary>
    public static string? CleanName(string? name)
    {
        // A legal name has 1 to 100 characters, drawn from letters, digits, '-', '.', '_',
        // nonspacing marks and connector punctuation. "lote_2" passes, "lote 2" does not.
        if (name == null || name.Length == 0 || name.Length > 100) return null;
        return name.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'
                             || CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark
                                 or UnicodeCategory.ConnectorPunctuation)
            ? name
            : null;
    }

    /// <summary>A whole, non-negative number no greater than <see cref="MaxValue"/>,
    /// otherwise null.</summary>
    public static long? Number(object? value)
    {
        try
        {
            // Every accepted type becomes decimal, so one whole-number and range check covers them
            // all. A double too large for decimal throws OverflowException, which gives null.
            decimal? number = value switch
            {
                int i => i,
                long l => l,
                decimal d => d,
                double f when !double.IsNaN(f) && !double.IsInfinity(f) => (decimal)f,
                _ => null,
            };
            // 12.0 gives 12, while 12.5 and -1 give null.
            if (number is decimal n && n == decimal.Truncate(n) && n >= decimal.Zero && n <= MaxValue)
                return (long)n;
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>The full path of a document the counters may be kept for.</summary>
    public static string AuthorizedDocument(string? path)
    {
        // Throws when the path is missing, is not a document, or is accepted by none of the four
        // sources: known documents, the two sets, or the allowed batches.
        if (path == null || !RecentFiles.IsDocument(path)
            || !DocumentFiles.IsKnown(path)
               && !OperatorDocuments.Contains(Path.GetFullPath(path))
               && !JobDocuments.Contains(Path.GetFullPath(path))
               && !DocumentBatches.IsAllowed(path))
            throw new InvalidOperationException(Texts.CountersNoDocument);
        return Path.GetFullPath(path);
    }

    public static object PeekReply(Dictionary<string, object> message)
    {
        var (states, damaged) = Peek(AuthorizedDocument(Json.GetString(message, "path")));
        return new { contadores = StatesReply(states), danificado = damaged };
    }

    public static object ReserveReply(Dictionary<string, object> message, DateTime now)
    {
        var document = AuthorizedDocument(Json.GetString(message, "path"));
        // A missing or invalid "inicio" becomes -1 and "passo" becomes 0, so Reserve refuses them
        // rather than guessing. A missing "recomeco" means "never".
        var requests = Items(message, "contadores").Select(c => new CounterRequest(
            c.TryGetValue("nome", out var name) ? name as string ?? "" : "",
            Number(c.TryGetValue("inicio", out var start) ? start : null).GetValueOrDefault(-1),
            Number(c.TryGetValue("passo", out var step) ? step : null).GetValueOrDefault(),
            c.TryGetValue("recomeco", out var reset) ? reset as string ?? "never" : "never")).ToList();
        // Missing or invalid "etiquetas" becomes 0, which Reserve refuses.
        var units = Number(message.TryGetValue("etiquetas", out var count) ? count : null).GetValueOrDefault();

        return new
        {
            reservas = Reserve(document, requests, units, now)
                .Select(r => new { nome = r.Name, inicio = r.Base, fim = r.End })
                .ToList(),
        };
    }

    public static object ReturnReply(Dictionary<string, object> message)
    {
        var document = AuthorizedDocument(Json.GetString(message, "path"));
        // A missing "fim" or "proximo" becomes -1, which fails Return's check, so that item is
        // skipped.
        var returns = Items(message, "reservas").Select(c => new CounterReturn(
            c.TryGetValue("nome", out var name) ? name as string ?? "" : "",
            Number(c.TryGetValue("fim", out var end) ? end : null).GetValueOrDefault(-1),
            Number(c.TryGetValue("proximo", out var next) ? next : null).GetValueOrDefault(-1))).ToList();
        return new { devolvidos = Return(document, returns) };
    }

    public static object SetReply(Dictionary<string, object> message, DateTime now)
    {
        var document = AuthorizedDocument(Json.GetString(message, "path"));
        var next = Number(message.TryGetValue("proximo", out var value) ? value : null);
        if (!next.HasValue) throw new InvalidOperationException(Texts.CountersInvalid);

        var name = Json.GetString(message, "nome") ?? "";
        Set(document, name, next.Value, Json.GetString(message, "recomeco") ?? "never", now);
        // The reply re-reads without the lock, so it may already include other writers' changes.
        return new { contadores = StatesReply(Peek(document).States) };
    }

    private static Dictionary<string, object> StatesReply(Dictionary<string, CounterState> states) =>
        states.ToDictionary(s => s.Key, s => (object)new { proximo = s.Value.Next, periodo = s.Value.Period });

    // One more than MaxCounters is taken, so an oversized request is still refused.
    private static IEnumerable<IDictionary<string, object>> Items(Dictionary<string, object> message, string key)
    {
        // A string is enumerable but excluded, and items that are not objects are skipped.
        if (message.TryGetValue(key, out var value) && value is IEnumerable items && value is not string)
            return items.OfType<IDictionary<string, object>>().Take(MaxCounters + 1);
        return Enumerable.Empty<IDictionary<string, object>>();
    }
}
