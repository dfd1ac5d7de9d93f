namespace Fenvaza.Desktop;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>The safety checks on a PDF request coming from the screen — the native
/// side builds nothing itself.</summary>
/// <remarks>Pure and easy to test: the screen and the printing both call it.</remarks>
public static class PdfExport
{
    /// <summary>Hard caps — a request coming from the screen must never drive a
    /// native render that exhausts memory or disk.</summary>
    public const long MaxPdfBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Limits on pages, total elements across all pages, page side and bleed, all in millimetres
    /// where a size is meant.
    /// </summary>
    public const int MaxPages = 200;
    public const int MaxElements = 10000;
    public const double MaxPageMm = 2000;
    public const double MaxBleedMm = 10;
    /// <summary>Upper bound of the per-element timeout.</summary>
    public static readonly TimeSpan MaxTimeout = TimeSpan.FromMinutes(15);
    /// <summary>The highest position a sheet of labels may start at.</summary>
    public const int MaxStartSlot = 10000;
    /// <summary>The fixed DevTools options for the PDF call — the page's own CSS
    /// size is used, and the colours are printed.</summary>
    public const string PrintToPdfParameters =
        "{\"preferCSSPageSize\":true,\"printBackground\":true}";
    /// <summary>Waiting bounds.</summary>
    /// <remarks>
    /// They grow with the number of labels: a booklet with thousands of labels is
    /// several times bigger than a sticker and can no longer wait thirty seconds.
    /// </remarks>
    public static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan DrawTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PdfTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan PerLabel = TimeSpan.FromMilliseconds(15);

    /// <summary>The timeout for drawing a batch of this size.</summary>
    public static TimeSpan DrawTimeoutFor(int labels)
    {
        return Scaled(DrawTimeout, labels);
    }

    /// <summary>The timeout for the PDF render of a document this big.</summary>
    public static TimeSpan PdfTimeoutFor(int labels)
    {
        return Scaled(PdfTimeout, labels);
    }

    private static TimeSpan Scaled(TimeSpan baseline, int labels)
    {
        // Labels at or below 1 add nothing. For example, drawing 1,001 labels waits 30 s + 1,000 ×
        // 15 ms = 45 s. Drawing reaches the 15-minute cap at 58,001 labels and the PDF render at
        // 56,001.
        TimeSpan waited = baseline + TimeSpan.FromTicks(PerLabel.Ticks * Math.Max(0, labels - 1));
        return waited > MaxTimeout ? MaxTimeout : waited;
    }

    /// <summary>Reads and validates a request coming from the screen.</summary>
    public static PdfRequest Parse(Dictionary<string, object?> message)
    {
        // A missing or null bleed means 0. A value that is not a number becomes null and fails the
        // range.
        double? bleed = message.TryGetValue("bleedMm", out object? bleedValue) && bleedValue is not null
            ? Number(bleedValue) : 0;
        bool inRange = bleed is >= 0 and var bleedMm && bleedMm <= MaxBleedMm;
        PdfRequest request = Request(message, inRange ? bleed!.Value : 0,
            Json.GetBool(message, "cropMarks"));
        // Checked after the document: a document problem, which the screen
        // already catches, takes precedence, and the message would otherwise
        // never surface.
        return inRange ? request : throw new InvalidOperationException(Texts.BleedRange);
    }

