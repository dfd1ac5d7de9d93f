/*
 * Tests how document files are opened, listed as recent, saved and recovered. Each test works
 * inside a TempData root that is disposed afterwards, and the class joins the Global collection
 * because the recent and known lists and the recovery folder are reached through static members. A
 * read returns base64 data and a stamp; a later write compares that stamp with the file on disk
 * and reports a conflict instead of overwriting. The recent list probes each path with a timeout,
 * so missing files drop out while unreachable or slow ones are only flagged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

[Collection("Global")]
public sealed class DocumentTests : IDisposable
{
    readonly TempData _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task OpenedDocumentIsListedUntilHiddenAndStillOpensFromTheKnownList()
    {
        var path = _data.File("Etiquetas/caixa.tix", "{\"v\":1}");
        // Reading a file also puts it first in the recent list, which the ListAsync call below
        // relies on.
        var info = (Dictionary<string, object?>)DocumentFiles.Read(path);   // openDialog, openDropped, ready
        Assert.Equal("fenvaza", info["format"]);
        Assert.Equal("{\"v\":1}", Encoding.UTF8.GetString(Convert.FromBase64String((string)info["data"]!)));
        // This stamp is what a later WriteKnown compares against to detect changes on disk.
        Assert.Equal(DocumentFiles.Stamp(path), info["stamp"]);

        var recent = await RecentFiles.ListAsync(DocumentFiles.RecentPaths, RecentFiles.Check, RecentFiles.CheckTimeout);
        Assert.Equal(path, recent.First().Path);
        Assert.False(recent.First().Unreachable);

        DocumentFiles.HideRecent(path);                                     // retirarRecente
        Assert.DoesNotContain(path, DocumentFiles.RecentPaths);
        // Hiding a path that is already hidden is refused with the not-in-recents text.
        Assert.Equal(Texts.NotInRecents, Page.Refusal(() => DocumentFiles.HideRecent(path)));
        // A hidden path is still in the known list, so opening it again is still authorised.
        Assert.Equal(path, DocumentFiles.AuthorizeRecent(path, DocumentFiles.KnownPaths));   // abrirRecente, abrirPasta
        // The folder is opened with the file selected, and the quotes keep a path with spaces
        // whole.
        Assert.Equal("/select,\"" + path + "\"", Explorer.SelectCommand(path).Arguments);

        DocumentFiles.Remember(path);                                       // opened again: back in the list
        Assert.Contains(path, DocumentFiles.RecentPaths);
    }

    [Fact]
    public void SavingOverAChangedOrDeletedFileReturnsTheConflict()
    {
        var path = _data.File("doc.tix", "um");
        var stamp = DocumentFiles.Stamp(path);
        File.WriteAllText(path, "outro texto");

        // The stamp no longer matches, so nothing is written and the conflict reports the file's
        // current size: 'outro texto' is 11 bytes.
        var changed = DocumentFiles.WriteKnown(path, "meu", stamp, overwrite: false);
        Assert.False(changed.Conflict!.Deleted);
        Assert.Equal(11, changed.Conflict.Size);
        Assert.Equal("outro texto", File.ReadAllText(path));

        // overwrite true writes despite the mismatch and returns the new stamp for the next save.
        var forced = DocumentFiles.WriteKnown(path, "meu", stamp, overwrite: true);
        Assert.Null(forced.Conflict);
        Assert.Equal(DocumentFiles.Stamp(path), forced.Stamp);
        Assert.Equal("meu", File.ReadAllText(path));

        File.Delete(path);
        // A deleted file comes back as a deleted conflict and is not recreated.
        Assert.True(DocumentFiles.WriteKnown(path, "meu", forced.Stamp, false).Conflict!.Deleted);
        Assert.False(File.Exists(path));
        // A path whose folder does not exist throws instead of reporting a conflict.
        Assert.ThrowsAny<InvalidOperationException>(() =>
            DocumentFiles.WriteKnown(Path.Combine(_data.Root, "nao-existe", "doc.tix"), "meu", "1:1", false));
    }

    [Fact]
    public void AtomicWriteLeavesAReadOnlyFileAndNoTemporary()
    {
        var path = _data.File("so-leitura.tix", "antes");
        File.SetAttributes(path, FileAttributes.ReadOnly);
        try
        {
            // A read-only target is refused with the read-only text; the file keeps its content
            // and no temporary is left beside it.
            Assert.Equal(Texts.ReadOnlyFile, Page.Refusal(() => DocumentFiles.WriteAtomic(path, new byte[] { 1 })));
            Assert.Equal("antes", File.ReadAllText(path));
            Assert.False(File.Exists(path + ".tmp-fenvaza"));
        }
        finally { File.SetAttributes(path, FileAttributes.Normal); }
    }

    [Fact]
    public void DroppedFilesKeepOnlyDocumentsOnce()
    {
        var tix = _data.File("a.tix");
        var pdf = _data.File("b.pdf");
        // Duplicates are compared without case and the first spelling is kept; a .txt file, a
        // relative path, null and a non-string are all dropped.
        var paths = DocumentFiles.DroppedPaths(new object?[] { tix, tix.ToUpperInvariant(), pdf, _data.File("c.txt"), "relativo.tix", null, 3 });
        Assert.Equal(new[] { tix, pdf }, paths);
        // When nothing usable is dropped, the call is refused with the drop text.
        Assert.Equal(Texts.DropDocument, Page.Refusal(() => DocumentFiles.DroppedPaths(new object?[] { _data.File("c.txt") })));
    }

    [Fact]
    public async Task RecentListDropsMissingFilesAndFlagsUnreachableOrSlowOnes()
    {
        var states = new Dictionary<string, RecentState>
        {
            ["/d/ok.tix"] = RecentState.Ok, ["/d/gone.tix"] = RecentState.Missing, ["/d/net.tix"] = RecentState.Unreachable,
        };
        // Set in finally releases the slow probe even if ListAsync or an assertion throws.
        var release = new ManualResetEventSlim();   // the slow check outlasts the timeout, then is let go
        List<RecentFile> list;
        try
        {
            list = await RecentFiles.ListAsync(
                new[] { "/d/ok.tix", "/d/gone.tix", "/d/net.tix", "/d/slow.tix", "/d/notes.pdf" },
                p =>
                {
                    if (p == "/d/slow.tix") release.Wait(TimeSpan.FromSeconds(10));
                    return states.TryGetValue(p, out var s) ? s : RecentState.Ok;
                },
                RecentFiles.CheckTimeout);
        }
        finally { release.Set(); }
        // Missing files and non-.tix names are dropped; an unreachable file and one whose probe
        // outlasts CheckTimeout stay in the original order, flagged unreachable.
        Assert.Equal(new[] { ("/d/ok.tix", false), ("/d/net.tix", true), ("/d/slow.tix", true) },
            list.Select(f => (f.Path, f.Unreachable)));
    }

    [Fact]
    public void RecoverySavesUnderACleanNameAndTakesInTheOldFolder()
    {
        var old = _data.File("Recuperados/antigo.tix", "velho");
        // The legacy folder's files move into the recovery folder, and the emptied legacy folder
        // is removed.
        RecoveryFiles.MigrateLegacyFolders(RecoveryFiles.Folder, RecoveryFiles.LegacyFolders());
        Assert.Equal("velho", File.ReadAllText(Path.Combine(RecoveryFiles.Folder, "antigo.tix")));
        Assert.False(Directory.Exists(Path.GetDirectoryName(old)));

        // A second old folder is merged in, without overwriting what is already there.
        _data.File("Recuperados/antigo.tix", "outro");
        _data.File("Recuperados/novo.tix", "n");
        RecoveryFiles.MigrateLegacyFolders(RecoveryFiles.Folder, RecoveryFiles.LegacyFolders());
        Assert.Equal("velho", File.ReadAllText(Path.Combine(RecoveryFiles.Folder, "antigo.tix")));
        Assert.True(File.Exists(Path.Combine(RecoveryFiles.Folder, "novo.tix")));
        // antigo.tix already exists in the target, so the second copy stays in the legacy folder,
        // which therefore survives.
        Assert.True(File.Exists(old));

        var local = new DateTime(2024, 5, 6, 7, 8, 0);
        var first = RecoveryFiles.Save(RecoveryFiles.Folder, " a/b.tix", "{}", local);
        var second = RecoveryFiles.Save(RecoveryFiles.Folder, " a/b.tix", "{}", local);
        // The name is trimmed, the slash becomes an underscore, the local time is appended as
        // yyyy-MM-dd HHhmm, and a clash gets ' (2)'.
        Assert.Equal("a_b 2024-05-06 07h08.tix", Path.GetFileName(first));
        Assert.Equal("a_b 2024-05-06 07h08 (2).tix", Path.GetFileName(second));
    }
}
