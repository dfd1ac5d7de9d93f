/*
 * Tests that files read as data sources come back in the shape the rest of the program expects:
 * CSV and JSON as their exact bytes in base64, Excel workbooks as rows of display text, and XML as
 * JSON records. Each test writes its inputs into a fresh temporary folder that the constructor
 * creates and Dispose deletes with everything in it, so tests never share files. Workbooks are
 * built by hand as zip archives of SpreadsheetML parts, so a test controls sheet order,
 * visibility, styles and malformed content. A second class checks that an organisation policy
 * turns database sources off while web sources stay on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace Fenvaza.Desktop.Tests;

/// <summary>Files as data sources: CSV and Excel through DataSources, the records of a command-line job, XML records.</summary>
public sealed class DataSourceTests : IDisposable
{
    /// <summary>
    /// Namespace of the SpreadsheetML main parts; the generated workbook, shared-strings, styles
    /// and worksheet parts all use it as their default namespace.
    /// </summary>
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Portuguese culture drives rendering: a decimal comma and the pt-PT short date pattern, which
    /// is why the expected strings below read '12,50' and '25,60%'.
    /// </summary>
    private static readonly CultureInfo Portugal = new("pt-PT");
    /// <summary>
    /// A GUID suffix gives each test instance its own folder, so tests running in parallel never
    /// see each other's files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenvaza-dados-" + Guid.NewGuid().ToString("N"));

    public DataSourceTests() => Directory.CreateDirectory(_folder);

    /// <summary>
    /// Recursive delete removes every file a test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    private string Write(string name, string text)
    {
        string path = Path.Combine(_folder, name);
        // UTF-8 without a byte order mark, so the bytes on disk are exactly the text's UTF-8
        // encoding, which the base64 comparisons rely on.
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    /// <summary>A workbook with a hidden sheet first and then "Artigos": text, a date, a number format, a boolean, an empty row.</summary>
    private string Workbook(string name = "artigos.xlsx", string? workbookXml = null)
    {
        // The default workbook.xml lists the hidden sheet first, so the reader must skip it to
        // reach Artigos; passing workbookXml replaces only that part and keeps the other parts
        // valid.
        string path = Path.Combine(_folder, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Writes one zip entry; disposing the writer closes the entry stream before the next
        // CreateEntry, because a zip in Create mode allows only one open entry at a time.
        void part(string entry, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open(), new UTF8Encoding(false));
            writer.Write(xml);
        }
        part("xl/workbook.xml", workbookXml ?? $"<workbook xmlns=\"{Main}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
            + "<sheet name=\"Oculta\" sheetId=\"1\" state=\"hidden\" r:id=\"rId1\"/><sheet name=\"Artigos\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>");
        // The second target is absolute from the package root and the first is relative to xl/, so
        // both forms of sheet target get resolved.
        part("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"/xl/worksheets/sheet2.xml\"/></Relationships>");
        // Shared strings by index: 0 Nome, 1 Desde, 2 a rich-text item split into two runs that
        // must be joined into 'Preço', 3 Caneta.
        part("xl/sharedStrings.xml", $"<sst xmlns=\"{Main}\"><si><t>Nome</t></si><si><t>Desde</t></si><si><r><t>Pre</t></r><r><t>ço</t></r></si><si><t>Caneta</t></si></sst>");
        // Style index 1 uses built-in format 14, a date, and index 2 uses custom format 164,
        // '0.00'; index 0 is General.
        part("xl/styles.xml", $"<styleSheet xmlns=\"{Main}\"><numFmts><numFmt numFmtId=\"164\" formatCode=\"0.00\"/></numFmts>"
            + "<cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/><xf numFmtId=\"164\"/></cellXfs></styleSheet>");
        part("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{Main}\"><sheetData><row><c t=\"inlineStr\"><is><t>escondida</t></is></c></row></sheetData></worksheet>");
        // Row 2 holds a date serial, a number shown with two decimals and a boolean; row 3 is
        // empty; row 4 has only A4, so the rest of that row must be padded with empty strings.
        part("xl/worksheets/sheet2.xml", $"<worksheet xmlns=\"{Main}\"><sheetData>"
            + "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"C1\" t=\"s\"><v>2</v></c><c r=\"D1\" t=\"inlineStr\"><is><t>Ativo</t></is></c></row>"
            + "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>3</v></c><c r=\"B2\" s=\"1\"><v>45352</v></c><c r=\"C2\" s=\"2\"><v>12.5</v></c><c r=\"D2\" t=\"b\"><v>1</v></c></row>"
            + "<row r=\"3\"/><row r=\"4\"><c r=\"A4\"><v>7</v></c></row></sheetData></worksheet>");
        return path;
    }

    /// <summary>
    /// Turns the untyped rows value into lists of strings by casting each row and cell; any cell
    /// that is not a string makes the cast throw.
    /// </summary>
    private static List<List<string>> Rows(object? rows) => ((IEnumerable)rows!).Cast<IEnumerable>().Select(r => r.Cast<string>().ToList()).ToList();

    [Fact]
    public void ACsvSourceIsReadWhole()
    {
        string path = Write("artigos.csv", "nome;preço\nCaneta;1,5\n");

        // A CSV is passed through unparsed: the data is the file's exact bytes in base64, and the
        // sheet list is empty.
        var data = DataSources.Read(path, null, null, Portugal);

        Assert.Equal("csv", data["kind"]);
        Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(path)), data["data"]);
        Assert.Empty((List<string>)data["sheets"]!);
    }

    [Fact]
    public void AnExcelSourceGivesTheFirstVisibleSheetAsTheWorkbookShowsIt()
    {
        string path = Workbook();

        // With no sheet requested, the reader lists every sheet in workbook order, the hidden one
        // included, but reads the first visible one.
        var data = DataSources.Read(path, null, null, Portugal);
        Assert.Equal("excel", data["kind"]);
        Assert.Equal(new[] { "Oculta", "Artigos" }, (List<string>)data["sheets"]!);
        Assert.Equal("Artigos", data["sheet"]);
        var rows = Rows(data["rows"]);
        Assert.Equal(new[] { "Nome", "Desde", "Preço", "Ativo" }, rows[0]);
        // 45352 under date format 14 must come out as 1 March 2024 in the pt-PT short date; 12.5
        // under '0.00' gives '12,50'; boolean 1 gives the program's own true text.
        Assert.Equal(new[] { "Caneta", new DateTime(2024, 3, 1).ToString(Portugal.DateTimeFormat.ShortDatePattern, Portugal), "12,50", Texts.ExcelTrue }, rows[1]);
        Assert.Equal(new[] { "7", "", "", "" }, rows[2]);
        // Three rows, not four: the empty row 3 is dropped and row 4 follows directly.
        Assert.Equal(3, rows.Count);

        // The sheet name matches without regard to case and can select a hidden sheet.
        Assert.Equal("escondida", Rows(DataSources.Read(path, null, "oculta", Portugal)["rows"])[0][0]);
        // An unknown sheet name fails with the missing-sheet text, which quotes the name asked
        // for.
        Assert.Equal(Texts.ExcelSheetMissing("Nada"), Assert.Throws<InvalidOperationException>(() => DataSources.Read(path, null, "Nada", Portugal)).Message);
    }

    [Fact]
    public void ALinkedFileIsReadAgainOnlyWhereTheUserChoseIt()
    {
        string csv = Write("artigos.csv", "a\n1\n"), elsewhere = Path.Combine(Path.GetTempPath(), "outro", "artigos.csv");
        // The same file name beside the document comes before the stored absolute path in the
        // candidate list.
        var candidates = DataSources.Candidates(elsewhere, "artigos.csv", Path.Combine(_folder, "etiqueta.tix"));

        Assert.Equal(new[] { csv, elsewhere }, candidates);
        // Find returns the first candidate that was chosen and exists; the flag tells whether any
        // candidate was chosen, so a chosen path that is gone gives (null, true) and no choice
        // gives (null, false).
        Assert.Equal((csv, true), DataSources.Find(candidates, p => p == csv, File.Exists));
        Assert.Equal(((string?)null, true), DataSources.Find(candidates, p => p == elsewhere, File.Exists));
        Assert.Equal(((string?)null, false), DataSources.Find(candidates, _ => false, File.Exists));
    }

    [Fact]
    public void AWorkbookThatIsNotOneOrHasADtdIsRefused()
    {
        string notZip = Write("falso.xlsx", "nome;preço");
        // A workbook.xml that declares a DTD must be refused as an invalid workbook rather than
        // parsed.
        string dtd = Workbook("dtd.xlsx", $"<!DOCTYPE workbook [<!ENTITY x \"y\">]><workbook xmlns=\"{Main}\"><sheets/></workbook>");

        // A file that is not a zip archive gets the same invalid-workbook text.
        Assert.Equal(Texts.ExcelInvalid, Assert.Throws<InvalidOperationException>(() => DataSources.Read(notZip, null, null, Portugal)).Message);
        Assert.Equal(Texts.ExcelInvalid, Assert.Throws<InvalidOperationException>(() => DataSources.Read(dtd, null, null, Portugal)).Message);
    }

    [Theory]
    [InlineData(45352.75, 0, "dd/mm/yyyy hh:mm", "01/03/2024 18:00")]
    [InlineData(0.256, 10, null, "25,60%")]
    [InlineData(-3.0, 0, "0.0;(0.0)", "(3,0)")]
    [InlineData(-1.0, 14, null, "-1")]
    [InlineData(-12.5, 0, "General\" kg\"", "-12,5 kg")]
    public void CellFormatsRenderLikeTheWorkbook(double value, int id, string? code, string expected)
    {
        // Cases: a custom date-time code; built-in 10 as a percent with two decimals; a
        // two-section code whose negative section adds brackets and drops the sign; built-in date
        // 14 with a negative serial, shown as the plain number; General with a quoted suffix
        // appended.
        Assert.Equal(expected, new CellFormat(Portugal, false).Format(value, id, code));
    }

    [Theory]
    [InlineData("csv", "csv")]
    [InlineData("json", "json")]
    [InlineData("xlsx", "excel")]
    [InlineData("xml", "json")]
    public void ACommandLineJobReadsEachKindOfRecords(string extension, string kind)
    {
        // XML is expected to become JSON records, so its kind is json; xlsx is parsed into rows,
        // while csv and json pass through as base64.
        string path = extension switch
        {
            "xlsx" => Workbook("registos.xlsx"),
            "xml" => Write("registos.xml", "<registos><artigo codigo=\"1\"><nome>Caneta</nome></artigo></registos>"),
            "json" => Write("registos.json", "[{\"codigo\":\"1\"}]"),
            _ => Write("registos." + extension, "codigo\n1\n")
        };

        var records = CommandLine.ReadRecords(path);

        Assert.Equal(kind, records["kind"]);
        // Every kind fails with InvalidOperationException when the file does not exist.
        Assert.Throws<InvalidOperationException>(() => CommandLine.ReadRecords(Path.Combine(_folder, "falta." + extension)));
        if (extension == "xlsx") { Assert.Equal("Nome", Rows(records["rows"])[0][0]); }
        else if (extension == "xml") { Assert.Equal("[{\"codigo\":\"1\",\"nome\":\"Caneta\"}]", Encoding.UTF8.GetString(Convert.FromBase64String((string)records["data"]!))); }
        else { Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(path)), records["data"]); }
    }

    [Fact]
    public void XmlRecordsRepeatUnderTheRootWithTheDocumentAndThePrinter()
    {
        // The root's documento attribute and impressora child give the document and the printer,
        // the printer name trimmed; the repeated artigo elements are the records and the single
        // nota element is not.
        string path = Write("pedido.xml", "<?xml version=\"1.0\"?><pedido documento=\"etiqueta.tix\"><impressora> Zebra </impressora>"
            + "<artigo codigo=\"1\"><nome>Caneta</nome></artigo><nota>fora</nota><artigo codigo=\"2\"/></pedido>");

        var file = XmlRecords.Read(path);

        Assert.Equal("etiqueta.tix", file.Document);
        Assert.Equal("Zebra", file.Printer);
        // Attributes and child elements both become record fields, in document order; an element
        // with only an attribute gives a one-field record.
        Assert.Equal("[{\"codigo\":\"1\",\"nome\":\"Caneta\"},{\"codigo\":\"2\"}]", Json.Serialize(file.Records));
    }

    [Theory]
    [InlineData("<!DOCTYPE registos [<!ENTITY x \"y\">]><registos><artigo nome=\"&x;\"/></registos>", "invalid")]
    [InlineData("<pedido documento=\"a.tix\"><impressora>Zebra</impressora></pedido>", "none")]
    [InlineData("", "many")]
    public void BadXmlRecordsSayWhy(string xml, string problem)
    {
        // The 'many' case builds XML with exactly MaxRows records under the root, and that count
        // is already refused.
        string path = Write("pedido.xml", problem == "many" ? "<r>" + string.Concat(Enumerable.Repeat("<a/>", DataSources.MaxRows)) + "</r>" : xml);

        string message = Assert.Throws<InvalidOperationException>(() => XmlRecords.Read(path)).Message;

        // The invalid message embeds the parser's detail, so only the template's prefix is
        // compared, with its final full stop trimmed first.
        if (problem == "invalid") { Assert.StartsWith(Texts.WatchXmlInvalid("pedido.xml", "").TrimEnd('.'), message); }
        else { Assert.Equal(problem == "none" ? Texts.WatchXmlNoRecords("pedido.xml") : Texts.WatchXmlTooManyRecords("pedido.xml", DataSources.MaxRows), message); }
    }
}

/// <summary>
/// Shares the Global collection with other tests that change process-wide state, so xUnit does not
/// run them in parallel.
/// </summary>
[Collection("Global")]
public sealed class PolicyGuardTests
{
    [Fact]
    public void AnOrganisationPolicyTurnsDatabaseSourcesOffAndLeavesWebSources()
    {
        // Database sources are disabled by true, while web sources are given 0, which must read as
        // not disabled.
        Policy.Use(PolicyValues.Build(new[] { ("teste", (IReadOnlyDictionary<string, object?>?)new Dictionary<string, object?> { ["DisableDatabaseSources"] = true, ["DisableWebSources"] = 0 }) }));
        try
        {
            Assert.Equal(Texts.PolicyNoDatabaseSources, Assert.Throws<InvalidOperationException>(Policy.RequireDatabaseSources).Message);
            Policy.RequireWebSources();
            Assert.False(Policy.WebSourcesDisabled);
        }
        finally
        {
            // Clearing the policy in finally stops a failed assertion from leaving database
            // sources off for later tests.
            Policy.Use(null);
        }
    }
}
