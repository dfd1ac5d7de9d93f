using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace Fenvaza.Desktop;

/// <summary>
/// Reads an .xlsx workbook from the zip of parts inside. Part size, shared strings and cell
/// text are capped, so a small crafted file cannot claim an outsized workbook. Number formats
/// are read only from styles.xml. Formulas and charts are never read at all.
/// </summary>
public static class XlsxReader
{
    public const long MaxPartChars = 134_217_728; // 256 MiB of UTF-16, per decompressed part
    public const long MaxCellChars = 33_554_432;  // 64 MiB of UTF-16, across one sheet's cells
    public const int MaxSharedStrings = 5_000_000;
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public sealed record Sheet(string Name, List<string> Names, List<List<string>> Rows);

    private sealed record SheetInfo(string Name, string Part, bool Hidden);

    private sealed record Book(List<SheetInfo> Sheets, bool Date1904);

    /// <summary>
    /// The cell texts of one sheet, regularised into a grid: every row the same length
    /// as the sheet's width, header included. Empty cells read as an empty string, and
    /// the serial they sit over is already rendered with the workbook's own number
    /// format, so dates arrive as the dates the file shows.
    /// </summary>
    public static Sheet Read(Stream file, string? sheet, System.Globalization.CultureInfo culture, int maxRows, int maxColumns)
    {
        using var zip = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: true);
        var book = Workbook(zip);
        // With no name given, the first visible sheet is used, or the first sheet if all are
        // hidden. With a name, an exact match wins over a case-insensitive one.
        var chosen = sheet == null
            ? book.Sheets.FirstOrDefault(s => !s.Hidden) ?? book.Sheets.FirstOrDefault()
            : book.Sheets.FirstOrDefault(s => s.Name == sheet)
              ?? book.Sheets.FirstOrDefault(s => string.Equals(s.Name, sheet, StringComparison.OrdinalIgnoreCase));
        if (chosen == null) throw new XlsxException(Texts.ExcelSheetMissing(sheet ?? ""));