    /// <summary>Validates a print request: a PDF request plus the printer and the
    /// sheet to print it on.</summary>
    public static PrintRequest ParsePrint(Dictionary<string, object?> message)
    {
        PdfRequest request = Request(message, 0, false);
        double offsetX = PrinterOffsets.Clamp(message.TryGetValue("offsetXMm", out var offsetXValue)
            ? Number(offsetXValue) : null);
        double offsetY = PrinterOffsets.Clamp(message.TryGetValue("offsetYMm", out var offsetYValue)
            ? Number(offsetYValue) : null);
        if (offsetX != 0 || offsetY != 0)
        {
            Dictionary<string, object?> withOffset =
                request.Options.ToDictionary(p => p.Key, p => p.Value);
            withOffset["offsetXMm"] = offsetX;
            withOffset["offsetYMm"] = offsetY;
            request = request with { Options = withOffset };
        }

        // The paper defaults to 210 × 297 when missing or null. A non-numeric value fails the
        // check below.
        double? width = message.TryGetValue("paperWidthMm", out object? widthValue) && widthValue is not null
            ? Number(widthValue) : 210;
        double? height = message.TryGetValue("paperHeightMm", out object? heightValue) && heightValue is not null
            ? Number(heightValue) : 297;
        if (width is not (> 0 and <= MaxPageMm) || height is not (> 0 and <= MaxPageMm))
        {
            throw new InvalidOperationException(Texts.PaperSizeInvalid);
        }

        // Missing or non-numeric copies give 1. Otherwise the value is floored and clamped, so
        // 0→1, 2.7→2 and 5000→999.
        int copies = message.TryGetValue("copies", out object? copiesValue)
            && Number(copiesValue) is { } copiesCount
            ? (int)Math.Max(1, Math.Min(MaxCopies, Math.Floor(copiesCount)))
            : 1;

        return new PrintRequest(Json.GetString(message, "printer"), copies,
            width!.Value, height!.Value, request);
    }

    private static PdfRequest Request(Dictionary<string, object?> message, double bleedMm, bool cropMarks)
    {
        (object? document, IList pages) = ReadDocument(message);
        // Non-numeric or missing gives 0. Otherwise the value is floored and clamped to
        // 0..MaxStartSlot.
        double? start = message.TryGetValue("startSlot", out object? startValue) && startValue is not null
            ? Number(startValue) : 0;
        Dictionary<string, object?> options = new()
        {
            ["mode"] = "pdf",
            ["bleedMm"] = bleedMm,
            ["cropMarks"] = cropMarks,
            ["impose"] = Json.GetBool(message, "impose"),
            ["startSlot"] = start is { } startCount
                ? (int)Math.Max(0, Math.Min(MaxStartSlot, Math.Floor(startCount)))
                : 0,
        };
        // The instant of printing, when one was given: the date printed on the
        // label must agree with the sheet it is printed with. A value that does
        // not parse is left out rather than failing the print — the date printed
        // is secondary to the labels coming out.
        if (DateTime.TryParse(Json.GetString(message, "now"),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime instant))
        {
            // Normalised to UTC in round-trip form. A time without an offset is taken as UTC.
            options["now"] = instant.ToString("o", CultureInfo.InvariantCulture);
        }

        // Without a batch, the rendered count is the document's page count.
        int renderedPages = pages.Count;
        if (ReadBatch(message, document, pages.Count) is var (data, rendered))
        {
            options["batch"] = data;
            renderedPages = rendered;
            // A part is read only alongside a batch. Without one it is ignored, not validated.
            if (ReadPart(message) is { } part)
            {
                options["part"] = part;
            }
        }

        return new PdfRequest(document, options, renderedPages);
    }

