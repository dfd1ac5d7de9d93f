using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Fenvaza.Desktop
{
    /// <summary>
    /// External CSV or Excel files as a data source, with an optional sheet. The extension decides the
    /// kind and a size limit binds. Only paths the user chose on this computer are read (see
    /// <see cref="Candidates"/> and <see cref="Known"/>).
    /// </summary>
    public static class DataSources
    {
        /// <summary>Same limit as a document's import, DataFiles.MaxBytes.</summary>
        public const long MaxBytes = DataFiles.MaxBytes;

        /// <summary>The most paths remembered.</summary>
        public const int MaxKnown = 500;

        /// <summary>The longest path kept.</summary>
        public const int MaxPathLength = 2000;

        /// <summary>Rows and columns read from a sheet.</summary>
        public const int MaxRows = 10002, MaxColumns = 201;

        /// <summary>
        /// These codes go to the page with a refusal, so it can tell a missing file from a path
        /// that is not in the register.
        /// </summary>
        public const string MissingCode = "origemNaoEncontrada", NotAuthorizedCode = "origemNaoAutorizada";

        private static string FilePath => Path.Combine(DesktopSettings.UserFolder, "origens.json");

        /// <summary>Register of the paths the user chose, most recent first.</summary>
        private static List<string>? _known;

        /// <summary>
        /// The register is loaded from disk only once, on first use; a change another process makes
        /// to the file later is not seen.
        /// </summary>
        private static List<string> Known => _known ??= Parse(ReadFile());

        /// <summary>CSV or Excel workbooks; the extension decides.</summary>
        public static string Kind(string path) =>
            Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".csv" or ".txt" => "csv",
                ".xlsx" or ".xlsm" => "excel",
                _ => throw EditorBridge.FileTypeNotAllowed()
            };

        /// <summary>
        /// The browse dialog for an external source file. <paramref name="near"/>, when given, opens where
        /// that file lives.
        /// </summary>
        public static string? Choose(System.Windows.Window owner, string? near)
        {
            var dialog = new OpenFileDialog
            {
                Title = Texts.DataSourceTitle,
                Filter = Texts.DataSourceFilter,
                Multiselect = false,
                CheckFileExists = true
            };
            near = ExternalPaths.LocalHint(near, IsKnown);
            if (!string.IsNullOrWhiteSpace(near))
            {
                try
                {
                    string full = Path.GetFullPath(near);
                    // The hint may be a folder or a file. A folder opens as it is; a file opens in
                    // its folder with its name filled in.
                    string? folder = Directory.Exists(full) ? full : Path.GetDirectoryName(full);
                    if (folder is not null && Directory.Exists(folder)) { dialog.InitialDirectory = folder; }
                    if (!Directory.Exists(full)) { dialog.FileName = Path.GetFileName(full); }
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { // the dialog opens at its default folder
                }
            }
            if (dialog.ShowDialog(owner) != true) { return null; }
            // The filter can be bypassed by typing a name, so the extension is checked again here;
            // Kind throws for any other type and its result is not needed.
            Kind(dialog.FileName);
            return dialog.FileName;
        }

        /// <summary>Remembers a path the user opened; the most recent first, at most 500.</summary>
        public static void Remember(string path)
        {
            // The path is stored in full form because IsKnown compares full paths.
            string full = Path.GetFullPath(path);
            List<string> known = Known;
            // The path is moved to the front if already present, compared without case, and the
            // list is then cut to 500.
            known.RemoveAll(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
            known.Insert(0, full);
            if (known.Count > MaxKnown) { known.RemoveRange(MaxKnown, known.Count - MaxKnown); }
            try
            {
                Directory.CreateDirectory(DesktopSettings.UserFolder);
                // The in-memory list has already changed, so even if this write fails the path
                // stays known for the rest of the session.
                File.WriteAllText(FilePath, Json.Serialize(new { origens = known }), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { // without the register the path is asked for again
            }
        }

        public static bool IsKnown(string path) => IsKnown(path, Known);

        /// <summary>Compares full paths without case.</summary>
        public static bool IsKnown(string path, IEnumerable<string> known)
        {
            try { string full = Path.GetFullPath(path); return known.Any(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { return false; }
        }

        /// <summary>
        /// The paths in the register: at most 500 rooted paths, each once; anything else is dropped.
        /// </summary>
        public static List<string> Parse(string? json)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(json)) { return result; }
            try
            {
                // "origens" must be a list. A string is excluded because it is also IEnumerable
                // (of its characters).
                if (Json.ParseObject(json).TryGetValue("origens", out object? list) && list is System.Collections.IEnumerable items and not string)
                {
                    foreach (object? item in items)
                    {
                        if (result.Count >= MaxKnown) { break; }
                        // The first occurrence wins, matching the register's most-recent-first
                        // order. Relative paths, paths over 2000 characters and later duplicates
                        // are dropped.
                        if (item is string path && path.Length <= MaxPathLength && Path.IsPathRooted(path) && !result.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase))) { result.Add(path); }
                    }
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { result.Clear(); }
            return result;
        }

        /// <summary>
        /// Where a source file may live, most likely first: the path relative to the document, then the
        /// absolute path the reference carried. Neither is believed (<see cref="Known"/> decides).
        /// </summary>
        public static List<string> Candidates(string path, string? relativePath, string? documentPath)
        {
            var result = new List<string>();
            void add(Func<string> make)
            {
                try
                {
                    // The path is built inside the try, so a Combine or GetFullPath that throws
                    // only drops this candidate.
                    string full = Path.GetFullPath(make());
                    if (full.Length <= MaxPathLength && !result.Any(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase))) { result.Add(full); }
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { // a suggestion that is not even a path is skipped
                }
            }
            // A relative path is only resolved against a rooted document path, and only when it is
            // not itself rooted.
            if (!string.IsNullOrWhiteSpace(relativePath) && !string.IsNullOrWhiteSpace(documentPath) && Path.IsPathRooted(documentPath) && !Path.IsPathRooted(relativePath)) { add(() => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(documentPath))!, relativePath)); }
            if (!string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path)) { add(() => path); }
            return result;
        }

        /// <summary>
        /// The file behind an external source reference: only known candidates are checked for existence;
        /// the result also says whether any candidate was known.
        /// </summary>
        public static (string? Path, bool Known) Find(IEnumerable<string> candidates, Func<string, bool> isKnown, Func<string, bool> exists)
        {
            // Existence is checked only for known candidates, in order, so an unknown path is
            // never touched on disk.
            var known = candidates.Where(isKnown).ToList();
            // The flag is true when any candidate was known, even if none of them exists.
            return (known.FirstOrDefault(exists), known.Count > 0);
        }

        /// <summary>
        /// The path of a source file relative to the document's folder: ".." back to the common part, then
        /// the rest. Null when the two lie on different roots.
        /// </summary>
        public static string? Relative(string? documentPath, string path)
        {
            if (string.IsNullOrWhiteSpace(documentPath)) { return null; }
            try
            {
                string? folder = Path.GetDirectoryName(Path.GetFullPath(documentPath));
                string full = Path.GetFullPath(path);
                string? root = folder is null ? null : Path.GetPathRoot(folder);
                if (folder is null || root is null || !string.Equals(root, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)) { return null; }
                // Both paths are split on backslashes after the shared root. For example, document
                // C:\a\b\doc with file C:\a\c\d.csv gives [a,b] and [a,c,d.csv]. One part is
                // common, so the result is ..\c\d.csv.
                string[] common = folder.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries), target = full.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                int n = 0;
                while (n < common.Length && n < target.Length && string.Equals(common[n], target[n], StringComparison.OrdinalIgnoreCase)) { n++; }
                string relative = string.Join("\\", Enumerable.Repeat("..", common.Length - n).Concat(target.Skip(n)));
                // An empty result means the file path is the document's own folder.
                return relative.Length == 0 || relative.Length > MaxPathLength ? null : relative;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { return null; }
        }

        /// <summary>
        /// The data an external file gives: the whole base64 body of a CSV, or the workbook's sheet names
        /// and one sheet read up to <see cref="MaxRows"/> rows and <see cref="MaxColumns"/> columns.
        /// </summary>
        public static Dictionary<string, object?> Read(string path, string? documentPath, string? sheet, CultureInfo culture, long maxBytes = MaxBytes)
        {
            string kind = Kind(path);
            var info = new FileInfo(path);
            // "path" is the full name, not the path as given.
            string name = info.Name;
            var result = new Dictionary<string, object?>
            {
                ["name"] = name,
                ["path"] = info.FullName,
                ["relativePath"] = Relative(documentPath, info.FullName),
                ["kind"] = kind
            };
            try
            {
                // The size check uses the length on disk before the file is opened; maxBytes can
                // lower the limit for one call.
                if (info.Length > maxBytes) { throw new InvalidOperationException(Texts.FileTooLarge); }
                // Sharing for write and delete lets a file that is open in another program, or
                // being saved, still be read.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (kind == "csv")
                    {
                        // The buffer is sized at open. If the file shrinks the loop stops early
                        // and only the bytes read are encoded; bytes added after open are not
                        // read.
                        var bytes = new byte[stream.Length];
                        int read = 0;
                        while (read < bytes.Length)
                        {
                            int n = stream.Read(bytes, read, bytes.Length - read);
                            if (n == 0) { break; }
                            read += n;
                        }
                        result["data"] = Convert.ToBase64String(bytes, 0, read);
                        result["sheets"] = new List<string>();
                        result["sheet"] = null;
                        return result;
                    }
                    XlsxReader.Sheet found = XlsxReader.Read(stream, sheet, culture, MaxRows, MaxColumns);
                    result["sheets"] = found.Names;
                    result["sheet"] = found.Name;
                    result["rows"] = found.Rows;
                }
            }
            catch (XlsxException ex) { throw new InvalidOperationException(ex.Message); }
            catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException) { throw new InvalidOperationException(Texts.ExcelInvalid); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new InvalidOperationException(Texts.DataSourceUnreadable(name, ex.Message)); }
            return result;
        }

        private static string? ReadFile()
        {
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
    }
}
