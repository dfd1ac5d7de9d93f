/*
 * Reads, checks, writes and resolves document batches: JSON files that list documents, each with
 * an optional records file, printer, copies and quantity. Parse (for files) and FromRequest (for
 * client messages) build a DocumentBatch through ReadLine. Serialize, Save and SaveAt write a
 * batch back atomically. Open caps the file size, hashes the raw bytes and decides trust, then
 * Reply resolves each file reference, letting an untrusted batch reach only its own folder and
 * files already allowed. Three static collections guarded by Sync decide what later calls accept:
 * AllowedFiles for ReadFile, KnownBatches for KnownPath and for overwriting without a dialog, and
 * OpenedHashes for Trust. Forget clears all three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace Fenvaza.Desktop
{
    // Batches (.tixbat): an ordered list of documents, each with the records to fill it
    // and its printer settings, stored as JSON.
    public static class DocumentBatches
    {
        /// <summary>
        /// Matched case-insensitively by IsBatch; ChooseToSave appends it when the chosen name
        /// lacks it.
        /// </summary>
        public const string Extension = ".tixbat";
        /// <summary>
        /// Parse rejects a file whose "format" field is not exactly this string.
        /// </summary>
        public const string Format = "fenvaza-batch";
        /// <summary>
        /// Serialize writes this version; Parse rejects a higher one with a distinct "newer"
        /// message.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// Parse and FromRequest accept up to 200 lines and throw on the 201st; ChooseDocuments
        /// keeps only the first 200 picks.
        /// </summary>
        public const int MaxLines = 200;
        /// <summary>
        /// Copies and quantity must each be an int from 1 to 999.
        /// </summary>
        public const int MaxCount = 999;

        /// <summary>
        /// Applied after control characters are stripped and the name is trimmed.
        /// </summary>
        public const int MaxPrinterLength = 300;

        // The only errors a batch raises that the panel handles structurally rather than by text.
        public const string MissingCode = "loteFicheiroEmFalta";

        /// <summary>
        /// KnownPath raises this for a batch path this window never opened or saved, and ReadFile
        /// for a file outside the allowed set; MissingCode is raised only by ReadFile.
        /// </summary>
        public const string NotAllowedCode = "loteFicheiroNaoAutorizado";

        /// <summary>
        /// Checks only the extension, not whether the file exists; null or empty gives false.
        /// </summary>
        public static bool IsBatch(string? path)
        {
            return !string.IsNullOrEmpty(path) && path!.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A ".tixbat" name does not end in ".tix", so a batch file is never accepted as a
        /// document.
        /// </summary>
        static bool IsTix(string path) => path.EndsWith(".tix", StringComparison.OrdinalIgnoreCase);

        // A batch file may come from anyone; its size is capped before it is read.

        public const long MaxFileBytes = 2 * 1024 * 1024;

        /// <summary>
        /// Guards AllowedFiles, KnownBatches and OpenedHashes; TrustedBatches has its own FileSync
        /// lock.
        /// </summary>
        static readonly object Sync = new();
        /// <summary>
        /// Full paths that ReadFile may serve; filled by Reply when allow is true, and by
        /// ChooseDocuments and ChooseRecords.
        /// </summary>
        static readonly HashSet<string> AllowedFiles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full paths of batches opened or saved here; Save overwrites these without asking, and
        /// KnownPath accepts only these.
        /// </summary>
        static readonly HashSet<string> KnownBatches = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Hash of the bytes last read or written for each known batch. Trust stores this hash, so
        /// if the file changed on disk meanwhile, the reopened content hashes differently and stays
        /// untrusted.
        /// </summary>
        readonly static Dictionary<string, string> OpenedHashes = new(StringComparer.OrdinalIgnoreCase);

        // SHA-256 hashes of the batch files this Windows account has trusted, newest first.
        public static class TrustedBatches
        {
            /// <summary>
            /// Add drops the oldest entries beyond this count, and Parse stops reading at it.
            /// </summary>
            public const int Max = 500;

            /// <summary>
            /// The list lives in the per-user settings folder and is read again on each Contains or
            /// Add.
            /// </summary>
            static string FilePath => Path.Combine(DesktopSettings.UserFolder, "lotes-deste-pc.json");

            /// <summary>
            /// Parse already lowercases entries; the ignore-case comparison also matches an
            /// uppercase hash.
            /// </summary>
            public static bool Contains(string hash)
            {
                lock (FileSync) return Read().Contains(hash, StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Read, change and write all happen under FileSync, so two Adds in this process cannot
            /// lose each other's entry.
            /// </summary>
            public static void Add(string hash)
            {
                lock (FileSync)
                {
                    var list = Read();
                    // Removing an existing copy keeps each hash once; trusting it again moves it
                    // to the front.
                    list.RemoveAll(h => string.Equals(h, hash, StringComparison.OrdinalIgnoreCase));
                    list.Insert(0, hash);
                    // For example, 501 entries remove the range from index 500, dropping only the
                    // oldest one.
                    if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
                    // A failed write is only logged, so that hash is not remembered and a later
                    // Contains still returns false.
                    try
                    {
                        Directory.CreateDirectory(DesktopSettings.UserFolder);
                        DocumentFiles.WriteAtomic(FilePath, new UTF8Encoding(false).GetBytes(Json.Serialize(new { lotes = list })));
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Log.Error("lotes", ex.Message); }
                }
            }

            readonly static object FileSync = new();

            /// <summary>
            /// Bad JSON yields an empty list, and malformed entries are skipped one by one, so a
            /// damaged file trusts nothing rather than failing.
            /// </summary>
            public static List<string> Parse(string? json)
            {
                var list = new List<string>();
                if (string.IsNullOrWhiteSpace(json)) return list;
                try
                {
                    // A string is also IEnumerable, so it is excluded explicitly; only a real
                    // array of values is walked.
                    if (Json.ParseObject(json).TryGetValue("lotes", out var v) && v is System.Collections.IEnumerable items && v is not string)
                        foreach (var item in items)
                        {
                            if (list.Count >= Max) break;
                            // Only 64 hex digits, the length of a SHA-256 hex string, are kept,
                            // lowercased to match what Hash produces.
                            if (item is string s && s.Length == 64 && s.All(Uri.IsHexDigit)) list.Add(s.ToLowerInvariant());
                        }
                }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { list.Clear(); }
                return list;
            }

            /// <summary>
            /// A missing or unreadable file reads as an empty list, so no batch is trusted.
            /// </summary>
            static List<string> Read()
            {
                try
                {
                    return Parse(File.Exists(FilePath) ? File.ReadAllText(FilePath) : null);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return new List<string>(); }
            }
        }

        /// <summary>
        /// Every rejection is an InvalidOperationException carrying a user-facing text, including
        /// JSON syntax errors rethrown from the parser.
        /// </summary>
        public static DocumentBatch Parse(string json)
        {
            Dictionary<string, object?> root;
            try { root = Json.ParseObject(json); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                throw new InvalidOperationException(Texts.DocBatchInvalid);
            }
            if (Json.GetString(root, "format") != Format)
                throw new InvalidOperationException(Texts.DocBatchInvalid);

            // Version must be an int of at least 1; a missing value or any other type is invalid.
            var version = root.TryGetValue("version", out var v) ? v : null;
            if (!(version is int n && n >= 1))
                throw new InvalidOperationException(Texts.DocBatchInvalid);
            // Checked after the validity test, so only a well-formed version above 1 gets the
            // "newer" message.
            if (n > Version)
                throw new InvalidOperationException(Texts.DocBatchNewer);

            // Documents must be a non-string enumerable; a string or a missing key rejects the
            // whole file.
            if (!root.TryGetValue("documents", out var value) || value is not System.Collections.IEnumerable entries || value is string)
                throw new InvalidOperationException(Texts.DocBatchInvalid);

            var lines = new List<BatchLine>();
            foreach (var item in entries)
            {
                // The count is checked before adding, so exactly 200 lines pass and the 201st
                // throws.
                if (lines.Count >= MaxLines)
                    throw new InvalidOperationException(Texts.DocBatchTooManyLines(MaxLines));
                lines.Add(ReadLine(item, lines.Count + 1));
            }

            // Print on open is true only for a literal boolean true; a missing value or any other
            // type gives false.
            return new DocumentBatch(
                root.TryGetValue("printOnOpen", out var l) && l is bool po && po,
                lines);
        }

        /// <summary>
        /// Shared by Parse and FromRequest, so file and client batches meet the same rules; any
        /// fault throws with the line number.
        /// </summary>
        static BatchLine ReadLine(object? item, int number)
        {
            var entry = item as IDictionary<string, object?>
                ?? throw new InvalidOperationException(Texts.DocBatchInvalidLine(number));
            // A document is required and must point to a ".tix" file.
            var document = ReadRef(entry.TryGetValue("document", out var d) ? d : null, IsTix)
                ?? throw new InvalidOperationException(Texts.DocBatchInvalidLine(number));
            // Records are optional, but a records value that is present and invalid fails the line
            // instead of being dropped.
            var records = entry.TryGetValue("records", out var r) && r != null
                ? ReadRef(r, path => CommandLine.RecordsKind(path) != null)
                    ?? throw new InvalidOperationException(Texts.DocBatchInvalidLine(number))
                : null;
            // A file can put anything in "printer"; only text is accepted.
            string? printer = null;
            // A null printer counts as absent; any non-string value fails the line.
            if (entry.TryGetValue("printer", out var p) && p != null)
            {
                if (p is not string printerName) throw new InvalidOperationException(Texts.DocBatchInvalidLine(number));
                // CleanPrinter can still return null when only spaces or control characters
                // remain.
                printer = CleanPrinter(printerName);
            }
            return new BatchLine(document, records, printer, Count(entry, "copies", number), Count(entry, "quantity", number));
        }

        /// <summary>
        /// An absent or null value means 1. Anything else must be an int from 1 to 999, so 0, 1000
        /// or a text "3" throw.
        /// </summary>
        static int Count(IDictionary<string, object?> entry, string key, int number)
        {
            if (!entry.TryGetValue(key, out var value) || value == null) return 1;
            if (value is int n && n >= 1 && n <= MaxCount) return n;
            throw new InvalidOperationException(Texts.DocBatchInvalidLine(number));
        }

        static string? CleanPrinter(string value)
        {
            // Control characters are stripped and the result is trimmed.
            var cleaned = new string((value ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            // An empty result means no printer rather than an error.
            if (cleaned.Length == 0) return null;
            // Too long a name rejects with the general invalid-batch text, not the per-line one.
            if (cleaned.Length > MaxPrinterLength) throw new InvalidOperationException(Texts.DocBatchInvalid);
            return cleaned;
        }

        /// <summary>
        /// Returns null for any malformed reference; callers turn that null into a line error.
        /// </summary>
        static BatchFileRef? ReadRef(object? value, Func<string, bool> hasExtension)
        {
            // The absolute path is required and must be rooted.
            if (value is not IDictionary<string, object?> entry
                || !entry.TryGetValue("path", out var path) || path is not string s
                || !ValidPath(s, hasExtension) || !Path.IsPathRooted(s)) return null;
            string? relative = null;
            // An empty relativePath counts as absent; a present one must be valid and not rooted,
            // or the whole reference is rejected.
            if (entry.TryGetValue("relativePath", out var rel) && rel is string r && r.Length > 0)
            {
                if (!ValidPath(r, hasExtension) || Path.IsPathRooted(r)) return null;
                relative = r;
            }
            return new BatchFileRef(s, relative);
        }

        /// <summary>
        /// Taking the extension test as a callback lets one check serve both documents and records
        /// files.
        /// </summary>
        static bool ValidPath(string path, Func<string, bool> hasExtension)
        {
            var length = path.Length;
            // Non-empty, at most 2000 characters, no invalid characters and the expected extension.
            return length > 0 && length <= DataSources.MaxPathLength && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 && hasExtension(path);
        }

        /// <summary>
        /// The batch path is used only to compute each reference's relative path.
        /// </summary>
        public static string Serialize(DocumentBatch batch, string batchPath)
        {
            return Json.Serialize(new Dictionary<string, object?>
            {
                ["format"] = Format,
                ["version"] = Version,
                ["printOnOpen"] = batch.PrintOnOpen,
                ["documents"] = batch.Lines.Select(l => new Dictionary<string, object?>
                {
                    ["document"] = Ref(l.Document),
                    ["records"] = Ref(l.Records),
                    ["printer"] = l.Printer,
                    ["copies"] = l.Copies,
                    ["quantity"] = l.Quantity,
                }).ToList(),
            });

            // The relative path is recomputed from the current location only when the file exists
            // and is local or allowed; otherwise the stored relative path is written back
            // unchanged, and network or device paths are not probed.
            Dictionary<string, object?>? Ref(BatchFileRef? f) => f == null ? null : new Dictionary<string, object?>
            {
                ["path"] = f.Path,
                ["relativePath"] = (!ExternalPaths.IsNetworkOrDevice(f.Path) || IsAllowed(f.Path)) && File.Exists(f.Path)
                    ? DataSources.Relative(batchPath, f.Path)
                    : f.RelativePath,
            };
        }

        /// <summary>
        /// Returns the first existing candidate that is local, inside the batch folder or allowed,
        /// or null if there is none.
        /// </summary>
        public static string? Locate(BatchFileRef file, string batchPath)
        {
            var folder = Path.GetDirectoryName(batchPath);
            return DataSources.Candidates(file.Path, file.RelativePath, batchPath)
                .Where(c => !ExternalPaths.IsNetworkOrDevice(c) || ExternalPaths.IsInside(c, folder!) || IsAllowed(c))
                .FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Stored as a full path so IsAllowed matches the same file written in another form.
        /// </summary>
        public static void Allow(string path)
        {
            lock (Sync) AllowedFiles.Add(Full(path));
        }

        public static bool IsAllowed(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            lock (Sync) return AllowedFiles.Contains(Full(path!));
        }

        // Whether a batch path was opened or saved by this window.
        public static bool IsKnown(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !IsBatch(path)) return false;
            lock (Sync) return KnownBatches.Contains(Full(path));
        }

        /// <summary>
        /// Returns the full form of a known batch path, and otherwise throws with NotAllowedCode
        /// and just the file name.
        /// </summary>
        public static string KnownPath(string path)
        {
            if (!IsKnown(path))
                throw new RequestException(Texts.DocBatchFileNotAllowed(Path.GetFileName(path ?? "")), NotAllowedCode);
            return Full(path);
        }

        /// <summary>
        /// Afterwards ReadFile refuses every file, KnownPath rejects every batch and Save asks for
        /// a location again.
        /// </summary>
        internal static void Forget()
        {
            lock (Sync)
            {
                AllowedFiles.Clear();
                OpenedHashes.Clear();
                KnownBatches.Clear();
            }
        }

        /// <summary>
        /// A malformed path falls back to the given text, so later lookups compare the raw string.
        /// </summary>
        static string Full(string path) { try { return Path.GetFullPath(path); } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { return path; } }

        // Opens a batch file: parses it (an invalid file is rejected here), remembers its path,
        // and reports what each line refers to.
        public static Dictionary<string, object?> Open(string path, bool commandLine = false, WatchedFolder? watch = null)
        {
            // Normalized first, so the extension check and the recorded path both use the full
            // form.
            var full = Full(path);
            if (!IsBatch(full)) throw EditorBridge.FileTypeNotAllowed();
            byte[] bytes;
            string text;
            try
            {
                // The size is checked before reading. This InvalidOperationException is not caught
                // by the I/O filter below, so it passes out unchanged.
                if (new FileInfo(full).Length > MaxFileBytes) throw new InvalidOperationException(Texts.FileTooLarge);
                bytes = File.ReadAllBytes(full);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new InvalidOperationException(Texts.DataSourceUnreadable(Path.GetFileName(full), ex.Message));
            }
            // The third argument lets a byte order mark pick the encoding, with UTF-8 as the
            // default.
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true))
            {
                text = reader.ReadToEnd();   // a byte order mark, if any, decides the encoding
            }
            // Parsed before anything is recorded, so an invalid file never becomes known.
            var batch = Parse(text);
            // The hash covers the raw bytes, not the decoded text, matching what Saved hashes
            // after writing.
            var hash = Hash(bytes);
            // A watched-folder batch is never trusted. A command-line open is trusted, and any
            // other needs its hash in the trusted list.
            var trusted = watch == null && (commandLine || TrustedBatches.Contains(hash));
            // With allow true, the files Reply finds in permitted places become readable by
            // ReadFile.
            var reply = Reply(batch, full, true, trusted, watch);
            // Recorded only after Reply succeeds; a watched batch pointing outside throws there
            // and stays unknown.
            lock (Sync)
            {
                KnownBatches.Add(full);
                OpenedHashes[full] = hash;
            }
            return reply;
        }

        // Marks an opened batch as trusted by this account and opens it again.
        public static Dictionary<string, object?> Trust(string path)
        {
            // Throws unless this window opened or saved the path.
            var full = KnownPath(path);
            string? hash;
            lock (Sync) OpenedHashes.TryGetValue(full, out hash);
            // When no hash was recorded, the batch is just reopened without being trusted.
            if (hash != null) TrustedBatches.Add(hash);
            // Reopened with no command-line flag or watch, so trust now rests only on the hash
            // just added.
            return Open(full);
        }

        // Reports each line of a batch with the files it resolves to. A batch from a watched
        // folder that points outside what the folder allows is rejected.
        public static Dictionary<string, object?> Reply(DocumentBatch batch, string batchPath, bool allow, bool trusted = true, WatchedFolder? watch = null)
        {
            var folder = Path.GetDirectoryName(batchPath);
            // Filled as a side effect of Ref inside the Select; the ToList runs every Ref before
            // the check below reads this list.
            var outsideNames = new List<string>();
            // Names of the files the batch points to outside the places it may reach.

            var lines = batch.Lines.Select(l => new Dictionary<string, object?>
            {
                ["document"] = Ref(l.Document),
                ["records"] = Ref(l.Records),
                ["printer"] = l.Printer,
                ["copies"] = l.Copies,
                ["quantity"] = l.Quantity,
            }).ToList();
            // Only a watched-folder batch throws; any other batch reports "outside" on each line
            // instead.
            if (watch != null && outsideNames.Count > 0)
                throw new InvalidOperationException(Texts.WatchBatchOutside(string.Join(", ", outsideNames.Distinct(StringComparer.OrdinalIgnoreCase))));
            return new Dictionary<string, object?>
            {
                ["path"] = batchPath,
                ["name"] = Path.GetFileName(batchPath),
                ["trusted"] = trusted,
                ["printOnOpen"] = batch.PrintOnOpen,
                ["lines"] = lines,
            };

            // Returns null for an absent reference; otherwise it reports the stored paths, the
            // file found, the name to show and the outside flag.
            Dictionary<string, object?>? Ref(BatchFileRef? f)
            {
                if (f == null) return null;
                var candidates = DataSources.Candidates(f.Path, f.RelativePath, batchPath);
                // A watched-folder batch reaches only what the watched folder allows; any other batch
                // reaches its own folder and allowed files, or everything when trusted.
                var found = candidates
                    .Where(c => watch != null ? FolderWatcher.Allows(watch, c) : trusted || ExternalPaths.IsInside(c, folder!) || IsAllowed(c))
                    .FirstOrDefault(File.Exists);
                var outside = false;
                // A line is outside only when no permitted file exists and some candidate is not
                // permitted; if every candidate is permitted, the file is simply missing and
                // outside stays false.
                if (found == null && candidates.Any(c => watch != null ? !FolderWatcher.Allows(watch, c) : !(trusted || ExternalPaths.IsInside(c, folder!) || IsAllowed(c))))
                {
                    outside = true;
                    // The message names the file, not its path; network and device paths are not probed.
                    if (watch == null)
                        found = candidates.Where(c => !(trusted || ExternalPaths.IsInside(c, folder!) || IsAllowed(c)) && !ExternalPaths.IsNetworkOrDevice(c)).FirstOrDefault(File.Exists);
                    // For a watched batch, found stays null here, so the name comes from the
                    // stored path.
                    outsideNames.Add(Path.GetFileName(found ?? f.Path));
                }
                // Files found in permitted places are allowed for the client's later reads.
                if (found != null && allow && !outside) Allow(found);
                // A file found outside is reported but never allowed, so ReadFile still refuses
                // it.
                return new Dictionary<string, object?>
                {
                    ["path"] = f.Path,
                    ["relativePath"] = f.RelativePath,
                    ["found"] = found,
                    ["name"] = Path.GetFileName(found ?? f.Path),
                    ["outside"] = outside,
                };
            }
        }

        // Reads a batch coming from the client (save/save as/print): validates it like a
        // read batch, with "printer" sanitized like on read.
        public static DocumentBatch FromRequest(Dictionary<string, object?> message)
        {
            // Client messages carry "lines" where files carry "documents"; version and format are
            // not checked here.
            if (!message.TryGetValue("lines", out var value) || value is not System.Collections.IEnumerable entries || value is string)
                throw new InvalidOperationException(Texts.DocBatchInvalid);
            var lines = new List<BatchLine>();
            foreach (var item in entries)
            {
                if (lines.Count >= MaxLines)
                    throw new InvalidOperationException(Texts.DocBatchTooManyLines(MaxLines));
                lines.Add(ReadLine(item, lines.Count + 1));
            }
            // Print on open comes from the message through Json.GetBool rather than the
            // literal-true test Parse uses.
            return new DocumentBatch(Json.GetBool(message, "printOnOpen"), lines);
        }

        // Writes the current set of lines as a batch: chooses where (or keeps the file that
        // was opened), saves atomically and remembers it. Returns the open report.
        public static Dictionary<string, object?>? Save(Window owner, DocumentBatch batch, string? path, bool saveAs, string? near)
        {
            string? target = null;
            // Without save-as, only a batch this window already knows is overwritten silently; any
            // other path goes through the dialog.
            if (!saveAs && path != null && IsBatch(path))
                lock (Sync)
                    if (KnownBatches.Contains(Full(path))) target = Full(path);
            // The dialog starts near the given path, or near the hint when there is no path.
            target ??= ChooseToSave(owner, path ?? near);
            // A cancelled dialog returns null and writes nothing.
            if (target == null) return null;
            // Serializing against the target makes relative paths point from where the file will
            // actually sit.
            var bytes = new UTF8Encoding(false).GetBytes(Serialize(batch, target));
            try
            {
                DocumentFiles.WriteAtomic(target, bytes);
            }
            catch (IOException ex)
            {
                // Only IOException is wrapped with the folder name; other failures propagate as
                // they are.
                throw new InvalidOperationException(Texts.SaveFolderUnavailable(Path.GetDirectoryName(target)!, ex.Message.TrimEnd('.')));
            }
            // Recorded and trusted only after the write succeeded.
            Saved(target, bytes);
            // With allow false, saving does not add any file to the allowed set.
            return Reply(batch, target, false);
        }

        // Writes the batch to a given path without asking where, and returns the open report.
        internal static Dictionary<string, object?> SaveAt(DocumentBatch batch, string target)
        {
            // Unlike Save, this neither checks the extension nor wraps write errors.
            var full = Full(target);
            var bytes = new UTF8Encoding(false).GetBytes(Serialize(batch, full));
            DocumentFiles.WriteAtomic(full, bytes);
            Saved(full, bytes);
            return Reply(batch, full, false);
        }

        // A file written here is remembered and trusted, so reopening it is not treated as
        // coming from outside.
        static void Saved(string target, byte[] bytes)
        {
            // The bytes written are trusted, so reopening the same file content is not treated as
            // foreign.
            var hash = Hash(bytes);
            TrustedBatches.Add(hash);
            lock (Sync) { KnownBatches.Add(target); OpenedHashes[target] = hash; }
        }

        /// <summary>
        /// Gives 64 lowercase hex characters, the form TrustedBatches.Parse keeps.
        /// </summary>
        public static string Hash(byte[] bytes)
        {
            using SHA256 sha = SHA256.Create();
            return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        static void Near(FileDialog dialog, string? near, string? userFolder)
        {
            // LocalHint gets a predicate that accepts allowed or known paths; an empty result
            // falls back to the user folder.
            near = ExternalPaths.LocalHint(near, p => IsAllowed(p) || IsKnown(p));
            if (string.IsNullOrWhiteSpace(near))
            {
                // Without a usable hint, start in the user's folder of that kind, if any.
                if (userFolder != null && UserFolders.Ensure(userFolder) is string started)
                    dialog.InitialDirectory = started;
                return;
            }
            try
            {
                var full = Path.GetFullPath(near);
                // The hint may name a folder or a file; for a file, its folder is the start.
                var folder = Directory.Exists(full) ? full : Path.GetDirectoryName(full);
                while (folder != null && !Directory.Exists(folder)) folder = Path.GetDirectoryName(folder);
                if (folder != null) dialog.InitialDirectory = folder;
                // The file name is prefilled only when the hint is not itself a folder.
                if (!Directory.Exists(full)) dialog.FileName = Path.GetFileName(full);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException || ex is System.Security.SecurityException) { }
        }

        public static string? ChooseToOpen(Window? owner)
        {
            var dialog = new OpenFileDialog
            {
                Title = Texts.DocBatchOpenTitle,
                Filter = Texts.DocBatchFilter,
                Multiselect = false,
                CheckFileExists = true,
            };
            Near(dialog, null, UserFolders.Batches);
            var chosen = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
            // A non-batch file chosen despite the filter is treated as a cancel.
            return chosen == true && IsBatch(dialog.FileName) ? dialog.FileName : null;
        }

        static string? ChooseToSave(Window? owner, string? near)
        {
            var dialog = new SaveFileDialog
            {
                Title = Texts.DocBatchSaveTitle,
                Filter = Texts.DocBatchFilter,
                DefaultExt = Extension,
                AddExtension = true,
                OverwritePrompt = true,
                FileName = Texts.DocBatchDefaultName + Extension,
            };
            Near(dialog, near, UserFolders.Batches);
            // The default name is given the batch extension before the dialog opens.
            if (!IsBatch(dialog.FileName)) dialog.FileName = Path.GetFileNameWithoutExtension(dialog.FileName) + Extension;
            var chosen = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
            // A name typed without the extension gets it appended, and the result is a full path.
            return chosen == true ? Full(IsBatch(dialog.FileName) ? dialog.FileName : dialog.FileName + Extension) : null;
        }

        public static List<string> ChooseDocuments(Window? owner, string? near)
        {
            var dialog = new OpenFileDialog
            {
                Title = Texts.DocBatchDocumentsTitle,
                Filter = Texts.DocBatchDocumentsFilter,
                Multiselect = true,
                CheckFileExists = true,
            };
            Near(dialog, near, UserFolders.Labels);
            var chosen = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
            if (chosen != true) return new List<string>();
            // Names that are not ".tix" are dropped, at most 200 are kept, and each is made a full
            // path.
            var list = dialog.FileNames.Where(IsTix).Take(MaxLines).Select(Full).ToList();
            // Documents picked by the user may be read while the batch is open.
            list.ForEach(Allow);
            return list;
        }

        public static string? ChooseRecords(Window? owner, string? near)
        {
            var dialog = new OpenFileDialog
            {
                Title = Texts.DocBatchRecordsTitle,
                Filter = Texts.DocBatchRecordsFilter,
                Multiselect = false,
                CheckFileExists = true,
            };
            // Records files have no user folder of their own, so without a hint the dialog keeps
            // its default folder.
            Near(dialog, near, null);
            var chosen = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
            // A file of unrecognized records kind counts as a cancel.
            if (chosen != true || CommandLine.RecordsKind(dialog.FileName) == null) return null;
            // A records file picked by the user may be read while the batch is open.
            var picked = Full(dialog.FileName);
            Allow(picked);
            return picked;
        }

        // Reads a document or records file named by the client while a batch is open:
        // only for a path this window listed (the batch, or a dialog of its own).
        public static object ReadFile(string path, string kind)
        {
            // A relative path is refused before Full, so it is never resolved against the current
            // directory.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                throw new InvalidOperationException(Texts.DocBatchInvalid);
            var full = Full(path);
            var name = Path.GetFileName(full);
            var isDocument = kind == "document";
            // Kind must be exactly "document" with a ".tix" file, or "records" with a recognized
            // records kind.
            if (isDocument ? !IsTix(full) : (kind != "records" || CommandLine.RecordsKind(full) == null))
                throw EditorBridge.FileTypeNotAllowed();
            // Permission is checked before existence, so a refused path reveals nothing about
            // whether the file exists.
            if (!IsAllowed(full))
                throw new RequestException(Texts.DocBatchFileNotAllowed(name), NotAllowedCode);
            if (!File.Exists(full))
                throw new RequestException(Texts.DocBatchFileMissing(name), MissingCode);
            try
            {
                // Only I/O and access errors are rewrapped with the file name; parse errors from
                // the readers pass through.
                return isDocument ? DocumentFiles.ReadInfo(full) : CommandLine.ReadRecords(full);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new InvalidOperationException(Texts.DataSourceUnreadable(name, ex.Message));
            }
        }
    }

    /// <summary>
    /// Holds what was found on disk at save time: whether the file was deleted, and its last write
    /// time and size when these are known.
    /// </summary>
    public sealed class FileConflict
    {
        public FileConflict(bool deleted, DateTime? modifiedUtc, long? size)
        {
            Deleted = deleted;
            ModifiedUtc = modifiedUtc;
            Size = size;
        }

        public bool Deleted { get; }
        public DateTime? ModifiedUtc { get; }
        public long? Size { get; }
    }

    // Outcome of writing a model: the stamp the client carries for the next save, and the
    // conflict if the file had moved on.
    public sealed class SaveResult
    {
        /// <summary>
        /// Any part may be null; a non-null conflict means the write met a file that had changed.
        /// </summary>
        public SaveResult(string? path, string? stamp, FileConflict? conflict)
        {
            Path = path;
            Stamp = stamp;
            Conflict = conflict;
        }

        public string? Path { get; }
        public string? Stamp { get; }
        public FileConflict? Conflict { get; }
    }
}