    /// <summary>Checks the data for a mail merge or a cut sheet of labels and
    /// works out how many pages will be rendered.</summary>
    /// <returns>The data for the template, and the rendered page count.</returns>
    private static (Dictionary<string, object?> Batch, int Pages)? ReadBatch(
        Dictionary<string, object?> message, object? document, int pages)
    {
        if (!message.TryGetValue("batch", out object? raw) || raw is null)
        {
            return null;
        }
        InvalidOperationException invalid = new(Texts.BatchInvalid);
        if (raw is not IDictionary<string, object?> batch
            || !batch.TryGetValue("rows", out object? rowsRaw) || rowsRaw is not IList rows
            || !batch.TryGetValue("copies", out object? copiesRaw) || copiesRaw is not IList copiesList
            || rows.Count == 0 || rows.Count > MaxBatchRows)
        {
            throw invalid;
        }

        // Which rows print as one label together, as indices into the data — at
        // most one label has anything left over. A source with one label per row
        // sends none of this, and every row prints alone.
        List<List<int>>? groups = batch.TryGetValue("groups", out object? rawGroups) && rawGroups is not null
            ? ReadGroups(rawGroups, rows.Count) ?? throw invalid
            : null;
        // There is one copies entry per group when grouped, otherwise one per row.
        if (copiesList.Count != (groups?.Count ?? rows.Count))
        {
            throw invalid;
        }

        // How many data fields the template has — a cell beyond them has
        // nowhere to go, so a group of that size is rejected here.
        int columns = document is IDictionary<string, object?> template
            && template.TryGetValue("dataFields", out object? dataFields)
            && dataFields is IList fields
            ? fields.Count : 0;
        long cells = 0;
        List<List<string>> data = new(rows.Count);
        foreach (object? rowRaw in rows)
        {
            if (rowRaw is not IList row || row.Count > columns)
            {
                throw invalid;
            }
            List<string> cellRow = new(row.Count);
            foreach (object? cellRaw in row)
            {
                // Cells must be strings. Numbers and nulls are rejected, not converted.
                if (cellRaw is not string cell || cell.Length > MaxCellChars)
                {
                    throw invalid;
                }
                cells += cell.Length;
                cellRow.Add(cell);
            }
            data.Add(cellRow);
        }
        if (cells > MaxBatchChars)
        {
            throw invalid;
        }

        // A row can repeat the data field into as many cells as the template
        // has, and each of those takes a copy of the picture.
        long pictures = 0;
        // Only grouped data uses the table limit. Without any table, each group counts as one
        // label.
        int? recordsPerLabel = groups is not null ? RecordsPerLabel(document) : null;
        List<int> copies = new(copiesList.Count);
        for (int row = 0; row < copiesList.Count; row++)
        {
            if (copiesList[row] is bool || Number(copiesList[row]) is not { } count
                || Math.Floor(count) != count || count < 1 || count > MaxCopies)
            {
                throw invalid;
            }

            int asInt = (int)count;
            copies.Add(asInt);
            // One label gathers many rows now, so a row counts for the labels
            // its group actually makes — rounded up per group, because one
            // label does not carry over to the next.
            int onLabel = recordsPerLabel is { } per
                ? Math.Max(1, (groups![row].Count + per - 1) / per)
                : 1;
            pictures += asInt * onLabel;
        }
        // Counted in long to avoid overflow. Since the total is at most 50,000, the int cast on
        // return is safe.
        if (pictures * pages > MaxBatchLabels)
        {
            throw invalid;
        }

        Dictionary<string, object?> payload = new() { ["rows"] = data, ["copies"] = copies };
        if (groups is not null)
        {
            payload["groups"] = groups;
        }

        // Only these rows print — what is left after the filter on the screen.
        if (batch.TryGetValue("only", out object? onlyRaw) && onlyRaw is not null)
        {
            // These are indices into copies, so into groups when grouped and into rows otherwise.
            payload["only"] = ReadOnly(onlyRaw, copies.Count) ?? throw invalid;
        }

        return (payload, (int)(pictures * pages));
    }

    /// <summary>The positions a filter keeps — indices into the copies list, as
    /// these accounted for only the positions that print.</summary>
    internal static List<int>? ReadOnly(object? value, int count)
    {
        if (value is not IList list || list.Count == 0 || list.Count > count)
        {
            return null;
        }
        List<int> positions = new(list.Count);
        foreach (object? item in list)
        {
            // Positions must be integers, start at 0 or more, stay below count and strictly
            // increase, so no position repeats.
            if (item is not bool && Number(item) is { } number
                && Math.Floor(number) == number && number < count
                && (positions.Count == 0 ? number >= 0 : number > positions[positions.Count - 1]))
            {
                positions.Add((int)number);
                continue;
            }
            return null;
        }
        return positions;
    }

