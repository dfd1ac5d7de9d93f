using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Fenvaza.Desktop
{
    // Where a saved print batch stopped last time, kept in the user's own
    // folder so each Windows account has its own notes. The stop belongs to
    // the content of the file, not its path: edit or replace the file and the
    // note is no longer offered, so a stale position can never start a batch
    // in the middle of new work.
    public static partial class BatchStops
    {
        public const int MaxStops = 100;
        /// <summary>
        /// Both Load and Save reject a label or label count above this.
        /// </summary>
        public const int MaxItem = 50000;   // far above any real batch, but not unbounded
        private static readonly object Sync = new();
        internal static string? FolderOverride { get; set; }
        private static string FilePath =>
            Path.Combine(FolderOverride ?? DesktopSettings.UserFolder, "lotes-interrompidos.json");

        // A stable fingerprint of what prints where, so a note still applies
        // after the file is moved or renamed but not once its content changes.
        public static string Fingerprint(DocumentBatch batch)
        {
            // \x01 separates fields and \x02 separates lines, so neighbouring values cannot run
            // together into the same key. Paths are uppercased so a change of case keeps the note;
            // printer names are kept exactly.
            var key = new StringBuilder();
            foreach (var line in batch.Lines)
                key.Append(line.Document.Path.ToUpperInvariant()).Append('\x01')
                   .Append(line.Records?.Path.ToUpperInvariant() ?? "").Append('\x01')
                   .Append(line.Printer ?? "").Append('\x01')
                   .Append(line.Copies.ToString(CultureInfo.InvariantCulture)).Append('\x01')
                   .Append(line.Quantity.ToString(CultureInfo.InvariantCulture)).Append('\x02');
            using var sha = SHA256.Create();
            // 64 uppercase hex characters.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key.ToString()))).Replace("-", "");
        }

        private static DocumentBatch? ReadBatch(string path)
        {
            try
            {
                // The size is checked before any read; a batch that is too large or missing is
                // treated as gone.
                if (!File.Exists(path) || new FileInfo(path).Length > DocumentBatches.MaxFileBytes) return null;
                return DocumentBatches.Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            { return null; }
        }

        private static string Key(string path)
        {
            // The full, uppercased path lets different spellings of one file share an entry. A
            // path that cannot be resolved is used as given, uppercased.
            try { return Path.GetFullPath(path).ToUpperInvariant(); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { return path.ToUpperInvariant(); }
        }

        public static BatchStop? Get(string path)
        {
            // The batch file is read outside the lock, while the stops file is loaded, changed and
            // stored inside it as one step.
            var batch = ReadBatch(path);   // parsed outside the lock
            lock (Sync)
            {
                var entries = Load();
                var key = Key(path);
                if (!entries.TryGetValue(key, out var entry)) return null;
                // A stop that points past the last line is dropped too.
                if (batch == null || entry.Fingerprint != Fingerprint(batch) || entry.Stop.Line >= batch.Lines.Count)
                {                               // the file changed or is gone: forget it
                    entries.Remove(key);
                    Store(entries);
                    return null;
                }
                return entry.Stop;
            }
        }

        public static void Save(string path, int line, int item, int? items, bool records, DateTime nowUtc)
        {
            // The fingerprint must describe the exact bytes the position counts:
            // a separate second read could carry the fingerprint of an edited
            // file under a stop taken from the old one.
            var batch = ReadBatch(path) ?? throw new InvalidOperationException(Texts.DocBatchInvalid);
            // A null label count is allowed; only a given count must be in range.
            if (line < 0 || line >= batch.Lines.Count || item < 1 || item > MaxItem
                || items is < 1 or > MaxItem) throw new InvalidOperationException(Texts.DocBatchInvalid);
            lock (Sync)
            {
                var entries = Load();
                entries[Key(path)] = new Entry(Fingerprint(batch), new BatchStop(line, item, items, records, nowUtc));
                // Only the MaxStops newest by time are kept.
                foreach (var stale in entries.OrderByDescending(e => e.Value.Stop.AtUtc).Skip(MaxStops)
                                             .Select(e => e.Key).ToList()) entries.Remove(stale);
                Store(entries);
            }
        }

        public static void Forget(string path)
        {
            lock (Sync)
            {
                var entries = Load();
                // The file is rewritten only when an entry was actually removed.
                if (entries.Remove(Key(path))) Store(entries);
            }
        }

        private static void Store(Dictionary<string, Entry> entries)
        {
            var json = Json.Serialize(new Dictionary<string, object?>
            {
                ["lotes"] = entries.Select(e => (object?)new Dictionary<string, object?>
                {
                    ["lote"] = e.Key, ["impressao"] = e.Value.Fingerprint, ["linha"] = e.Value.Stop.Line,
                    ["etiqueta"] = e.Value.Stop.Item, ["etiquetas"] = e.Value.Stop.Items,
                    ["registos"] = e.Value.Stop.Records, ["quando"] = e.Value.Stop.AtUtc.ToString("o", CultureInfo.InvariantCulture),
                }).ToList(),
            });
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // UTF-8 without a BOM, written atomically so a reader never sees half a file.
                DocumentFiles.WriteAtomic(FilePath, new UTF8Encoding(false).GetBytes(json));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { throw new InvalidOperationException(Texts.DocBatchStopNotSaved(e.Message)); }
        }

        public static object? Reply(BatchStop? stop) => stop == null ? null : new Dictionary<string, object?>
        {
            ["line"] = stop.Line, ["item"] = stop.Item, ["items"] = stop.Items,
            ["records"] = stop.Records,
            ["at"] = stop.AtUtc == default ? null : DateTime.SpecifyKind(stop.AtUtc, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture),
        };

        private sealed record Entry(string Fingerprint, BatchStop Stop);
    }

    // Reads never open a file past a fixed size: a record set or a layout is
    // dozens of kilobytes, so a file in the megabytes is the wrong file, and
    // reading one could run a machine out of memory.
    public static class BoundedFile
    {
        public const FileShare DefaultShare = FileShare.Read;
        public sealed class TooLargeException : InvalidOperationException
        {
            public TooLargeException() : base(Texts.FileTooLarge) { }
        }

        public static byte[] ReadAllBytes(string path, long maxBytes, FileShare share = DefaultShare)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, share);
            // The length check rejects early. The loop checks again because the file can grow
            // while it is being read.
            if (stream.Length > maxBytes) throw new TooLargeException();
            // The capacity is capped so the int conversion cannot overflow.
            using var memory = new MemoryStream((int)Math.Min(stream.Length, int.MaxValue));
            var buffer = new byte[81920];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (memory.Length + read > maxBytes) throw new TooLargeException();
                memory.Write(buffer, 0, read);
            }
            return memory.ToArray();
        }

        public static string ReadAllText(string path, long maxBytes, FileShare share = DefaultShare)
        {
            using var reader = new StreamReader(new MemoryStream(ReadAllBytes(path, maxBytes, share)),
                Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
    }
}
