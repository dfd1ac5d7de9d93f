/*
 * Exercises PrintHistory, which keeps printed jobs in day folders under a static Folder, with an
 * index file for each day. The constructor points Folder at a temporary data root. Dispose
 * restores Folder and MaxTotalBytes, and the Global collection keeps other tests from running
 * while these statics are changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

[Collection("Global")]
public sealed class HistoryTests : IDisposable
{
    readonly TempData _data = new();
    readonly string _folder = PrintHistory.Folder;
    readonly long _maxTotal = PrintHistory.MaxTotalBytes;

    public HistoryTests() => PrintHistory.Folder = Path.Combine(_data.Root, "impressoes");

    public void Dispose()
    {
        PrintHistory.Folder = _folder;
        PrintHistory.MaxTotalBytes = _maxTotal;
        _data.Dispose();
    }

    /// <summary>
    /// A summary naming the printer and batch, plus the job itself under 'trabalho'. The stored job
    /// is what makes the entry reprintable.
    /// </summary>
    const string Print = "{'resumo':{'documento':'Caixa','impressora':'Zebra','etiquetas':12,'copias':2,'resultado':'falhou',"
        + "'mensagem':'sem papel','lote':'Turno'},'trabalho':{'pages':[1]}}";

    [Fact]
    public void SavedPrintIsListedAndReadBack()
    {
        var id = (string)Page.Reply(PrintHistory.SaveReply(Page.Message(Print)))["id"];             // gravarHistorico

        // 'zeb' matches the printer 'Zebra' regardless of case.
        var listed = (ArrayList)Page.Reply(PrintHistory.ListReply(Page.Message("{'texto':'zeb'}")))["entradas"];   // historico
        var entry = (Dictionary<string, object>)Assert.Single(listed)!;
        Assert.Equal(id, entry["id"]);
        Assert.Equal(("Caixa", 12, 2, "falhou", "sem papel", true, "Turno", Environment.UserName),
            (entry["documento"], entry["etiquetas"], entry["copias"], entry["resultado"], entry["mensagem"], entry["reimprimir"], entry["lote"], entry["utilizador"]));
        Assert.Empty((ArrayList)Page.Reply(PrintHistory.ListReply(Page.Message("{'texto':'nada disto'}")))["entradas"]);

        Assert.Equal("{\"pages\":[1]}", Page.Reply(PrintHistory.EntryReply(Page.Message("{'entrada':'" + id + "'}")))["entrada"]);   // entradaHistorico
        // An id that climbs out of the folder is answered as a missing entry.
        Assert.Equal(Texts.HistoryMissing, Page.Refusal(() => PrintHistory.EntryReply(Page.Message("{'entrada':'../../../etc/passwd'}"))));
        Assert.Equal(Texts.HistoryInvalid, Page.Refusal(() => PrintHistory.SaveReply(Page.Message("{'trabalho':{}}"))));
    }

    [Fact]
    public void EntrySavedUnderAThaiCalendarIsFound()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // The Thai culture uses the Buddhist calendar, whose year differs from the Gregorian
            // one. The id must therefore be made and read back without depending on the current
            // culture.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            var id = (string)Page.Reply(PrintHistory.SaveReply(Page.Message(Print)))["id"];
            Assert.NotNull(Page.Reply(PrintHistory.EntryReply(Page.Message("{'entrada':'" + id + "'}")))["entrada"]);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void OldDaysGoAndTheSizeCapTakesTheReprintFiles()
    {
        var now = DateTime.UtcNow;
        var old = PrintHistory.Save(Page.Message(Print), now.AddDays(-(DesktopSettings.DefaultHistoryDays + 5)), "ana");
        Assert.NotNull(PrintHistory.Read(old));

        // A cap of one byte forces the size cleanup on the next save. The cleanup removes reprint
        // files, even the new entry's, while that entry's summary stays listed.
        PrintHistory.MaxTotalBytes = 1;
        var id = PrintHistory.Save(Page.Message(Print), now, "ana");
        Assert.Null(PrintHistory.Read(old));
        // The id starts with yyyyMMdd, and the expired entry's whole day folder must be gone.
        Assert.False(Directory.Exists(Path.Combine(PrintHistory.Folder, old.Substring(0, 4) + "-" + old.Substring(4, 2) + "-" + old.Substring(6, 2))));
        Assert.Null(PrintHistory.Read(id));

        var index = Path.Combine(PrintHistory.Folder, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "indice.jsonl");
        // A damaged index line is skipped, not fatal, and the good line before it is still listed.
        File.AppendAllText(index, "{estragado\n");
        var summary = Assert.Single(PrintHistory.List(now.AddDays(-1), now.AddDays(1), ""));
        Assert.Equal(id, summary.Id);
        Assert.False(summary.CanReprint);
    }
}