        // Shared strings and styles are read in full before the sheet, because cells only hold
        // indexes into them.
        var strings = SharedStrings(zip);
        var styles = Styles(zip);
        var entry = zip.GetEntry(chosen.Part) ?? throw new XlsxException(Texts.ExcelSheetMissing(chosen.Name));
        var format = new CellFormat(culture, book.Date1904);
        return new Sheet(chosen.Name, book.Sheets.Select(s => s.Name).ToList(),
            ReadSheet(entry, strings, styles, format, maxRows, maxColumns));
    }

    private static Book Workbook(ZipArchive zip)
    {
        var rels = Relationships(zip, "xl/_rels/workbook.xml.rels", "xl/");
        var part = zip.GetEntry("xl/workbook.xml") ?? throw new XlsxException(Texts.ExcelInvalid);
        var sheets = new List<SheetInfo>();
        bool date1904 = false;
        using (var reader = Open(part))
        {
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element || reader.NamespaceURI != Main) continue;
                // Only "1" or "true" switch on the 1904 date system. Any other value leaves the
                // 1900 system.
                if (reader.LocalName == "workbookPr") date1904 = IsTrue(reader.GetAttribute("date1904"));
                else if (reader.LocalName == "sheet")
                {
                    var name = reader.GetAttribute("name");
                    var id = reader.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                    // A sheet without a name, without an r:id, or without a matching relationship
                    // is dropped. If every sheet is dropped, the workbook is refused below.
                    if (name == null || id == null || !rels.TryGetValue(id, out var target)) continue;
                    var state = reader.GetAttribute("state");
                    // veryHidden counts as hidden, so it is passed over when no name is given.
                    sheets.Add(new SheetInfo(name, target, state is "hidden" or "veryHidden"));
                }
            }
        }
        if (sheets.Count == 0) throw new XlsxException(Texts.ExcelInvalid);
        return new Book(sheets, date1904);
    }

    /// <summary>
    /// Relationship targets by id. An absolute Target ("/xl/…") names a package part and is
    /// taken without its leading slash; a relative one is read from the given folder.
    /// </summary>
    private static Dictionary<string, string> Relationships(ZipArchive zip, string part, string folder)
    {
        var rels = new Dictionary<string, string>(StringComparer.Ordinal);
        var entry = zip.GetEntry(part);
        if (entry == null) return rels;
        using var reader = Open(entry);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "Relationship") continue;
            var id = reader.GetAttribute("Id");
            var target = reader.GetAttribute("Target");
            if (id == null || target == null) continue;
            // "/xl/worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
            // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml". For a repeated Id, the
            // later one wins.
            rels[id] = target.StartsWith("/", StringComparison.Ordinal) ? target.Substring(1) : folder + target;
        }
        return rels;
    }

    private static List<string> SharedStrings(ZipArchive zip)
    {
        var strings = new List<string>();
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        if (entry == null) return strings;
        using var reader = Open(entry);
        long chars = 0;
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "si" || reader.NamespaceURI != Main) continue;
            // The count is checked before adding, so at most MaxSharedStrings strings are kept.
            if (strings.Count >= MaxSharedStrings) throw new XlsxException(Texts.DataSourceTooLarge);
            var text = RichText(reader);
            chars += text.Length;
            // Shared strings draw on their own MaxCellChars budget, separate from the sheet's cell
            // budget.
            if (chars > MaxCellChars) throw new XlsxException(Texts.DataSourceTooLarge);
            strings.Add(text);
        }
        return strings;
    }

    /// <summary>
    /// The text of a rich-text string: its real t elements, not the phonetic runs rPh that
    /// share the namespace.
    /// </summary>
    private static string RichText(XmlReader reader)
    {
        if (reader.IsEmptyElement) return "";
        var text = new StringBuilder();
        using var branch = reader.ReadSubtree();
        // The first Read lands on the si or is element itself, so the loop sees only its content.
        branch.Read();
        int ruby = -1, run = -1;
        while (branch.Read())
        {
            switch (branch.NodeType)
            {
                case XmlNodeType.Element:
                    if (branch.IsEmptyElement) break;
                    // Depths are recorded so that a t nested inside rPh is never treated as a run.
                    // Text counts only between a run's start and its end.
                    if (branch.LocalName == "rPh" && ruby < 0) ruby = branch.Depth;
                    else if (branch.LocalName == "t" && ruby < 0) run = branch.Depth;
                    break;
                case XmlNodeType.EndElement:
                    if (branch.Depth == ruby) ruby = -1; else if (branch.Depth == run) run = -1;
                    break;
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                    if (run >= 0) text.Append(branch.Value);
                    break;
            }
        }
        return text.ToString();
    }

    private static List<(int numFmt, string? code)> Styles(ZipArchive zip)
    {
        var formats = new List<(int, string?)>();
        var entry = zip.GetEntry("xl/styles.xml");
        if (entry == null) return formats;
        var custom = new Dictionary<int, string?>();
        using var reader = Open(entry);
        bool record = false;
        while (reader.Read())
        {
            // Only SpreadsheetML counts: a {custom}numFmt or {custom}xf would otherwise alter
            // both the custom code table and the cellXfs count the cells' s= indexes point at.
            if (reader.NamespaceURI != Main) continue;
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "numFmt")
            {
                if (int.TryParse(reader.GetAttribute("numFmtId"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var id)
                    && reader.GetAttribute("formatCode") is { } code) custom[id] = code;
            }
            else if (reader.LocalName == "cellXfs")
            {
                // This switches on at the start of cellXfs and off at its end. xf elements under
                // cellStyleXfs are therefore never counted.
                record = reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement;
            }
            else if (record && reader.NodeType == XmlNodeType.Element && reader.LocalName == "xf")
            {
                // A missing or unparseable numFmtId reads as 0.
                int.TryParse(reader.GetAttribute("numFmtId"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var id);
                // The list position is the s= index. The custom code is looked up during the
                // single pass, so a numFmt seen after cellXfs is not attached.
                formats.Add((id, custom.TryGetValue(id, out var code) ? code : null));
            }
        }
        return formats;
    }

    /// <summary>
    /// One pass over a worksheet's cells. <c>chars</c> is the total characters kept across
    /// the whole sheet, not per row. Past it the sheet is refused; past the row cap the
    /// rest is not read. Rows without any filled cell are not kept, and the grid is cut or
    /// padded square once the sheet's real width is known.
    /// </summary>
    private static List<List<string>> ReadSheet(ZipArchiveEntry entry, List<string> strings,
        List<(int numFmt, string? code)> styles, CellFormat format, int maxRows, int maxColumns)
    {
        var grid = new List<List<string>>();
        int width = 0;           // widest row actually kept, not the kept rows' ragged counts
        long chars = 0;
        using var reader = Open(entry);
        List<string>? row = null;
        int at = 0;
        while (reader.Read())
        {
            if (reader.NamespaceURI != Main) continue;
            if (reader.LocalName == "row")
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    row = [];
                    at = 0;
                    // A self-closing row has no end element, so it is dropped here.
                    if (reader.IsEmptyElement) row = null;
                }
                else if (reader.NodeType == XmlNodeType.EndElement && row != null)
                {
                    // Rows with no filled cell are skipped without leaving a gap, so the sheet's
                    // row numbers are not kept.
                    if (row.Any(c => c.Length > 0))
                    {
                        grid.Add(row);
                        width = Math.Max(width, LastFilled(row) + 1);
                        // maxRows counts kept rows. Once it is reached, the rest of the sheet is
                        // not read.
                        if (grid.Count >= maxRows) break;
                    }
                    row = null;
                }
            }
            else if (reader.LocalName == "c" && reader.NodeType == XmlNodeType.Element && row != null)
            {
                // A cell with no usable r follows the previous cell in the same row. at starts
                // again at 0 on each row.
                int column = ColumnIndex(reader.GetAttribute("r")) ?? at;
                at = column + 1;
                // Cell is read before the column check so the reader always moves past this cell's
                // content.
                var value = Cell(reader, strings, styles, format);
                // Cells beyond maxColumns and empty values use none of the character budget.
                if (column >= maxColumns || value.Length == 0) continue;
                chars += value.Length;
                if (chars > MaxCellChars) throw new XlsxException(Texts.DataSourceTooLarge);
                while (row.Count <= column) row.Add("");
                row[column] = value;
            }
        }
        // Every row is cut or padded to the widest last filled cell.
        foreach (var kept in grid)
        {
            if (kept.Count > width) kept.RemoveRange(width, kept.Count - width);
            // Rows shorter than the sheet's width are padded with empty strings.
            while (kept.Count < width)
                kept.Add("");
        }
        return grid;
    }

    private static int LastFilled(List<string> row)
    {
        for (int i = row.Count - 1; i >= 0; i--)
            if (row[i].Length > 0) return i;
        return -1;
    }

    private static string Cell(XmlReader reader, List<string> strings,
        List<(int numFmt, string? code)> styles, CellFormat format)
    {
        // A cell without t is a number.
        var type = reader.GetAttribute("t") ?? "n";
        // A missing or unparseable s reads as style 0.
        int.TryParse(reader.GetAttribute("s"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var style);
        if (reader.IsEmptyElement) return "";
        string? value = null, inline = null;
        using (var branch = reader.ReadSubtree())
        {
            branch.Read();
            int depth = -1;
            while (branch.Read())
            {
                if (branch.NodeType == XmlNodeType.Element && branch.NamespaceURI == Main && !branch.IsEmptyElement && branch.LocalName == "v")
                {
                    depth = branch.Depth;
                    // An empty-content v gives "" rather than null.
                    value = "";
                }
                else if (branch.NodeType == XmlNodeType.Element && branch.NamespaceURI == Main && branch.LocalName == "is")
                {
                    inline = RichText(branch);
                }
                else if (branch.NodeType == XmlNodeType.EndElement && branch.Depth == depth)
                {
                    depth = -1;
                }
                else if (depth >= 0 && branch.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace)
                {
                    value += branch.Value;
                }
            }
        }
        return CellText(type, value, inline, style, strings, styles, format);
    }

    private static string CellText(string type, string? value, string? inline, int style,
        List<string> strings, List<(int numFmt, string? code)> styles, CellFormat format)
    {
        // A style index outside cellXfs falls back to General (0) with no custom code.
        var (numFmt, code) = style >= 0 && style < styles.Count ? styles[style] : (0, null);
        switch (type)
        {
            case "s":
                // A shared-string index that is unparseable or out of range gives an empty cell.
                return int.TryParse(value, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var i) && i >= 0 && i < strings.Count
                    ? strings[i] : "";
            case "inlineStr":
                return inline ?? value ?? "";
            case "str" or "e":
                return value ?? "";
            case "b":
                // "1" is true. Any other value is false.
                return value == null ? "" : value.Trim() == "1" ? Texts.ExcelTrue : Texts.ExcelFalse;
            case "d":
                // A d cell holds a date's text rather than its serial; it is turned into a
                // serial and shown with the cell's number format. Anything unparseable is shown as-is.
                return value != null && DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var when)
                    ? format.Format(format.Serial(when), numFmt, code) : value ?? "";
            default:
                // Numbers are parsed invariantly. Text that does not parse is shown as it is.
                return value != null && double.TryParse(value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var n)
                    ? format.Format(n, numFmt, code) : value ?? "";
        }
    }

    /// <summary>
    /// The column a cell reference names ("C12" → 2), in letters A-Z because that is what
    /// a cell reference is; null when there are none. Length-bounded: a cell reference is
    /// "XFD1048576", three letters, and the letters are where the loop spends its time.
    /// </summary>
    public static int? ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        int column = 0, i = 0;
        for (; i < reference.Length && char.IsLetter(reference[i]); i++)
        {
            char c = char.ToUpperInvariant(reference[i]);
            // "AA1" gives 26 and "XFD1" gives 16383. A fourth letter, or a letter outside A-Z,
            // gives null.
            if (c is < 'A' or > 'Z' || i >= 3) return null;
            column = column * 26 + (c - 'A' + 1);
        }
        // No leading letter (for example "12") means null, and the caller uses the running
        // position instead.
        return i == 0 ? null : column - 1;
    }

    private static bool IsTrue(string? value) => value is "1" or "true";

    /// <summary>
    /// An XmlReader with DTDs prohibited and no resolver, reading every part straight from
    /// the entry, so no document ever lands in memory at all. MaxCharactersInDocument bounds
    /// what a part may decompress to.
    /// </summary>
    private static XmlReader Open(ZipArchiveEntry entry)
    {
        // ZipArchiveEntry.Length is the size declared in the central directory; the reader's
        // character cap is what bounds the real decompressed size.
        if (entry.Length > MaxPartChars) throw new XlsxException(Texts.DataSourceTooLarge);
        // These settings reject DTDs and skip comments and processing instructions. CloseInput
        // disposes the entry stream together with the reader.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            MaxCharactersInDocument = MaxPartChars,
            CloseInput = true
        };
        return XmlReader.Create(entry.Open(), settings);
    }
}

/// <summary>
/// A workbook the reader will not take: a part past the size cap, too much text, a missing
/// sheet, or no sheets at all.
/// </summary>
public sealed class XlsxException(string message) : Exception(message);
