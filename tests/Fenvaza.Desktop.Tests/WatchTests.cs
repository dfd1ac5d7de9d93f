/*
 * Tests the folder watcher and the saved list of watched folders against a fresh temporary
 * directory per test, which holds an input folder, a model document and a data folder set through
 * DesktopSettings. Dispose restores the previous data folder and deletes the directory. The
 * watcher is built without a timer, so each test advances it by calling TickAsync. Its runner
 * records every WatchItem and the text of its records file, then returns one fixed WatchResult, so
 * tests check both what was handed to a job and where the input file was moved afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

/// <summary>
/// The tests change the process-wide data folder, so they share this collection to keep xUnit from
/// running them in parallel with other tests in it.
/// </summary>
[Collection("Global")]
public sealed class WatchTests : IDisposable
{
    /// <summary>
    /// Fixed clock handed to the watcher, so the status's LastAtUtc can be compared exactly.
    /// </summary>
    static readonly DateTime At = new(2026, 6, 1, 9, 30, 0, DateTimeKind.Utc);

    readonly string _temp = Path.Combine(Path.GetTempPath(), "fenvaza-vigiadas-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read before the constructor replaces the data folder, so Dispose can restore it.
    /// </summary>
    readonly string? _data = DesktopSettings.CustomDataFolder;
    readonly string _in;
    readonly string _document;
    readonly List<WatchItem> _runs = new();

    public WatchTests()
    {
        _in = Directory.CreateDirectory(Path.Combine(_temp, "entrada")).FullName;
        _document = Path.Combine(_temp, "modelo.tix");
        File.WriteAllText(_document, "{}");
        // Points the data folder inside the temporary directory, so anything stored there is
        // deleted with it.
        DesktopSettings.UseDataFolder(Path.Combine(_temp, "dados"));
    }

    public void Dispose()
    {
        DesktopSettings.UseDataFolder(_data!);
        // Recursive delete also removes the done and error subfolders that the watcher creates.
        Directory.Delete(_temp, true);
    }

    /// <summary>Um vigia sem temporizador cujos trabalhos acabam com este resultado; guarda o que lhe chega e o conteúdo dos registos.</summary>
    FolderWatcher Watcher(WatchResult result, List<string>? records = null) =>
        new((item, _) =>
        {
            _runs.Add(item);
            // The records file is read during the run because it no longer exists once the job is
            // over, as StableCsvIsRunFromACopyAndMovedByItsResult checks.
            if (item.Records != null) records?.Add(File.ReadAllText(item.Records));
            return Task.FromResult(result);
        }, () => null, () => At, timer: false);

    string Write(string name, string content)
    {
        var path = Path.Combine(_in, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Theory]
    [InlineData(0, "Impressas 2 etiquetas.", WatchedFolders.DoneFolder)]
    [InlineData(1, "", WatchedFolders.ErrorFolder)]
    public async Task StableCsvIsRunFromACopyAndMovedByItsResult(int code, string message, string subfolder)
    {
        var records = new List<string>();
        using var watcher = Watcher(new WatchResult(code, message), records);
        watcher.Use(new[] { new WatchedFolder(_in, _document, "Zebra") });
        Write("etiquetas.csv", "codigo;nome\n1;A\n2;B\n");

        // The first tick only notes the file; it is run when a later tick finds it unchanged.
        await watcher.TickAsync();
        Assert.Empty(_runs);
        await watcher.TickAsync();

        var item = Assert.Single(_runs);
        Assert.Equal((_document, "Zebra", "codigo;nome\n1;A\n2;B\n"), (item.Document, item.Printer, records.Single()));
        Assert.False(File.Exists(item.Records));
        // After the run the input folder holds only the original file, moved into the subfolder
        // chosen by the exit code, and the records copy is gone.
        Assert.Equal(new[] { Path.Combine(_in, subfolder, "etiquetas.csv") }, Directory.GetFiles(_in, "*", SearchOption.AllDirectories));
        var status = Assert.Single(watcher.Status());
        // With exit code 1 and an empty message, the status counts one error and falls back to
        // Texts.WatchExitCode(1); with code 0 it counts one done and keeps the message.
        Assert.Equal((code == 0 ? 1 : 0, code == 0 ? 0 : 1, "etiquetas.csv", message == "" ? Texts.WatchExitCode(1) : message, (DateTime?)At, "watching"),
            (status.Done, status.Errors, status.LastFile, status.LastMessage, status.LastAtUtc, status.State));
    }

    [Fact]
    public async Task FileStillChangingIsNotTaken()
    {
        using var watcher = Watcher(new WatchResult(0, "ok"));
        watcher.Use(new[] { new WatchedFolder(_in, _document, null!) });
        var path = Write("etiquetas.txt", "1");
        await watcher.TickAsync();
        // The append changes the file between ticks, so the second tick waits again and only the
        // third, which sees no change, runs it.
        File.AppendAllText(path, "\n2");
        await watcher.TickAsync();
        Assert.Empty(_runs);
        await watcher.TickAsync();
        Assert.Single(_runs);
    }

    [Fact]
    public async Task BrokenJsonEndsInTheErrorFolderWithoutRunning()
    {
        using var watcher = Watcher(new WatchResult(0, "ok"));
        watcher.Use(new[] { new WatchedFolder(_in, _document, null!) });
        // Truncated JSON is moved to the error folder and counted as an error without the runner
        // being called.
        Write("pedido.json", "{ \"registos\": ");
        await watcher.TickAsync();
        await watcher.TickAsync();

        Assert.Empty(_runs);
        Assert.True(File.Exists(Path.Combine(_in, WatchedFolders.ErrorFolder, "pedido.json")));
        var status = Assert.Single(watcher.Status());
        Assert.Equal((0, 1, Texts.WatchJsonInvalid("pedido.json")), (status.Done, status.Errors, status.LastMessage));
    }

    [Fact]
    public async Task BatchRunsFromItsOwnPath()
    {
        using var watcher = Watcher(new WatchResult(0, "ok"));
        var folder = new WatchedFolder(_in, _document, null!);
        watcher.Use(new[] { folder });
        // A .tixbat file is handed to the runner as the document itself, in place of the folder's
        // model, and From carries the folder it came from.
        var batch = Write("turno.tixbat", "{}");
        await watcher.TickAsync();
        await watcher.TickAsync();

        var item = Assert.Single(_runs);
        Assert.Equal((batch, folder), (item.Document, item.From));
        Assert.True(File.Exists(Path.Combine(_in, WatchedFolders.DoneFolder, "turno.tixbat")));
    }

    [Fact]
    public void WatchedFoldersAreSavedReadAndRemoved()
    {
        WatchedFolders.Save(new WatchedFolder(_in, _document, "HP", false));
        // The same folder written with "." and a printer padded with whitespace replaces the first
        // entry, so one entry remains, with the path normalised and the printer trimmed.
        var saved = WatchedFolders.Save(new WatchedFolder(Path.Combine(_temp, ".", "entrada"), _document, " Zebra\t"));
        Assert.Equal(new WatchedFolder(_in, _document, "Zebra"), Assert.Single(saved));
        Assert.Equal(saved, WatchedFolders.List());
        Assert.Equal(Texts.WatchDocumentMissing, Assert.Throws<InvalidOperationException>(
            () => WatchedFolders.Save(new WatchedFolder(_in, Path.Combine(_temp, "falta.tix"), null!))).Message);

        // Remove returns the list that remains.
        Assert.Empty(WatchedFolders.Remove(_in));
        Assert.Empty(WatchedFolders.List());
    }

    [Fact]
    public void ParseDropsWhatIsIncompleteAndKeepsAtMostTheLimit()
    {
        // Truncated JSON gives an empty list rather than an exception.
        Assert.Empty(WatchedFolders.Parse("{ \"pastas\": ["));
        // Kept: the first entry, whose printer loses its spaces and control character to become
        // "Z", and the last, with soDaPasta false. Dropped: the blank folder, the entry without a
        // folder, and the bare string.
        var parsed = WatchedFolders.Parse("{\"pastas\":[{\"pasta\":\"/a\",\"documento\":\"/a/m.tix\",\"impressora\":\" Z\\u0001 \"},"
            + "{\"pasta\":\" \",\"documento\":\"/m.tix\"},{\"documento\":\"/m.tix\"},\"lixo\","
            + "{\"pasta\":\"/b\",\"documento\":\"/b/m.tix\",\"soDaPasta\":false}]}");
        Assert.Equal(new[] { new WatchedFolder("/a", "/a/m.tix", "Z"), new WatchedFolder("/b", "/b/m.tix", null!, false) }, parsed);

        var many = Enumerable.Range(0, WatchedFolders.MaxFolders + 3).Select(i => $"{{\"pasta\":\"/p{i}\",\"documento\":\"/m.tix\"}}");
        // The leading entry has no document, so it is dropped and does not count toward the limit;
        // of the MaxFolders + 3 valid entries only the first MaxFolders remain.
        var kept = WatchedFolders.Parse("{\"pastas\":[{\"pasta\":\"/x\"}," + string.Join(",", many) + "]}");
        Assert.Equal(Enumerable.Range(0, WatchedFolders.MaxFolders).Select(i => "/p" + i), kept.Select(w => w.Folder));
    }
}
