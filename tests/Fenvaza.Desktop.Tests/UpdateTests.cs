/*
 * Tests the self-update chain. Publish writes an exe and a manifest signed with a throwaway RSA
 * key into a temporary share. Check verifies them and stages the exe, Apply swaps it into place,
 * and Rollback puts the old one back. The program's own assembly serves as the new exe. The
 * constructor makes every exe read as unsigned and makes RunningExe point at that assembly.
 * Dispose undoes both, clears Policy and deletes the root. Check also accepts an https source, a
 * pair of channels, a failure back-off and a blocked version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

[Collection("Global")]
public sealed class UpdateTests : IDisposable
{
    // Um par de chaves só destes testes: assina o manifesto de teste, nada mais.
    static readonly RSACryptoServiceProvider Signer = new(1024) { PersistKeyInCsp = false };
    /// <summary>
    /// XML of the public part only, since false excludes the private parameters. Check verifies
    /// signatures against it.
    /// </summary>
    static readonly string Key = Signer.ToXmlString(false);
    // O próprio Fenvaza.exe serve de versão nova: o projeto fixa-lhe FileVersion 1.0.0.0.
    static readonly string NewExe = typeof(Updates).Assembly.Location;
    /// <summary>
    /// Old is below the published 1.0.0 and One equals it, so Old finds an update and One finds
    /// none.
    /// </summary>
    static readonly Version Old = new(0, 9, 0);
    static readonly Version One = new(1, 0, 0);
    const string ExeName = "Fenvaza-1.0.0.exe";

    /// <summary>
    /// A new root per instance holds the share, staging and program folders.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "fenvaza-atualizacoes-" + Guid.NewGuid().ToString("N"));
    string Share => Path.Combine(_root, "partilha");
    string Staging => Path.Combine(_root, "atualizacao");
    string StagedExe => Path.Combine(Staging, "Fenvaza.exe");

    public UpdateTests()
    {
        Directory.CreateDirectory(Share);
        // Every exe reads as unsigned unless a test overrides this, as the publisher row does.
        Updates.SignatureReader.Use(_ => new AuthenticodeInfo(AuthenticodeStatus.Unsigned, null));
        Updates.RunningExe.Use(() => NewExe);
    }

    public void Dispose()
    {
        Updates.SignatureReader.Use(null);
        Updates.RunningExe.Use(null);
        Policy.Use(null);
        Directory.Delete(_root, true);
    }

    /// <summary>Publica na pasta o executável e o seu manifesto assinado; <paramref name="change"/> estraga uma prova.</summary>
    static void Publish(string folder, string version, string? change = null)
    {
        // Each change value breaks exactly one proof: the version, the SHA-256, the size or the
        // signature.
        Directory.CreateDirectory(folder);
        var exe = File.ReadAllBytes(NewExe);
        File.WriteAllBytes(Path.Combine(folder, ExeName), exe);
        string sha;
        // Lower-case hex with no dashes, the format the manifest's sha256 field uses.
        using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(exe)).Replace("-", "").ToLowerInvariant();
        var manifest = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object>
        {
            ["versao"] = change == "version" ? "1.0.1" : version,
            ["ficheiro"] = ExeName,
            ["sha256"] = change == "sha" ? new string('0', 64) : sha,
            ["tamanho"] = exe.Length + (change == "size" ? 1 : 0),
            ["notas"] = "Novidades",
        }));
        // Signs the exact manifest bytes written below, with SHA-256 and PKCS#1 v1.5 padding.
        var signature = Signer.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Flipping one bit is enough to make the signature fail to verify.
        if (change == "signature") signature[10] ^= 1;
        File.WriteAllBytes(Path.Combine(folder, Updates.ManifestName), manifest);
        File.WriteAllText(Path.Combine(folder, Updates.SignatureName), Convert.ToBase64String(signature));
    }

    [Fact]
    public void CheckStagesANewerVersionAndClearsItWhenNotNewer()
    {
        Publish(Share, "1.0.0");
        // Um endereço http é recusado e a procura segue para a pasta.
        var ready = Updates.Check("http://127.0.0.1/atualizacoes | " + Share, Old, Key, Staging);
        Assert.Equal(UpdateStatus.Ready, ready.Status);
        Assert.Equal(One, ready.Manifest!.Version);
        Assert.Equal("Novidades", ready.Manifest.Notes);
        Assert.Equal(File.ReadAllBytes(NewExe), File.ReadAllBytes(StagedExe));
        // Staged verifies the staged copy again and reports its version.
        Assert.Equal(One, Updates.Staged(Staging, Old, Key)?.Version);

        // Once the share version is not newer, the result is UpToDate and the staging folder is
        // emptied.
        var same = Updates.Check(Share, One, Key, Staging);
        Assert.Equal(UpdateStatus.UpToDate, same.Status);
        Assert.Empty(Directory.GetFiles(Staging));
    }

    [Theory]
    [InlineData("signature", "assinatura errada")]
    [InlineData("size", "tamanho diferente do manifesto")]
    [InlineData("sha", "SHA-256 diferente do manifesto")]
    [InlineData("version", "versão do executável diferente da do manifesto")]
    [InlineData("publisher", "a versão nova está assinada por outro editor")]
    public void ABrokenProofIsInvalidAndStagesNothing(string change, string detail)
    {
        if (change == "publisher")
            Updates.SignatureReader.Use(_ => new AuthenticodeInfo(AuthenticodeStatus.Valid, "CN=Outro, O=Outro, C=PT"));
        Publish(Share, "1.0.0", change);
        var result = Updates.Check(Share, Old, Key, Staging);
        Assert.Equal(UpdateStatus.Invalid, result.Status);
        Assert.Equal(detail, result.Detail);
        // A failed proof leaves no staged exe behind.
        Assert.False(File.Exists(StagedExe));
    }

    [Fact]
    public void FailedDownloadsWaitLongerOnAutomaticRunsOnly()
    {
        // The SHA-256 is broken, so every attempt that actually runs fails.
        Publish(Share, "1.0.0", "sha");
        var t0 = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Runs Check at t0 plus the given hours, as an automatic search or a manual one.
        UpdateStatus At(double hours, bool manual = false)
            => Updates.Check(Share, Old, Key, Staging, null, new UpdateSearch(manual, t0.AddHours(hours))).Status;

        // This is the first failure, at hour 0.
        Assert.Equal(UpdateStatus.Invalid, At(0));
        Assert.Equal(UpdateStatus.Unavailable, At(1));        // 4 h depois da 1.ª falha
        Assert.Equal(UpdateStatus.Invalid, At(1, manual: true)); // a manual tenta sempre: 2.ª falha
        Assert.Equal(UpdateStatus.Unavailable, At(6));        // 8 h depois da 2.ª
        Publish(Share, "1.0.0");
        // The second failure was at hour 1 and the wait after it is 8 hours, so trying resumes at
        // hour 9. At 9.5 the fixed share is read and staged.
        Assert.Equal(UpdateStatus.Ready, At(9.5));
        // A success deletes the record of failures.
        Assert.False(File.Exists(Updates.FailuresFile(Staging)));
    }

    [Fact]
    public void BackgroundRunSkipsTheBlockedVersionAndCheckNowDoesNot()
    {
        // A policy built from no sources at all.
        Policy.Use(PolicyValues.Build(Array.Empty<(string, IReadOnlyDictionary<string, object?>?)>()));
        Publish(Share, "1.0.0");
        var blocked = Path.Combine(_root, "atualizacao-bloqueada.txt");
        // Marks 1.0.0 as blocked, starting now.
        Updates.MarkBlocked(blocked, One, DateTime.UtcNow);
        var announced = new List<UpdateManifest>();
        // Como o MainWindow.StartUpdates o liga, sem o temporizador.
        using var checker = new UpdateChecker(
            manual => UpdateGate.Search(manual, forced => Updates.CheckChannels(
                Share, false, Old, Key, Staging,
                forced ? null : Updates.Blocked(blocked, DateTime.UtcNow),
                new UpdateSearch(forced, null))),
            announced.Add, Timeout.InfiniteTimeSpan, UpdateChecker.Interval);

        // Run takes the non-forced path, so Blocked passes the blocked version and nothing is
        // announced.
        checker.Run();
        Assert.Empty(announced);
        // CheckNow is forced, so the block is ignored, the update is staged and announced once.
        var now = checker.CheckNow();
        Assert.Equal(UpdateStatus.Ready, now.Status);
        Assert.Equal(One, Assert.Single(announced).Version);
        // O bloqueio só dura a janela, e um relógio que recua não o prende.
        Assert.Null(Updates.Blocked(blocked, DateTime.UtcNow + Updates.BlockedFor));
        Assert.Null(Updates.Blocked(blocked, DateTime.UtcNow.AddHours(-1)));
    }

    [Fact]
    public void TheTestChannelWinsOnlyWhenAskedFor()
    {
        Publish(Share, "0.9.0");
        // The main channel offers 0.9.0, which is not newer than Old, and the test channel offers
        // 1.0.0.
        Publish(Path.Combine(Share, Updates.TestFolder), "1.0.0");

        // With the test channel requested, its 1.0.0 wins.
        var testResult = Updates.CheckChannels(Share, true, Old, Key, Staging);
        Assert.Equal(UpdateStatus.Ready, testResult.Status);
        Assert.Equal(One, testResult.Manifest!.Version);

        var main = Updates.CheckChannels(Share, false, Old, Key, Staging);
        // Without it, the main channel's 0.9.0 equals Old, so the result is UpToDate and nothing
        // is staged.
        Assert.Equal(UpdateStatus.UpToDate, main.Status);
        Assert.False(File.Exists(StagedExe));

        // The folder gets TestFolder appended, and the first https location gets teste/ added to
        // its path. The third location is left out.
        Assert.Equal(Path.Combine(Share, Updates.TestFolder) + "|https://example.org/a/teste/",
            Updates.TestLocations(Share + "|https://example.org/a|https://github.com/o/r"));
    }

    [Fact]
    public void SourcesComeFromFoldersOrHttpsOnly()
    {
        // Splits on |, trims each part and drops the blank ones.
        Assert.Equal(new[] { "a", "b" }, UpdateSources.Locations(" a | |b "));
        Assert.IsType<FolderUpdateSource>(UpdateSources.From(Share));
        // Plain http is refused with ArgumentException rather than skipped.
        Assert.Throws<ArgumentException>(() => UpdateSources.From("http://example.org/"));
        var https = UpdateSources.From("https://example.org/");
        Assert.IsType<HttpsUpdateSource>(https);
        (https as IDisposable)?.Dispose();
    }

    /// <summary>Serve os ficheiros de uma pasta debaixo de /canal/, como um servidor https.</summary>
    sealed class FolderServer : HttpMessageHandler
    {
        readonly string _folder;
        public FolderServer(string folder) { _folder = folder; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            var path = Uri.UnescapeDataString(request.RequestUri!.AbsolutePath);
            // Only the last path segment is used, so a file is served only from the top level of
            // the folder.
            var file = Path.Combine(_folder, path.Substring(path.LastIndexOf('/') + 1));
            // Anything outside /canal/, or a missing file, gets 404.
            return Task.FromResult(path.StartsWith("/canal/", StringComparison.Ordinal) && File.Exists(file)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(file)) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    [Fact]
    public void HttpsSourceReadsWithinItsLimits()
    {
        Publish(Share, "1.0.0");
        // The handler is passed in, so no real network is used.
        using var source = new HttpsUpdateSource(new Uri("https://atualizacoes.example/canal"), new FolderServer(Share));
        // A 404 reads as a missing file, which gives null.
        Assert.Null(source.Read("nada.json", 1024));
        // The exe is larger than the 1024-byte limit, so reading it throws IOException.
        Assert.Throws<IOException>(() => source.Read(ExeName, 1024));

        // The same Check, fed from the https source instead of a folder path.
        var result = Updates.Check(source, Old, Key, Staging);
        Assert.Equal(UpdateStatus.Ready, result.Status);
        Assert.Equal(File.ReadAllBytes(NewExe), File.ReadAllBytes(StagedExe));
    }

    [Theory]
    [InlineData("\"versao\":\"1.2\"", "versão inválida")]
    [InlineData("\"ficheiro\":\"..\\\\Fenvaza.exe\"", "nome do executável inválido")]
    [InlineData("\"sha256\":\"ABC\"", "SHA-256 inválido")]
    [InlineData("\"tamanho\":\"10\"", "tamanho inválido")]
    [InlineData("\"expira\":\"2030-01-01\"", "manifesto expirado em 2030-01-01")]
    [InlineData("\"expira\":\"01/01/2030\"", "validade inválida")]
    [InlineData("\"expira\":\"2030-01-02\"", null)]
    [InlineData("", "assinatura inválida (sem chave pública)")]
    public void VerifyAppliesTheManifestRules(string field, string? error)
    {
        // A valid baseline manifest. Each row overrides or adds one field.
        var data = Json.ParseObject("{\"versao\":\"1.2.3\",\"ficheiro\":\"Fenvaza.exe\",\"sha256\":\""
            + new string('a', 64) + "\",\"tamanho\":10}");
        // Copies the row's field over the baseline.
        foreach (var pair in Json.ParseObject("{" + field + "}")) data[pair.Key] = pair.Value;
        var manifest = Encoding.UTF8.GetBytes(Json.Serialize(data));
        var signature = Convert.ToBase64String(Signer.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Sem campo, só a chave privada: um bloco com partes privadas nunca conta como chave pública.
        var key = field.Length == 0 ? Signer.ToXmlString(true) : Key;
        // An expiry on the same day as now still passes, and the day before fails.
        var now = new DateTime(2030, 1, 2, 12, 0, 0, DateTimeKind.Utc);

        if (error == null)
            Assert.Equal(new Version(1, 2, 3), Updates.Verify(manifest, signature, key, now).Version);
        else
            Assert.Equal(error, Assert.Throws<UpdateException>(() => Updates.Verify(manifest, signature, key, now)).Message);
    }

    [Fact]
    public void ApplySwapsTheExeAndRollbackPutsItBack()
    {
        Publish(Share, "1.0.0");
        Assert.Equal(UpdateStatus.Ready, Updates.Check(Share, Old, Key, Staging).Status);
        // The installed exe being replaced, in a separate program folder.
        var target = Path.Combine(_root, "programa", "Fenvaza.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, "versão antiga");

        // Apply returns the manifest and replaces the target with the staged exe. It keeps the old
        // exe at OldExe, and the staged copy is gone afterwards.
        Assert.Equal(One, Updates.Apply(Staging, target, Old, Key)?.Version);
        Assert.Equal(File.ReadAllBytes(NewExe), File.ReadAllBytes(target));
        Assert.Equal("versão antiga", File.ReadAllText(Updates.OldExe(target)));
        Assert.False(File.Exists(StagedExe));

        // Rollback puts the old exe back and reports success.
        Assert.True(Updates.Rollback(target));
        Assert.Equal("versão antiga", File.ReadAllText(target));
        // CleanupOld leaves only the target in the folder, so a second Rollback has nothing to
        // restore.
        Updates.CleanupOld(target);
        Assert.Equal(new[] { target }, Directory.GetFiles(Path.GetDirectoryName(target)!));
        Assert.False(Updates.Rollback(target));
    }

    [Fact]
    public void RestartArgsHandOnOptionsAndThePid()
    {
        var args = Updates.RestartArgs(new[] { "--updates-folder", "X", "--tray", "etiqueta.fvz",
            "--after-update", "12", "--update-blocked" }, 99);
        // --updates-folder and --tray are kept, while the document and --update-blocked are
        // dropped. The old --after-update 12 becomes 99, the pid passed in.
        Assert.Equal(new[] { "--updates-folder", "X", "--tray", "--after-update", "99" }, args);
        Assert.Equal(99, UpdateLaunch.PreviousPid(args));
        // The Portuguese alias is read the same way.
        Assert.Equal(7, UpdateLaunch.PreviousPid(new[] { "--depois-de", "7" }));
        // A negative pid gives null.
        Assert.Null(UpdateLaunch.PreviousPid(new[] { "--after-update", "-1" }));
    }
}
