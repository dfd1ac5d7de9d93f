/*
 * Exercises OperatorMode, the locked-down mode in which a password-protected profile decides which
 * folder, printers and jobs can be used. Each test saves the profile with Save or SaveReply into a
 * temporary folder. It then switches OperatorMode.Active and checks what is allowed or refused.
 * Refusals are InvalidOperationException whose message must equal a Texts entry. The constructor
 * and Dispose reset Active, the Clock and the data and XDG folders, because all of these are
 * static. The Global collection stops xUnit from running these classes in parallel with each
 * other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

// O operador.json fica sempre na pasta predefinida (DesktopSettings.TestMode é falso), que no Mono
// é a do XDG_DATA_HOME: os testes apontam-na para uma pasta temporária.
[Collection("Global")]
public sealed class OperatorTests : IDisposable
{
    const string Password = "segredo1";

    /// <summary>
    /// A new GUID per instance, so every test gets its own root. Dispose deletes it recursively.
    /// </summary>
    readonly string _temp = Path.Combine(Path.GetTempPath(), "fenvaza-operador-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value before it is
    /// overwritten, and Dispose can put it back.
    /// </summary>
    readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string? _data = DesktopSettings.CustomDataFolder;
    readonly string _folder;

    public OperatorTests()
    {
        // The operator's documents folder inside the root. FullName gives the absolute path that
        // Save stores and that DocumentReply compares against.
        _folder = Directory.CreateDirectory(Path.Combine(_temp, "documentos")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp);
        DesktopSettings.UseDataFolder(_temp);
        // Each test starts outside operator mode, whatever an earlier test left behind.
        OperatorMode.Active = false;
    }

    public void Dispose()
    {
        OperatorMode.Active = false;
        // The page test replaces Clock with a fixed time. Putting UtcNow back stops that frozen
        // time from affecting the waiting period in later tests.
        OperatorMode.Clock = () => DateTime.UtcNow;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        // Restores whatever CustomDataFolder held before, which may be null. The ! only silences
        // the nullable warning.
        DesktopSettings.UseDataFolder(_data!);
        Directory.Delete(_temp, true);
    }

    /// <summary>
    /// Being a property, this is recomputed on every use from the current DefaultUserFolder.
    /// </summary>
    static string FilePath => Path.Combine(DesktopSettings.DefaultUserFolder, "operador.json");

    /// <summary>
    /// Assert.Throws requires exactly InvalidOperationException, not a subclass. It returns the
    /// exception so the message can be compared.
    /// </summary>
    static Exception Refused(Action action) => Assert.Throws<InvalidOperationException>(action);

    [Fact]
    public void SavedPasswordIsVerifiedAndKeptOutOfFileAndText()
    {
        Assert.StartsWith(_temp, FilePath);
        // A short password is refused. The expected message is built from MinPassword rather than
        // a fixed number.
        Assert.Equal(Texts.OperatorPasswordShort(OperatorMode.MinPassword), Refused(() => OperatorMode.Save(_folder, false, "curta")).Message);

        var saved = OperatorMode.Save(_folder, true, Password, new[] { "Zebra" });
        var read = OperatorMode.Load()!;
        // Comparing tuples checks folder, the Always flag, salt, hash and the single printer in
        // one assertion.
        Assert.Equal((saved.Folder, true, saved.Salt, saved.Hash, "Zebra"), (read.Folder, read.Always, read.Salt, read.Hash, read.Printers!.Single()));
        Assert.True(OperatorMode.Verify(read, Password));
        Assert.False(OperatorMode.Verify(read, "segredo2"));
        // The raw file text must not contain the Hash string as it is read back, so the file does
        // not store the hash in that form.
        Assert.DoesNotContain(read.Hash, File.ReadAllText(FilePath));
    }

    [Fact]
    public void StartReadsTheFileOrSaysWhyNot()
    {
        var none = new string[0];
        var forced = new[] { "--operador" };
        // Replaces the delay that Start would otherwise wait, so the test never sleeps.
        Action<TimeSpan> noWait = _ => { };
        Assert.Equal(new OperatorStart(false, null), OperatorMode.Start(none, 2, noWait));
        // With no file, a plain start stays off silently, but --operador asks for the mode and
        // gets the not-defined message.
        Assert.Equal(new OperatorStart(false, Texts.OperatorNotDefined), OperatorMode.Start(forced, 2, noWait));

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Broken JSON yields the unreadable-file message even without --operador.
        File.WriteAllText(FilePath, "{ estragado");
        Assert.Equal(new OperatorStart(false, Texts.OperatorFileUnreadable(FilePath)), OperatorMode.Start(none, 2, noWait));

        OperatorMode.Save(_folder, false, Password);
        // The saved profile has Always false, so only the forced start on the next line turns the
        // mode on.
        Assert.Equal(new OperatorStart(false, null), OperatorMode.Start(none, 2, noWait));
        Assert.Equal(new OperatorStart(true, null), OperatorMode.Start(forced, 2, noWait));
    }

    [Fact]
    public void PageEntersAndLeavesWithThePasswordAndWaitsAfterWrongOnes()
    {
        // A fixed clock lets the test control the wait after wrong passwords by moving now.
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        OperatorMode.Clock = () => now;
        // The keys are the ones the page sends. With entrar true, saving also activates the mode.
        OperatorMode.SaveReply(new Dictionary<string, object> { ["pasta"] = _folder, ["palavraPasse"] = Password, ["entrar"] = true });
        Assert.True(OperatorMode.Active);
        // Checks the reply's text form rather than a typed property.
        Assert.Contains("configured = True", OperatorMode.Reply().ToString());

        var wrong = new Dictionary<string, object> { ["palavraPasse"] = "errada!" };
        var right = new Dictionary<string, object> { ["palavraPasse"] = Password };
        // Each of three wrong passwords gives the plain wrong-password message.
        for (var i = 0; i < 3; i++)
            Assert.Equal(Texts.OperatorWrongPassword, Refused(() => OperatorMode.ExitReply(wrong)).Message);
        Assert.Equal(Texts.OperatorTooManyAttempts(1), Refused(() => OperatorMode.ExitReply(right)).Message);
        // The mode is still active, so the refusal did not exit it.
        Assert.True(OperatorMode.Active);

        now = now.AddSeconds(1);
        OperatorMode.ExitReply(right);
        Assert.False(OperatorMode.Active);
    }

    [Fact]
    public void OperatorModeLimitsThePrinters()
    {
        var pdf = ("Microsoft Print to PDF", "PORTPROMPT:", true);
        var zebra = ("Zebra GK420d", "USB001", false);
        var hp = ("HP LaserJet", "IP_10.0.0.9", false);
        var queues = new List<(string Name, string Port, bool Default)> { pdf, zebra, hp };
        // Only the name, the default flag and the port differ between the three queues.
        var infos = queues.Select(q => new PrinterInfo(q.Name, q.Default, false, null, null, null, null, "", new List<string>(), q.Port)).ToList();

        OperatorMode.Save(_folder, false, Password);
        OperatorMode.Active = true;
        // With no printer list saved, active mode leaves out the first queue and keeps the other
        // two in their order.
        Assert.Equal(new[] { "Zebra GK420d", "HP LaserJet" }, OperatorMode.FilterPrinters(infos).Select(p => p.Name));
        // An allowed printer passes without throwing.
        OperatorMode.RequirePrinter("HP LaserJet", () => queues);
        // A blank name resolves to the default queue. That queue is refused, and the message names
        // it.
        Assert.Equal(Texts.OperatorPrinterRefused("Microsoft Print to PDF"), Refused(() => OperatorMode.RequirePrinter(" ", () => queues)).Message);

        // Com impressoras escolhidas, só essas.
        OperatorMode.Save(_folder, false, Password, new[] { "zebra gk420d" });
        // The saved name differs in case from the installed one and still matches, so the list now
        // keeps only that queue.
        Assert.Equal(new[] { "Zebra GK420d" }, OperatorMode.FilterPrinters(infos).Select(p => p.Name));
        OperatorMode.RequirePrinter("Zebra GK420d", () => queues);
        // A printer that is installed but not in the saved list is refused.
        Assert.Equal(Texts.OperatorPrinterRefused("HP LaserJet"), Refused(() => OperatorMode.RequirePrinter("HP LaserJet", () => queues)).Message);
    }

    [Fact]
    public void PrintJobsRunAndReportButPdfJobsAndBatchesAreRefused()
    {
        // PrintJob is a record, so the next line copies it with only Pdf changed.
        var print = new PrintJob(Path.Combine(_folder, "a.tix"), null, null, 1, 1, null);
        var pdf = print with { Pdf = Path.Combine(_temp, "a.pdf") };
        // Outside operator mode a PDF job is not refused.
        Assert.Null(OperatorMode.RefuseJob(pdf));

        OperatorMode.Active = true;
        Assert.Null(OperatorMode.RefuseJob(print));
        Assert.Null(BridgeRequests.OperatorRefusal("trabalho"));
        Assert.Null(BridgeRequests.OperatorRefusal("trabalhoFeito"));
        // Inside the mode a PDF job gets a WatchResult with code 2 and the no-PDF text. The bridge
        // refuses the PDF request while allowing the plain job requests.
        Assert.Equal(new WatchResult(2, Texts.OperatorNoPdf), OperatorMode.RefuseJob(pdf));
        Assert.NotNull(BridgeRequests.OperatorRefusal("gravarPdfTrabalho"));
        // Entries ending in .tixbat are removed, and dropped reports that at least one was
        // removed.
        var (kept, dropped) = OperatorMode.WithoutBatches(new[] { "a.tix", "b.tixbat" });
        Assert.Equal(new[] { "a.tix" }, kept);
        Assert.True(dropped);
    }

    [Fact]
    public void DocumentsComeOnlyFromTheOperatorFolder()
    {
        // Written out of order, with one non-.tix file among them.
        foreach (var name in new[] { "b.tix", "a.tix", "notas.txt" })
            File.WriteAllText(Path.Combine(_folder, name), "x");
        var outside = Path.Combine(_temp, "fora.tix");
        File.WriteAllText(outside, "x");
        OperatorMode.Save(_folder, false, Password);
        // Listing is refused while inactive, even though a profile exists.
        Assert.Equal(Texts.OperatorNotActive, Refused(() => OperatorMode.DocumentsReply()).Message);

        OperatorMode.Active = true;
        // The reply goes through the program's JSON the way the page would receive it, and the
        // list comes back as an ArrayList of dictionaries.
        var listed = Json.ParseObject(Json.Serialize(OperatorMode.DocumentsReply()))["documentos"] as System.Collections.ArrayList;
        // Only .tix files are listed, sorted by name.
        Assert.Equal(new[] { "a.tix", "b.tix" }, listed!.Cast<Dictionary<string, object>>().Select(d => d["name"]));
        var info = (Dictionary<string, object?>)OperatorMode.DocumentReply(new Dictionary<string, object> { ["caminho"] = Path.Combine(_folder, "a.tix") });
        Assert.Equal("a.tix", info["name"]);
        // A .tix file in the parent folder is still refused, because it is not inside the operator
        // folder.
        Assert.Equal(Texts.OperatorDocumentNotInFolder,
            Refused(() => OperatorMode.DocumentReply(new Dictionary<string, object> { ["caminho"] = outside })).Message);
    }
}
