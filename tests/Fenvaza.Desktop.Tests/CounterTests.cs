/*
 * Tests for the numbering counters a document keeps: reserving ranges, handing back unused
 * numbers, reading and setting the next value, daily restarts, damaged files, limits and bad
 * requests. The constructor creates a document and passes it to DocumentFiles.Remember, because
 * counters are refused for a document that was not remembered, as the stranger case shows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

[Collection("Global")]
public sealed class CounterTests : IDisposable
{
    readonly TempData _data = new();
    readonly string _document;

    public CounterTests()
    {
        _document = _data.File("caixa.tix", "{}");
        DocumentFiles.Remember(_document);   // an opened document may keep counters
    }

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Adds the test document's path to the given fields, as the page would send them.
    /// </summary>
    Dictionary<string, object> Message(string json) => Page.Message("{'path':" + Page.Quoted(_document) + "," + json + "}");

    /// <summary>
    /// Takes the first element of the named list in a page reply.
    /// </summary>
    static Dictionary<string, object> First(object reply, string list) => (Dictionary<string, object>)((ArrayList)Page.Reply(reply)[list])[0]!;

    [Fact]
    public void ReservedNumbersFollowOnAndComeBackOnlyWhenLast()
    {
        var now = new DateTime(2025, 6, 1, 10, 0, 0);
        // With 10 items and a step of 2, each reservation covers 20 numbers: the first gets 100 to
        // 120, the next 120 to 140, so fim is the next free number.
        const string reserve = "'etiquetas':10,'contadores':[{'nome':'lote','inicio':100,'passo':2,'recomeco':'never'}]";
        var first = First(Counters.ReserveReply(Message(reserve), now), "reservas");             // reservarContadores
        var second = First(Counters.ReserveReply(Message(reserve), now), "reservas");
        Assert.Equal((100, 120), (first["inicio"], first["fim"]));
        Assert.Equal((120, 140), (second["inicio"], second["fim"]));

        // A return is taken only when its fim is the counter's current end: fim 120 is refused
        // with 0 returned, while fim 140 sets the next value back to 126.
        Assert.Equal(0, Page.Reply(Counters.ReturnReply(Message("'reservas':[{'nome':'lote','fim':120,'proximo':104}]")))["devolvidos"]);   // devolverContadores
        Assert.Equal(1, Page.Reply(Counters.ReturnReply(Message("'reservas':[{'nome':'lote','fim':140,'proximo':126}]")))["devolvidos"]);
        var peeked = Page.Reply(Counters.PeekReply(Message("'x':0")));                                // contadores
        Assert.Equal(126, ((Dictionary<string, object>)((Dictionary<string, object>)peeked["contadores"])["lote"])["proximo"]);
        Assert.Equal(false, peeked["danificado"]);

        // SetReply replaces the next value outright: 7, although 126 was next.
        var set = Page.Reply(Counters.SetReply(Message("'nome':'lote','proximo':7"), now));          // definirContador
        Assert.Equal(7, ((Dictionary<string, object>)((Dictionary<string, object>)set["contadores"])["lote"])["proximo"]);

        var stranger = Page.Message("{'path':" + Page.Quoted(_data.File("outro.tix", "{}")) + "}");
        Assert.Equal(Texts.CountersNoDocument, Page.Refusal(() => Counters.PeekReply(stranger)));
    }

    [Fact]
    public void DailyCounterStartsAgainOnANewDay()
    {
        // At 23:00 and 23:30 on the same day, a daily counter goes on from 1 to 6 for 5 items; two
        // hours later it is a new day and starts again at 1. A never counter ignores a 40-day gap,
        // and 10 items from 1 end at 11.
        var day = new DateTime(2025, 6, 1, 23, 0, 0);
        var daily = new[] { new CounterRequest("dia", 1, 1, "daily") };
        Assert.Equal(1, Counters.Reserve(_document, daily, 5, day)[0].Base);
        Assert.Equal(6, Counters.Reserve(_document, daily, 5, day.AddMinutes(30))[0].Base);
        Assert.Equal(1, Counters.Reserve(_document, daily, 5, day.AddHours(2))[0].Base);
        Assert.Equal(11, Counters.Reserve(_document, new[] { new CounterRequest("sempre", 1, 1, "never") }, 10, day.AddDays(40))[0].End);
    }

    [Fact]
    public void DamagedFileIsFlaggedAndNeverOverwritten()
    {
        // On a damaged file, Peek flags it and Reserve refuses with the file's name, while the
        // file keeps its text and no .bloqueio file is left behind.
        var file = Counters.FileFor(_document);
        File.WriteAllText(file, "{estragado");
        Assert.True(Counters.Peek(_document).Damaged);
        Assert.Equal(Texts.CountersDamaged(Path.GetFileName(file)),
            Page.Refusal(() => Counters.Reserve(_document, new[] { new CounterRequest("a", Counters.MaxValue, 1, "never") }, 2, DateTime.Now)));
        Assert.Equal("{estragado", File.ReadAllText(file));
        Assert.False(File.Exists(file + ".bloqueio"));
    }

    [Fact]
    public void ADocumentKeepsAtMostItsStoredCountersAndRefusesMore()
    {
        // Reserves MaxCounters new names per call until the document holds MaxStored; one more
        // name is refused and the count stays at MaxStored.
        for (int i = 0; i < Counters.MaxStored; i += Counters.MaxCounters)
            Counters.Reserve(_document, Enumerable.Range(i, Counters.MaxCounters).Select(n => new CounterRequest("c" + n, 1, 1, "never")).ToList(), 1, DateTime.Now);

        Assert.Equal(Texts.CountersInvalid, Page.Refusal(() => Counters.Reserve(_document, new[] { new CounterRequest("mais", 1, 1, "never") }, 1, DateTime.Now)));
        Assert.Equal(Counters.MaxStored, Counters.Peek(_document).States.Count);
    }

    [Theory]
    [InlineData("a", 1, 1, 0)]
    [InlineData("a b", 1, 1, 1)]
    [InlineData("a", -1, 1, 1)]
    [InlineData("a", 1, 0, 1)]
    public void InvalidReservationsAreRefused(string name, long start, long step, long units)
        => Assert.Equal(Texts.CountersInvalid,
            Page.Refusal(() => Counters.Reserve(_document, new[] { new CounterRequest(name, start, step, "never") }, units, DateTime.Now)));
}
