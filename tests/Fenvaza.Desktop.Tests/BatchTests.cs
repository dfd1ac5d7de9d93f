/*
 * Tests for document batches: opening a batch file and reading the files its lines name, refusing
 * damaged batches and batches sent by the page, keeping and dropping interrupted-batch stops, and
 * writing reports and notices. Each test writes its files under a TempData folder, and the
 * constructor points BatchStops and BatchReports at that folder, so the stop file and the reports
 * land there. Dispose clears both overrides and calls DocumentBatches.Forget, so no batch state
 * carries into the next test. The Global collection keeps these tests from running in parallel
 * with the other tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

[Collection("Global")]
public sealed class BatchTests : IDisposable
{
    readonly TempData _data = new();

    public BatchTests()
    {
        // The overrides are static, so each test instance sets them here and Dispose puts them
        // back to null.
        BatchStops.FolderOverride = _data.Root;
        BatchReports.FolderOverride = _data.Root;
    }

    public void Dispose()
    {
        BatchStops.FolderOverride = null;
        BatchReports.FolderOverride = null;
        // Forget drops what Open remembered, as the first test shows, so a batch opened in one
        // test is not known in the next.
        DocumentBatches.Forget();
        _data.Dispose();
    }

    /// <summary>
    /// Builds one batch line with a document path, an optional records path and 2 copies; paths go
    /// through Page.Quoted, and the rest is single-quoted text that Batch turns into double quotes.
    /// </summary>
    static string Line(string document, string? records = null)
        => "{'document':{'path':" + Page.Quoted(document) + "}" + (records == null ? "" : ",'records':{'path':" + Page.Quoted(records) + "}") + ",'copies':2}";

    /// <summary>
    /// Writes a version-1 fenvaza-batch file whose documents array holds the given lines and
    /// returns its path; calling it again with the same name rewrites the batch, which the stop
    /// test uses to edit it.
    /// </summary>
    string Batch(string name, params string[] lines)
    {
        var path = _data.File(name);
        File.WriteAllText(path, ("{'format':'fenvaza-batch','version':1,'documents':[" + string.Join(",", lines) + "]}").Replace('\'', '"'));
        return path;
    }

    /// <summary>
    /// Walks the reply of Open: the lines list, the entry at index line, then its document or
    /// records object; a reply of another shape fails the cast.
    /// </summary>
    static Dictionary<string, object?> Ref(Dictionary<string, object?> reply, int line, string kind)
        => (Dictionary<string, object?>)((List<Dictionary<string, object?>>)reply["lines"]!)[line][kind]!;

    [Fact]
    public void OpenedBatchReachesItsOwnFolderUntilTrusted()
    {
        // The document and the CSV sit in the batch's own folder, lote, while the second line
        // names a document in another folder.
        var doc = _data.File("lote/caixa.tix", "{}");
        var csv = _data.File("lote/dados.csv", "a\n1");
        var outside = _data.File("fora/outro.tix", "{}");
        var path = Batch("lote/turno.tixbat", Line(doc, csv), Line(outside));

        // The batch is not trusted yet: the first line's document is found, and the second line's
        // document is flagged as outside.
        var reply = DocumentBatches.Open(path);                                          // abrirLote
        Assert.Equal(false, reply["trusted"]);
        Assert.Equal(doc, Ref(reply, 0, "document")["found"]);
        Assert.Equal(true, Ref(reply, 1, "document")["outside"]);

        // ReadFile serves files from the batch folder by kind; the outside document gets
        // NotAllowedCode, the CSV asked for as a document gets FileTypeNotAllowedCode, and the
        // deleted CSV gets MissingCode.
        Assert.NotNull(DocumentBatches.ReadFile(doc, "document"));                     // lerFicheiroLote
        Assert.Equal("csv", ((Dictionary<string, object?>)DocumentBatches.ReadFile(csv, "records"))["kind"]);
        Assert.Equal(DocumentBatches.NotAllowedCode, Assert.Throws<RequestException>(() => DocumentBatches.ReadFile(outside, "document")).Code);
        Assert.Equal(EditorBridge.FileTypeNotAllowedCode, Assert.Throws<RequestException>(() => DocumentBatches.ReadFile(csv, "document")).Code);
        File.Delete(csv);
        Assert.Equal(DocumentBatches.MissingCode, Assert.Throws<RequestException>(() => DocumentBatches.ReadFile(csv, "records")).Code);

        // After Trust the outside document can be read, and after Forget and a new Open the batch
        // is still trusted, so trust outlives what Forget clears.
        Assert.Equal(true, DocumentBatches.Trust(path)["trusted"]);                     // confiarLote
        Assert.NotNull(DocumentBatches.ReadFile(outside, "document"));
        DocumentBatches.Forget();
        Assert.Equal(true, DocumentBatches.Open(path)["trusted"]);                       // this account trusts it now
    }

    [Theory]
    [InlineData("{}", 0)]
    [InlineData("{'format':'fenvaza-batch','version':2,'documents':[]}", -1)]
    [InlineData("{'format':'fenvaza-batch','version':1,'documents':[{'document':{'path':'relativo.tix'}}]}", 1)]
    [InlineData("{'format':'fenvaza-batch','version':1,'documents':[{'document':{'path':'/a/b.tix'},'copies':0}]}", 1)]
    [InlineData("{'format':'fenvaza-batch','version':1,'documents':[{'document':{'path':'/a/b.tix'},'printer':5}]}", 1)]
    [InlineData("{'format':'fenvaza-batch','version':1,'documents':[{'document':{'path':'/a/b.tix'},'records':{'path':'/a/b.doc'}}]}", 1)]
    public void DamagedBatchesAreRefused(string json, int line)
    {
        // A line of 0 expects the whole-file refusal, -1 the newer-version refusal, and any other
        // value the refusal for that line, counted from 1; the cases are an empty object, version
        // 2, a relative path, zero copies, a number as printer and a records file ending in .doc.
        var expected = line switch { 0 => Texts.DocBatchInvalid, -1 => Texts.DocBatchNewer, _ => Texts.DocBatchInvalidLine(line) };
        Assert.Equal(expected, Page.Refusal(() => DocumentBatches.Parse(json.Replace('\'', '"'))));
    }

    [Fact]
    public void ABatchFromThePageIsCheckedLikeAFile()                                       // gravarLote
    {
        // A batch sent by the page goes through the same checks: printOnOpen is kept and the 2
        // copies from Line come through.
        var batch = DocumentBatches.FromRequest(Page.Message("{'printOnOpen':true,'lines':[" + Line("/a/um.tix") + "]}"));
        Assert.True(batch.PrintOnOpen);
        Assert.Equal(2, batch.Lines.Single().Copies);

        Assert.Equal(Texts.DocBatchInvalid, Page.Refusal(() => DocumentBatches.FromRequest(Page.Message("{'lines':'x'}"))));
        Assert.Equal(Texts.DocBatchInvalidLine(2), Page.Refusal(() => DocumentBatches.FromRequest(
            Page.Message("{'lines':[" + Line("/a/um.tix") + "," + Line("/a/um.pdf") + "]}"))));
        var many = string.Join(",", Enumerable.Repeat(Line("/a/um.tix"), DocumentBatches.MaxLines + 1));
        Assert.Equal(Texts.DocBatchTooManyLines(DocumentBatches.MaxLines),
            Page.Refusal(() => DocumentBatches.FromRequest(Page.Message("{'lines':[" + many + "]}"))));
    }

    [Fact]
    public void StopIsKeptForTheSameContentOnly()
    {
        var path = Batch("a.tixbat", Line("/a/um.tix"), Line("/a/dois.tix"));
        DocumentBatches.Open(path);
        var at = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        BatchStops.Save(DocumentBatches.KnownPath(path), 1, 7, 20, true, at);              // guardarPontoLote
        Assert.Equal(new BatchStop(1, 7, 20, true, at), BatchStops.Get(path));              // pontoLote, --resume
        BatchStops.Forget(path);                                                            // esquecerPontoLote
        Assert.Null(BatchStops.Get(path));

        BatchStops.Save(path, 0, 1, null, false, at);
        Batch("a.tixbat", Line("/a/um.tix"));                                               // edited: the stop goes
        Assert.Null(BatchStops.Get(path));
        Assert.Equal(Texts.DocBatchInvalid, Page.Refusal(() => BatchStops.Save(path, 1, 1, null, false, at)));
    }

    [Theory]
    [InlineData(0, 1, "null", true)]
    [InlineData(0, 0, "null", false)]
    [InlineData(-1, 1, "null", false)]
    [InlineData(0, 1, "0", false)]
    public void StopsSaveWouldRefuseAreDroppedOnLoad(int line, int item, string items, bool kept)
    {
        var path = Batch("b.tixbat", Line("/a/um.tix"));
        WriteStops(Stop(path, line, item, items, "2025-01-01T00:00:00Z"));
        Assert.Equal(kept, BatchStops.Get(path) != null);
    }

    [Fact]
    public void ADamagedFileIsNoStop()
    {
        var path = Batch("c.tixbat", Line("/a/um.tix"));
        // A stop file that is not valid JSON reads as no stop instead of throwing.
        File.WriteAllText(Path.Combine(_data.Root, "lotes-interrompidos.json"), "{estragado");
        Assert.Null(BatchStops.Get(path));
    }

    static string Stop(string path, int line, int item, string items, string at)
    {
        // Builds one entry of the stop file: the batch's full path in upper case, the fingerprint
        // of its parsed content (X when the file is gone), line, item, item count, a false records
        // flag and the time; the first theory case still finds the entry with the path
        // upper-cased.
        var fingerprint = File.Exists(path) ? BatchStops.Fingerprint(DocumentBatches.Parse(File.ReadAllText(path))) : "X";
        return "{\"lote\":" + Page.Quoted(Path.GetFullPath(path).ToUpperInvariant()) + ",\"impressao\":\"" + fingerprint
            + "\",\"linha\":" + line + ",\"etiqueta\":" + item + ",\"etiquetas\":" + items + ",\"registos\":false,\"quando\":\"" + at + "\"}";
    }

    /// <summary>
    /// Writes the stop file lotes-interrompidos.json into the overridden folder, with the entries
    /// under lotes.
    /// </summary>
    void WriteStops(params string[] stops)
        => File.WriteAllText(Path.Combine(_data.Root, "lotes-interrompidos.json"), "{\"lotes\":[" + string.Join(",", stops) + "]}");

    [Fact]
    public void ReportsNeverOverwriteAndKeepTheNewestOnes()
    {
        // Fills the report folder with MaxReports old files, each a minute newer than the one
        // before.
        Directory.CreateDirectory(BatchReports.Folder);
        for (var i = 0; i < BatchReports.MaxReports; i++)
        {
            var old = Path.Combine(BatchReports.Folder, $"velho {i:00}.txt");
            File.WriteAllText(old, "");
            File.SetLastWriteTimeUtc(old, new DateTime(2020, 1, 1).AddMinutes(i));
        }
        var now = new DateTime(2025, 3, 4, 5, 6, 7);
        // The report name is the batch name without its extension, with . and : turned into _,
        // followed by the time; a name with nothing left uses DocBatchDefaultName.
        Assert.Equal("a_b_c 2025-03-04 05-06-07.txt", BatchReports.FileName("/x/a.b:c.TIXBAT", now));
        Assert.Equal(Texts.DocBatchDefaultName + " 2025-03-04 05-06-07.txt", BatchReports.FileName("/x/...tixbat", now));
        // A second report at the same time gets a (2) suffix instead of overwriting the first, and
        // report lines end with Environment.NewLine. With MaxReports + 2 files, the two oldest
        // (velho 00 and velho 01) are deleted and velho 02 stays.
        var first = BatchReports.Write("/x/turno.tixbat", "linha 1\nlinha 2", now);
        var second = BatchReports.Write("/x/turno.tixbat", "outra", now);
        Assert.EndsWith("turno 2025-03-04 05-06-07 (2).txt", second);
        Assert.Equal("linha 1" + Environment.NewLine + "linha 2" + Environment.NewLine, File.ReadAllText(first!));
        Assert.Equal(BatchReports.MaxReports, Directory.GetFiles(BatchReports.Folder, "*.txt").Length);
        Assert.False(File.Exists(Path.Combine(BatchReports.Folder, "velho 01.txt")));
        Assert.True(File.Exists(Path.Combine(BatchReports.Folder, "velho 02.txt")));

        // The notice takes the first non-empty line, trimmed, and adds DocBatchNoticeClick when
        // the flag is true; a 300-character line is cut to 250.
        Assert.Equal("3 de 4 impressos " + Texts.DocBatchNoticeClick, BatchNotice.Text("\n 3 de 4 impressos \nlinha 2", true));
        Assert.Equal(250, BatchNotice.Text(new string('a', 300), false).Length);
    }
}
