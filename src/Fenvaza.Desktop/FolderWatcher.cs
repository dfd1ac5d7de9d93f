using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvaza.Desktop
{
    /// <summary>
    /// The size and the last write time of a file. Together they tell whether the file changed
    /// since it was last looked at.
    /// </summary>
    internal readonly record struct FileStamp(long Length, long WriteTicks)
    {
        /// <summary>
        /// Null when the file is missing or cannot be read. Callers skip such a file.
        /// </summary>
        public static FileStamp? Of(string file)
        {
            try
            {
                var info = new FileInfo(file);
                return info.Exists ? new FileStamp(info.Length, info.LastWriteTimeUtc.Ticks) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Prints the files that other software leaves in a folder. Each file that was handled is moved
    /// to the folder for files that were printed or to the folder for files that were not.
    ///
    /// A file that failed is left alone until it changes. Files are only taken once they have stopped
    /// changing between two rounds and can be opened with no other process holding them.
    /// </summary>
    public sealed partial class FolderWatcher : IDisposable
    {
        /// <summary>How often the folders are looked at.</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

        /// <summary>Which files are candidates. Anything else in the folder is left alone.</summary>
        private static readonly string[] Extensions = [".csv", ".txt", ".json", ".xml", DocumentBatches.Extension];

        private readonly Func<WatchItem, CancellationToken, Task<WatchResult>> _run;
        private readonly Func<string?> _licenseProblem;
        private readonly Func<DateTime> _now;
        private readonly Func<string, bool> _folderExists;
        private readonly bool _useTimer;

        private readonly object _sync = new();
        /// <summary>
        /// Paths are compared ignoring case, as Windows does. This holds the stamp from the
        /// previous round that the stability test compares against.
        /// </summary>
        private readonly Dictionary<string, FileStamp> _seen = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A file that could not be moved after its run, with the stamp it had then and the folder it
        /// could not be moved to, until it changes.
        /// </summary>
        private sealed record Stuck(FileStamp Stamp, string? Subfolder);
        private readonly Dictionary<string, Stuck> _stuck = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WatchStatus> _status = new(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource _stop = new();
        private List<WatchedFolder> _folders = [];

        private System.Threading.Timer? _timer;
        /// <summary>
        /// 1 while a tick runs and 0 otherwise, switched only through Interlocked.
        /// </summary>
        private int _busy;

        public FolderWatcher(
            Func<WatchItem, CancellationToken, Task<WatchResult>> run,
            Func<string?> licenseProblem,
            Func<DateTime>? now = null,
            Func<string, bool>? folderExists = null,
            bool timer = true)
        {
            _run = run;
            _licenseProblem = licenseProblem;
            // The clock and the folder test can be replaced. With timer false, ticks happen only
            // when TickAsync is called.
            _now = now ?? (() => DateTime.UtcNow);
            _folderExists = folderExists ?? Directory.Exists;
            _useTimer = timer;
        }

        /// <summary>Whether there are any folders to watch.</summary>
        public bool Active
        {
            get { lock (_sync) return _folders.Count > 0; }
        }

        /// <summary>Puts the saved list to watch and drops the status of any that left it.</summary>
        public void Use(IEnumerable<WatchedFolder> folders)
        {
            lock (_sync)
            {
                // A copy is kept, so later changes to the caller's sequence do not reach the
                // watcher.
                _folders = folders.ToList();
                foreach (var key in _status.Keys.Where(k => !_folders.Any(f => WatchedFolders.SamePath(f.Folder, k))).ToList())
                    _status.Remove(key);
            }

            // The timer is created once, when the first folder arrives. It fires at once and then
            // every Interval, and it is not stopped when the list empties. The task is discarded,
            // so TickAsync must log its own errors.
            if (_useTimer && _timer is null && Active)
                _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, TimeSpan.Zero, Interval);
        }

        /// <summary>What each folder is doing now, in the order the folders were given.</summary>
        public List<WatchStatus> Status()
        {
            List<(WatchedFolder Folder, WatchStatus? Status, string? Problem)> rows;
            // Only the lookups happen under the lock. StateOf touches the disk and the license
            // check, so it runs after the lock is released.
            lock (_sync)
                rows = _folders.Select(f => (f, _status.TryGetValue(f.Folder, out var status) ? status : null, StuckProblem(f.Folder))).ToList();

            return rows.Select(r =>
            {
                // A folder that no tick has reached yet gets a fresh status with zero counts.
                var status = r.Status ?? new WatchStatus(r.Folder.Folder, StateOf(r.Folder), 0, 0, null, null, null, null);
                // A folder that is watching but holds a file that failed is shown as stuck, with the reason.
                return r.Problem is null
                    ? status with { Problem = null }
                    : status with { State = status.State == "watching" ? "stuck" : status.State, Problem = r.Problem };
            }).ToList();
        }

        /// <summary>
        /// The reason files in the folder will not print: the first file that could not be moved, the
        /// folder it could not be moved to, and how many others could not be moved too. Null when none did.
        /// </summary>
        private string? StuckProblem(string folder)
        {
            // Sorting by path names the same file every time. With three stuck files, the first is
            // named and two others are counted.
            var stuck = _stuck.Where(kv => InFolder(kv.Key, folder)).OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
            return stuck.Count == 0 ? null : Texts.WatchStuck(Path.GetFileName(stuck[0].Key), stuck[0].Value.Subfolder, stuck.Count - 1);
        }

        /// <summary>
        /// Whether a file is in the watched folder itself. The one inside the folder for files that
        /// were printed or the one inside the folder for files that were not is set aside, not watched.
        /// </summary>
        private static bool InFolder(string file, string folder) =>
            string.Equals(Path.GetDirectoryName(file), Path.GetDirectoryName(Path.Combine(folder, "x")), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// What a folder is doing now, for the screen. A license that left the machine is said to have
        /// left rather than looking like nothing is printing.
        /// </summary>
        private string StateOf(WatchedFolder f) =>
            _folderExists(f.Folder) ? _licenseProblem() is not null ? "noLicense" : "watching" : "missing";

        /// <summary>
        /// One time through every folder. A second call finds the previous one still going and does
        /// nothing: the timer fires every two seconds, and a file being printed can take longer.
        /// </summary>
        public async Task TickAsync()
        {
            // Exchange returns the previous value, so 1 means a tick is already running.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
                return;

            try
            {
                List<WatchedFolder> folders;
                // A copy is taken so that Use can replace the list while this tick awaits.
                lock (_sync) folders = _folders.ToList();

                foreach (var folder in folders)
                {
                    if (_stop.IsCancellationRequested)
                        return;

                    var state = StateOf(folder);
                    // The state is stored even when it is not "watching", so the screen shows
                    // "missing" or "noLicense".
                    Update(folder.Folder, s => s with { State = state });
                    if (state != "watching")
                        continue;

                    foreach (var file in Ready(folder.Folder))
                    {
                        // The license is checked before each file, so a license that leaves
                        // mid-round stops the remaining files.
                        if (_stop.IsCancellationRequested || _licenseProblem() is not null)
                            break;

                        await ProcessAsync(folder, file);
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The error ends only this tick. The next timer tick starts over.
                Log.Error("pasta vigiada", ex.Message, ex);
            }
            finally
            {
                // Always reset, or no later tick would ever run.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>
        /// The files in a folder that printing has not yet been tried with: printable extension,
        /// unchanged since the previous round, openable exclusively, and not one that failed for its
        /// current content. A file seen for the first time this round is left for the next one,
        /// because the other software may still be writing it. One that failed is tried again once
        /// it changes.
        /// </summary>
        public List<string> Ready(string folder)
        {
            var files = new List<string>();
            string[] candidates;
            // A folder that is missing or denied yields no files this round.
            try { candidates = Directory.GetFiles(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return files; }

            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Extensions match regardless of case. The file written longest ago goes first.
            foreach (var file in candidates.Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(File.GetLastWriteTimeUtc))
            {
                if (FileStamp.Of(file) is not { } now)
                    continue;

                // A stuck file still counts as present, so its stuck entry is kept.
                present.Add(file);
                lock (_sync)
                    if (_stuck.TryGetValue(file, out var stuck))
                    {
                        // An unchanged stuck file is skipped. Once it changes, its entry is
                        // dropped and it must pass the stability test again.
                        if (stuck.Stamp == now)
                            continue;
                        _stuck.Remove(file);
                    }

                // A file becomes ready only when two rounds see the same size and write time. One
                // first seen with stamp A and seen again with A is taken at the second round, at
                // least one Interval later.
                var stable = _seen.TryGetValue(file, out var earlier) && earlier == now;
                _seen[file] = now;
                // The exclusive open is tried only once the file is stable.
                if (stable && CanOpenAlone(file))
                    files.Add(file);
            }

            // Only this folder's entries are forgotten. Other folders clean up their own entries
            // in their own call.
            foreach (var gone in _seen.Keys.Where(k => !present.Contains(k) && InFolder(k, folder)).ToList())
                _seen.Remove(gone);
            // The stuck entry of a removed file is dropped, so a new file with the same name is
            // processed.
            lock (_sync)
                foreach (var gone in _stuck.Keys.Where(k => !present.Contains(k) && InFolder(k, folder)).ToList())
                    _stuck.Remove(gone);

            return files;
        }

        /// <summary>
        /// Whether the file can be opened with no other process allowed to do so at the same time: the
        /// test the other software itself needs, since it cannot read a file it is still writing either.
        /// </summary>
        private static bool CanOpenAlone(string file)
        {
            try
            {
                // FileShare.None fails while any other handle on the file is open.
                using var _ = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns a file into what the printing run takes as one document. A file with structured
        /// records is rewritten as the JSON array of those records, so the layout comes from the
        /// document and the printer comes from the file or from the folder. A `.tixbat` file is its
        /// own job, so its full path is used as it is.
        /// </summary>
        public static WatchItem Item(WatchedFolder folder, string file, out string? temporary)
        {
            // temporary is set only when a records file was written, and the caller deletes it.
            temporary = null;
            if (DocumentBatches.IsBatch(file))
                return new WatchItem(Path.GetFullPath(file), null, folder.Printer, folder);
            if (file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                var xml = XmlRecords.Read(file);
                var xmlDocument = xml.Document is not null ? WatchDocument(folder, xml.Document) : folder.Document;
                temporary = Path.Combine(Path.GetTempPath(), $"fenvaza-registos-{Guid.NewGuid():N}.json");
                // Records files are written as UTF-8 with no byte order mark.
                File.WriteAllText(temporary, Json.Serialize(xml.Records), new System.Text.UTF8Encoding(false));
                // The file's printer is used when its cleaned name is not null. Otherwise the
                // folder's printer is used.
                return new WatchItem(xmlDocument, temporary, PrinterOffsets.CleanName(xml.Printer) ?? folder.Printer, null);
            }
            if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                return new WatchItem(folder.Document, file, folder.Printer, null);

            Dictionary<string, object?> root;
            try
            {
                var text = BoundedFile.ReadAllText(file, DataFiles.MaxBytes, FileShare.Read);
                // A file that is not an object is read as a bare array of records, and is then given
                // the document and the printer by the folder rather than by itself.
                if (!text.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    return new WatchItem(folder.Document, file, folder.Printer, null);

                root = Json.ParseObject(text);
            }
            catch (BoundedFile.TooLargeException)
            {
                // A file over the limit is rethrown before the clause below, so it keeps its own
                // message.
                throw;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                throw new InvalidOperationException(Texts.WatchJsonInvalid(Path.GetFileName(file)));
            }

            // The first of these keys with a non-null value wins.
            var records = First(root, "registos", "registros", "records");
            // A string is also enumerable, so it is rejected explicitly.
            if (records is not System.Collections.IEnumerable || records is string)
                throw new InvalidOperationException(Texts.WatchJsonInvalid(Path.GetFileName(file)));

            var name = First(root, "documento", "document") as string;
            // A missing or empty name falls back to the folder's document.
            var document = !string.IsNullOrEmpty(name) ? WatchDocument(folder, name!) : folder.Document;
            var printer = PrinterOffsets.CleanName(First(root, "impressora", "printer") as string) ?? folder.Printer;
            temporary = Path.Combine(Path.GetTempPath(), $"fenvaza-registos-{Guid.NewGuid():N}.json");
            File.WriteAllText(temporary, Json.Serialize(records), new System.Text.UTF8Encoding(false));
            return new WatchItem(document, temporary, printer, null);
        }

        /// <summary>
        /// The document a file names, resolved against the watched folder. It must be a document,
        /// allowed by the folder, and exist.
        /// </summary>
        private static string WatchDocument(WatchedFolder folder, string name)
        {
            try
            {
                // A relative name is resolved against the watched folder, not the process's
                // current directory.
                var resolved = Path.GetFullPath(Path.IsPathRooted(name) ? name : Path.Combine(folder.Folder, name));
                if (!RecentFiles.IsDocument(resolved))
                    throw new InvalidOperationException(Texts.WatchDocumentNotFound(name));
                if (!Allows(folder, resolved))
                    throw new InvalidOperationException(Texts.WatchDocumentOutside(name));
                // Existence is checked last, so a name outside the allowed places gets the
                // "outside" message whether or not it exists.
                return File.Exists(resolved) ? resolved : throw new InvalidOperationException(Texts.WatchDocumentNotFound(name));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                throw new InvalidOperationException(Texts.WatchDocumentNotFound(name));
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. A network or device path is allowed only inside the
        /// folder or as the folder's own document.
        /// </summary>
        public static bool Allows(WatchedFolder folder, string path)
            => ExternalPaths.IsInside(path, folder.Folder)
                || ExternalPaths.Same(path, folder.Document)
                || !folder.OnlyInside && !ExternalPaths.IsNetworkOrDevice(path);

        /// <summary>The first of these names that the file uses.</summary>
        private static object? First(Dictionary<string, object?> root, params string[] keys) =>
            keys.Select(k => root.TryGetValue(k, out var v) ? v : null).FirstOrDefault(v => v is not null);

        /// <summary>
        /// Moves the file into a folder, giving it another name rather than overwriting one that is
        /// already there.
        /// </summary>
        public static string? MoveTo(string file, string folder)
        {
            try
            {
                // The target subfolder is created when it is first needed.
                Directory.CreateDirectory(folder);
                var name = Path.GetFileNameWithoutExtension(file);
                var extension = Path.GetExtension(file);
                var destination = Path.Combine(folder, name + extension);
                // If report.csv is already there, the name becomes "report (2).csv", then "report
                // (3).csv". If another file takes the name before the move, the move fails and
                // null is returned.
                for (var n = 2; File.Exists(destination); n++)
                    destination = Path.Combine(folder, $"{name} ({n}){extension}");

                File.Move(file, destination);
                return destination;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Error("pasta vigiada", $"Não foi possível mudar {Path.GetFileName(file)} para {folder}: {ex.Message}");
                // Null leaves the file where it is. The caller then records it as stuck.
                return null;
            }
        }

        private void Update(string folder, Func<WatchStatus, WatchStatus> change)
        {
            lock (_sync)
            {
                // The first update creates the status as "watching" with zero counts.
                var status = _status.TryGetValue(folder, out var existing) ? existing : new WatchStatus(folder, "watching", 0, 0, null, null, null, null);
                _status[folder] = change(status);
            }
        }

        /// <summary>
        /// A copy of the file in a folder of its own under the temporary folder, so that what is
        /// printed cannot change while it prints. Null when the file could not be read or changed
        /// while it was being copied.
        /// </summary>
        private static string? Snapshot(string file, FileStamp stamp, out string? folder)
        {
            folder = null;
            byte[] copy;
            // Readers are shared, not writers, so the content cannot change during the read. The
            // size limit matches the one for data files.
            try { copy = BoundedFile.ReadAllBytes(file, DataFiles.MaxBytes, FileShare.Read); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }

            // A stamp that differs after the read means the file changed during the copy. Nothing
            // is kept, and the file comes back in a later round.
            if (FileStamp.Of(file) != stamp) return null;
            // The copy gets a folder of its own so that it keeps the original file name and
            // extension.
            folder = Path.Combine(Path.GetTempPath(), "fenvaza-pasta-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var copied = Path.Combine(folder, Path.GetFileName(file));
            File.WriteAllBytes(copied, copy);
            return copied;
        }

        private static void TryDeleteFolder(string path)
        {
            // The delete is recursive. A failure leaves the temporary folder behind rather than
            // failing the job.
            try { Directory.Delete(path, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Cancelling stops the loop at its next check and cancels the job in progress. A
            // running tick still finishes the file it is on.
            _stop.Cancel();
            _timer?.Dispose();
            _timer = null;
        }
    }
}
