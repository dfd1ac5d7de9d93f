/*
 * Tests two parts of error reporting. ErrorReports.Body strips paths, e-mail addresses, printer
 * names and connection secrets from a report, caps its lines, and drops a report with no message.
 * Crashes keeps one crash file in a folder and treats it as pending until MarkSeen gets its id.
 * xUnit builds a new instance for each test, so each test has its own temporary folder, which
 * Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

public sealed class ErrorReportTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "fenvaza-falhas-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void ReportLeavesOutWhatPointsAtTheUser()
    {
        // The printer names to hide are passed separately from the report. The 250 lines must come
        // back cut to MaxLines, and each kept line is still redacted.
        var body = ErrorReports.Body(new Dictionary<string, object?>
        {
            ["mensagem"] = @"Falhou C:\Users\ana\Documentos\caixas.tix para ana@empresa.pt na Zebra Armazém",
            ["linhas"] = Enumerable.Range(0, 250).Select(i => $"linha {i} Server=sql01;Password=segredo").Cast<object>().ToArray(),
            ["versao"] = "1.2.3",
            ["lingua"] = "pt-PT",
        }, new[] { "Zebra Armazém" })!;

        Assert.Equal("Falhou <caminho> para <email> na <impressora>", body["mensagem"]);
        var lines = (List<string>)body["linhas"]!;
        Assert.Equal(ErrorReports.MaxLines, lines.Count);
        Assert.Equal("linha 0 Server=<servidor>;Password=<credencial>", lines[0]);
        Assert.Equal("1.2.3", body["versao"]);
    }

    [Theory]
    [InlineData("   ")]
    [InlineData(null)]
    public void ReportWithoutMessageIsNotSent(string? message)
        => Assert.Null(ErrorReports.Body(new Dictionary<string, object?> { ["mensagem"] = message }));

    [Fact]
    public void CrashIsShownUntilTheOperatorHasSeenIt()
    {
        Assert.Null(Crashes.Pending(_folder));
        // A 5000-character message must be stored cut to MaxMessageChars. The UTC time must reach
        // the reply as an ISO string ending in Z.
        Crashes.Record(_folder, new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc), "editor", new string('x', 5000), "pilha");

        var crash = Crashes.Pending(_folder)!;
        Assert.Equal(("editor", Crashes.MaxMessageChars, "pilha"), (crash.Source, crash.Message.Length, crash.Stack));
        var reply = Json.Serialize(Crashes.Reply(crash));
        Assert.Contains("\"quando\":\"2026-03-04T05:06:07Z\"", reply);

        Assert.False(Crashes.MarkSeen(_folder, "outra"));
        Assert.True(Crashes.MarkSeen(_folder, crash.Id));
        Assert.Null(Crashes.Pending(_folder));
        Assert.True(Crashes.Read(_folder)!.Seen);
    }

    [Fact]
    public void UnreadableCrashFileReadsAsNoCrash()
    {
        Directory.CreateDirectory(_folder);
        // An empty id makes the file count as no pending crash. Text that is not JSON makes Read
        // return null instead of throwing.
        File.WriteAllText(Crashes.FilePath(_folder), "{\"id\":\"\",\"mensagem\":\"x\"}");
        Assert.Null(Crashes.Pending(_folder));
        File.WriteAllText(Crashes.FilePath(_folder), "não é json");
        Assert.Null(Crashes.Read(_folder));
    }
}
