using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Fenvaza.Desktop;

/// <summary>
/// A report the page hands over to be saved (<c>saveFile</c>): its kind, a file name to
/// suggest and the base64 content, each checked before any dialog opens.
/// </summary>
public static class ExportFiles
{
    /// <summary>The kind named by the page, with the texts of the current language.</summary>
    static ExportKind Kind(string? name) => name switch
    {
        "pdf" => new ExportKind("pdf", ".pdf", Texts.PdfFilter, Texts.ExportPdfTitle, IsPdf, Texts.NotPdf),
        "csv" => new ExportKind("csv", ".csv", Texts.CsvFilter, Texts.ExportCsvTitle, IsText, Texts.NotCsv),
        "zpl" => new ExportKind("zpl", ".zpl", Texts.ZplFilter, Texts.ExportZplTitle, IsZpl, Texts.NotZpl),
        _ => throw EditorBridge.FileTypeNotAllowed(),
    };

    /// <summary>
    /// Checks run in a fixed order: the kind, then the size estimate, then decoding, then the exact
    /// size, then the content. An unknown kind fails before the payload is touched.
    /// </summary>
    public static ExportFile Parse(Dictionary<string, object?> message, long maxBytes)
    {
        var kind = Kind(Json.GetString(message, "kind"));
        var data = Json.GetString(message, "data");
        if (string.IsNullOrEmpty(data)) throw new InvalidOperationException(Texts.ContentMissing);
        // The size is known before decoding: an oversized payload is never decoded.
        if (data!.Length / 4L * 3L > maxBytes + 2) throw new InvalidOperationException(Texts.FileTooLarge);
        byte[] content;
        try { content = Convert.FromBase64String(data); }
        catch (FormatException) { throw new InvalidOperationException(Texts.ContentInvalid); }
        // Base64 made only of whitespace decodes to no bytes, so emptiness is checked again after
        // decoding.
        if (content.Length == 0) throw new InvalidOperationException(Texts.ContentMissing);
        // The estimate before decoding counts padding as bytes and allows two extra, so the exact
        // limit is only enforced here. For example, with a limit of 1,000 bytes, 1,336 characters
        // estimate 1,002 and pass, and the decoded length then decides.
        if (content.Length > maxBytes) throw new InvalidOperationException(Texts.FileTooLarge);
        if (!kind.Accepts(content)) throw new InvalidOperationException(kind.NotAccepted);
        // A missing or empty name becomes the default name before the kind's extension is added.
        return new ExportFile(WithExtension(CleanName(Json.GetString(message, "name")), kind.Extension), content, kind);
    }

    /// <summary>The path with the extension, added when it does not already end in it.</summary>
    public static string WithExtension(string path, string extension)
        => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? path : path + extension;

    /// <summary>A PDF starts with its header, <c>%PDF-</c>.</summary>
    public static bool IsPdf(byte[] bytes)
        => bytes.Length >= 5 && bytes[0] == '%' && bytes[1] == 'P' && bytes[2] == 'D' && bytes[3] == 'F' && bytes[4] == '-';

    // A file name only: the page never chooses the folder, and what Windows refuses in a
    // name becomes an underscore.
    static string CleanName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var last = (name ?? "").Split('\\', '/').Last();
        // Trailing spaces and dots are removed because Windows drops them from file names.
        var clean = new string(last.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // The cut can leave a space at the end, so the name is trimmed again.
        if (clean.Length > 120) clean = clean.Substring(0, 120).Trim();
        return clean.Length == 0 ? "Fenvaza" : clean;
    }

    // CSV is text: UTF-8 that decodes without a fault and holds no NUL.
    static bool IsText(byte[] bytes)
    {
        try
        {
            // With throwOnInvalidBytes set, malformed UTF-8 throws an ArgumentException instead of
            // becoming replacement characters.
            return new UTF8Encoding(false, true).GetString(bytes).IndexOf('\0') < 0;
        }
        catch (ArgumentException) { return false; }
    }

    // ZPL is text with at least one label format (^XA).
    static bool IsZpl(byte[] bytes)
        => Array.IndexOf(bytes, (byte)0) < 0
           && Encoding.ASCII.GetString(bytes).IndexOf("^XA", StringComparison.OrdinalIgnoreCase) >= 0;
}