    /// <summary>The groups of rows that print as one label together, as indices
    /// into the data — every row of the data, once and only once.</summary>
    private static List<List<int>>? ReadGroups(object value, int rows)
    {
        if (value is not IList groups || groups.Count == 0 || groups.Count > rows)
        {
            return null;
        }
        HashSet<int> seen = new();
        List<List<int>> result = new(groups.Count);
        foreach (object? raw in groups)
        {
            if (raw is not IList group || group.Count == 0)
            {
                return null;
            }
            List<int> members = new(group.Count);
            foreach (object? item in group)
            {
                // seen rejects a row that appears twice, in the same group or in different ones.
                if (item is not bool && Number(item) is { } number
                    && Math.Floor(number) == number && number >= 0 && number < rows
                    && seen.Add((int)number))
                {
                    members.Add((int)number);
                    continue;
                }
                return null;
            }
            result.Add(members);
        }
        return result;
    }

    /// <summary>How many rows the data may give one label — the smallest limit
    /// any table element sets, or nothing when none does.</summary>
    internal static int? RecordsPerLabel(object? document)
    {
        int? limit = null;
        // A missing or non-list "pages" gives no limit.
        IList pages = document is IDictionary<string, object?> template
            && template.TryGetValue("pages", out object? pagesValue)
            ? pagesValue as IList ?? new ArrayList() : new ArrayList();
        foreach (object? pageValue in pages)
        {
            if (pageValue is not IDictionary<string, object?> page
                || !page.TryGetValue("elements", out object? elementsValue)
                || elementsValue is not IList elements)
            {
                continue;
            }
            foreach (object? value in elements)
            {
                if (value is not IDictionary<string, object?> element
                    || !element.TryGetValue("type", out object? typeValue)
                    || typeValue as string != "table")
                {
                    continue;
                }
                // Hidden tables do not limit the rows.
                if (element.TryGetValue("hidden", out object? hidden)
                    && hidden is bool hiddenFlag && hiddenFlag)
                {
                    continue;
                }
                if (!element.TryGetValue("records", out object? records)
                    || records is not IDictionary<string, object?> recordsData
                    || !recordsData.TryGetValue("rows", out object? rowsValue)
                    || rowsValue is bool
                    || Number(rowsValue) is not { } rowsCount
                    || Math.Floor(rowsCount) != rowsCount
                    || rowsCount is < 1 or > 100)
                {
                    continue;
                }
                limit = Math.Min(limit ?? int.MaxValue, (int)rowsCount);
            }
        }
        return limit;
    }

    /// <summary>Validates the range to print when only part of the sheets should
    /// print: the sheets at positions from to to. Given on its own, without a
    /// document and a data table of its own.</summary>
    private static Dictionary<string, object?>? ReadPart(Dictionary<string, object?> message)
    {
        if (!message.TryGetValue("part", out object? raw) || raw is null)
        {
            return null;
        }
        if (raw is IDictionary<string, object?> part
            && part.TryGetValue("from", out object? fromRaw) && fromRaw is not bool
            && Number(fromRaw) is { } from
            && part.TryGetValue("to", out object? toRaw) && toRaw is not bool
            && Number(toRaw) is { } to
            && Math.Floor(from) == from && Math.Floor(to) == to
            && from >= 0 && to > from && to <= MaxBatchLabels)
        {
            return new Dictionary<string, object?> { ["from"] = (int)from, ["to"] = (int)to };
        }
        throw new InvalidOperationException(Texts.BatchPartInvalid);
    }

    /// <summary>Maximum size of a batch being printed — a roster of staff badges
    /// or a server rack population.</summary>
    public const int MaxBatchRows = 10000;

