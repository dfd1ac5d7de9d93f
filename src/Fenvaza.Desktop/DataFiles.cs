using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Fenvaza.Desktop
{
    public sealed record DataKind(string Name, string Title, string Filter);

    /// <summary>
    /// A data file the editor imports into a document: chosen in a dialog and read whole, as base64,
    /// up to a size limit.
    /// </summary>
    public static class DataFiles
    {
        /// <summary>
        /// Only "csv" is known; any other name throws.
        /// </summary>
        public static DataKind Kind(string name) => name switch
        {
            "csv" => new DataKind("csv", Texts.ImportDataTitle, Texts.CsvImportFilter),
            _ => throw EditorBridge.FileTypeNotAllowed()
        };

        public static string? Choose(System.Windows.Window owner, DataKind kind)
        {
            var dialog = new OpenFileDialog
            {
                Title = kind.Title,
                Filter = kind.Filter,
                Multiselect = false,
                CheckFileExists = true
            };
            // ShowDialog returns bool?, so cancelling or closing the dialog yields null rather
            // than a path.
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        }

        /// 64 MiB, the same limit as <see cref="DataSources.Read"/>.
        public const long MaxBytes = 64L * 1024 * 1024;

        public static Dictionary<string, object?> Read(string path, long maxBytes = MaxBytes)
        {
            var info = new FileInfo(path);
            // Checked before the whole file is read; a file of exactly maxBytes passes. Base64
            // adds a third, so 64 MiB becomes about 85 MiB of text.
            if (info.Length > maxBytes) { throw new InvalidOperationException(Texts.FileTooLarge); }
            return new Dictionary<string, object?>
            {
                ["name"] = info.Name,
                ["data"] = Convert.ToBase64String(File.ReadAllBytes(path))
            };
        }
    }
}