    /// <summary>Maximum number of pictures in one run — copies times records times
    /// pages — however the rows and pages are combined.</summary>
    public const int MaxBatchLabels = 50000;

    /// <summary>Copies of one record — more of the same label, not more labels on
    /// the sheet.</summary>
    public const int MaxCopies = 999;

    /// <summary>Maximum length of one cell.</summary>
    public const int MaxCellChars = 4000;

    /// <summary>Maximum number of characters for the whole batch.</summary>
    public const long MaxBatchChars = 20L * 1024 * 1024;

    /// <summary>Decodes the PDF from the response of the DevTools command, with
    /// validation and size limits.</summary>
    /// <remarks>Separated out so testing needs no native engine.</remarks>
    public static string ReadResult(string devToolsJson, long maxBytes = MaxPdfBytes)
    {
        Dictionary<string, object?> payload;
        string? encoded;
        byte[] bytes;
        try
        {
            payload = Json.ParseObject(devToolsJson);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            throw Invalid();
        }
        encoded = Json.GetString(payload, "data");

        if (encoded is null or { Length: 0 })
        {
            throw Invalid();
        }
        // Rejects an oversized payload before decoding it.
        if (encoded.Length / 4L * 3L > maxBytes + 2)
        {
            throw new InvalidOperationException(Texts.PdfTooLarge);
        }
        try
        {
            bytes = Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            throw Invalid();
        }
        if (bytes.Length > maxBytes)
        {
            throw new InvalidOperationException(Texts.PdfTooLarge);
        }
        if (!ExportFiles.IsPdf(bytes))
        {
            throw Invalid();
        }
        // The original base64 is returned, not the decoded bytes.
        return encoded;
    }

    private static InvalidOperationException Invalid()
    {
        return new InvalidOperationException(Texts.PdfInvalid);
    }

    /// <summary>Reads and validates the document sent by the screen.</summary>
    internal static (object? Document, IList Pages) ReadDocument(Dictionary<string, object?> message)
    {
        message.TryGetValue("document", out object? document);
        IList? pages = (document as IDictionary<string, object?>)?.TryGetValue("pages", out object? pagesValue) == true
            ? pagesValue as IList : null;
        if (document is null || pages is null || pages.Count == 0)
        {
            throw new InvalidOperationException(Texts.NoPages);
        }
        // The element count is summed over all pages. A page that is not a dictionary adds 0 here
        // but fails the size check below.
        if (pages.Count > MaxPages || pages.Cast<object?>().Sum(ElementCount) > MaxElements)
        {
            throw new InvalidOperationException(Texts.DocumentTooBig);
        }
        if (!pages.Cast<object?>().All(ValidSize))
        {
            throw new InvalidOperationException(Texts.PageSizeInvalid);
        }
        return (document, pages);
    }

    private static int ElementCount(object? page)
    {
        return page is IDictionary<string, object?> info
            && info.TryGetValue("elements", out object? elements) && elements is IList list
            ? list.Count : 0;
    }

    private static bool ValidSize(object? page)
    {
        // Every page needs a numeric width and height in (0, MaxPageMm].
        return page is IDictionary<string, object?> info
               && info.TryGetValue("widthMm", out object? width)
               && Number(width) is > 0 and <= MaxPageMm
               && info.TryGetValue("heightMm", out object? height)
               && Number(height) is > 0 and <= MaxPageMm;
    }

    /// <summary>JSON numbers come back as different .NET types — normalised
    /// here.</summary>
    internal static double? Number(object? value)
    {
        // Strings, booleans, null and other types become NaN and then null. So do NaN and infinite
        // numbers.
        double number = value switch
        {
            int whole => whole,
            long whole => whole,
            decimal whole => (double)whole,
            double fraction => fraction,
            float fraction => fraction,
            _ => double.NaN,
        };
        return double.IsNaN(number) || double.IsInfinity(number) ? null : number;
    }
}
