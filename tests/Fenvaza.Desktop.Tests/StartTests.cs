/*
 * Tests start-up: the hand-over to an already running instance, job messages between processes,
 * launching an updated copy, cleanup of job WebView folders, command-line parsing, result
 * reporting, the data-folder argument and the install codes. TempData gives each test its own data
 * folder, and Log and the created files live there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

[Collection("Global")]
public sealed class StartTests : IDisposable
{
    readonly TempData _data = new();   // CommandLine.Report writes to the log of the data folder
    readonly string _folder;

    public StartTests() => _folder = _data.Root;

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Creates a small file so that the path exists, and returns the full path.
    /// </summary>
    string Touch(string name)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, "{}");
        return path;
    }

    [Fact]
    public void SecondStartHandsOverOnlyExistingDocumentsAndTheOperatorFlag()
    {
        var document = Touch("etiqueta.tix");
        var batch = Touch("lote.tixbat");
        var other = Touch("programa.exe");
        // A .exe and a missing .tix go into the request alongside the two real documents, with the
        // operator flag set.
        var text = SingleInstance.RequestText(new[] { document, batch, other, Path.Combine(_folder, "falta.tix") }, true);

        // Only the existing .tix and .tixbat come back, with the flag.
        var (files, operatorMode) = SingleInstance.ParseRequest(text);

        Assert.True(operatorMode);
        Assert.Equal(new[] { document, batch }, files);
        // Plain text without the operator marker gives false, and a repeated path collapses to one
        // entry.
        Assert.False(SingleInstance.ParseRequest(document + "\n" + document).Operator);
        Assert.Single(SingleInstance.ParseRequest(document + "\n" + document).Files);
    }

    [Fact]
    public void JobTravelsToTheOpenFenvazaAndItsAnswerBack()
    {
        var job = new PrintJob(Touch("etiqueta.tix"), Touch("registos.csv"), "Zebra ZD420", 3, 1, null);

        // Round-trips through JSON as another process would send the job.
        var (received, error) = SingleInstance.ReadJobRequest(Json.Serialize(SingleInstance.JobRequest(job)));

        Assert.Null(error);
        // Everything except Result arrives unchanged.
        Assert.Equal(job with { Result = null }, received);
        // The reply carries both the code and the message back.
        var reply = SingleInstance.ReadJobReply(SingleInstance.JobReply(new WatchResult(5, "Linha 3 sem código.")));
        Assert.Equal(new WatchResult(5, "Linha 3 sem código."), reply);
    }

    [Theory]
    [InlineData("{\"documento\":\"etiqueta.tix\"}")]
    [InlineData("{\"documento\":\"/x/etiqueta.tix\",\"registos\":\"registos.csv\"}")]
    [InlineData("{\"documento\":\"/x/etiqueta.tix\",\"copias\":1000}")]
    [InlineData("não é json")]
    public void JobFromAnotherProcessIsRefusedWithCode2(string json)
    {
        // Each row fails in one way: a relative document, relative records, 1000 copies, or text
        // that is not JSON. All are refused with code 2.
        var (job, error) = SingleInstance.ReadJobRequest(json);
        Assert.Null(job);
        Assert.Equal(2, error!.Code);
    }

    [Fact]
    public void UpdatedVersionIsKeptOnlyWhenItConfirmsItsStart()
    {
        // For example, an own pid of 4321 gives 900321. Each later call adds 1, so the four calls
        // below use different pids.
        var pid = 900_000 + Process.GetCurrentProcess().Id % 1000;

        // The launched process signals its start with RestartArgs carrying the same pid before the
        // timeout, so Start succeeds and the message is null.
        Assert.True(UpdateLaunch.Start(() =>
        {
            UpdateLaunch.SignalStarted(Updates.RestartArgs(new[] { "--tray" }, pid));
            return Process.Start("/bin/true");
        }, pid, TimeSpan.FromSeconds(10), out var none));
        Assert.Null(none);

        // A process that exits without signalling counts as a failure, and its exit code appears
        // in the message.
        Assert.False(UpdateLaunch.Start(() => Process.Start("/bin/true"), pid + 1, TimeSpan.FromSeconds(10), out var exited));
        Assert.Contains("(código 0)", exited);

        var slow = Stopwatch.StartNew();
        // A process still running after 300 ms without signalling fails with 0 s in the message.
        // Start returns long before the 20-second sleep ends.
        Assert.False(UpdateLaunch.Start(() => Process.Start("/bin/sleep", "20"), pid + 2, TimeSpan.FromMilliseconds(300), out var late));
        Assert.Contains("0 s", late);
        Assert.True(slow.Elapsed < TimeSpan.FromSeconds(10));

        // Process.Start throws for a file that does not exist, and the message starts with the
        // launch-refused text.
        Assert.False(UpdateLaunch.Start(() => Process.Start(Path.Combine(_folder, "nao-existe")), pid + 3, TimeSpan.FromSeconds(1), out var refused));
        Assert.StartsWith("o Windows não a deixou arrancar", refused);
    }

    [Fact]
    public void OnlyTheJobFoldersOfEndedInstancesAreDeleted()
    {
        // One folder is keyed to this running process and the other to int.MaxValue.
        string live = JobWebViewFolders.OwnFolder(_folder, Process.GetCurrentProcess().Id), ended = JobWebViewFolders.OwnFolder(_folder, int.MaxValue);
        Directory.CreateDirectory(live);
        Directory.CreateDirectory(ended);

        // DeleteOld removes only the folder whose process is not running.
        JobWebViewFolders.DeleteOld(_folder);

        Assert.True(Directory.Exists(live));
        Assert.False(Directory.Exists(ended));
    }

    [Fact]
    public void AliasesMapToTheirCanonicalOption()
    {
        // The Portuguese alias maps to the Print option, /? counts as a help request, and an
        // unknown option has no canonical form.
        Assert.Equal(CliOptions.Print, CliOptions.Canonical("--imprimir"));
        Assert.True(CliOptions.WantsHelp(new[] { "/?" }));
        Assert.Null(CliOptions.Canonical("--nada"));
    }

    /// <summary>
    /// Each row pairs a print command line with the exact error it must produce.
    /// </summary>
    public static TheoryData<string[], string> Refusals => new()
    {
        { new[] { "--print", "/x/a.tix", "--nada" }, Texts.JobUnknownOption("--nada") },
        { new[] { "--print", "/x/a.tix", "--copies", "--silent" }, Texts.JobMissingValue("--copies") },
        { new[] { "--print", "/x/a.tix", "--resume" }, Texts.JobResumeNotBatch },
        { new[] { "-p", "/x/a.tix", "-c", "1000" }, Texts.JobCount("--copies", CommandLine.MaxCopies) },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void PrintArgumentsThatCannotBeAJobAreRefused(string[] args, string error)
    {
        var parsed = CommandLine.Parse(args);
        // A command with an error never carries a Job.
        Assert.Null(parsed.Job);
        Assert.Equal(error, parsed.Error);
    }

    [Fact]
    public void TheResultGoesToTheResultFileAndALostOneOnlyToTheLog()
    {
        var result = Path.Combine(_folder, "resultado.txt");
        // The result file receives the message alone, without the code.
        CommandLine.Report(2, "Linha 3 sem código.", result, console: false);
        Assert.Equal("Linha 3 sem código.", File.ReadAllText(result));

        // The folder does not exist, so writing the result fails and the failure goes to the log.
        CommandLine.Report(0, "Impresso.", Path.Combine(_folder, "falta", "resultado.txt"), console: false);
        var log = Log.Recent(Log.Folder, 3);
        // log[0] is the first report with its code appended, and log[1] notes the failed write.
        Assert.EndsWith("Linha 3 sem código. (código 2)", log[0]);
        Assert.Contains("Não foi possível escrever o resultado", log[1]);
    }

    [Fact]
    public void TheDataFolderMustBeAFullPath()
    {
        // A relative folder is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => DesktopSettings.DataFolderFromArgs(new[] { "--data-dir", "dados" }));
        var full = Path.Combine(_folder, "dados");
        // The Portuguese alias is accepted, and the trailing separator is removed.
        Assert.Equal(full, DesktopSettings.DataFolderFromArgs(new[] { "--dados", full + Path.DirectorySeparatorChar }));
    }

    [Theory]
    [InlineData(true, false, "1.0.0", "2.0.0", false, 12)]
    [InlineData(false, false, "3.0.0", "2.0.0", true, 11)]
    [InlineData(false, true, "3.0.0", "2.0.0", false, 13)]
    [InlineData(false, true, null, "2.0.0", true, 10)]
    [InlineData(false, true, "2.0.0", "2.0.0", false, 10)]
    [InlineData(false, true, "1.0.0", "2.0.0", false, 0)]
    public void InstallChecksTheAccountThenWebViewThenTheVersions(bool system, bool webView, string? installed, string current,
        bool installedCopy, int expected)
    {
        var installs = 0;
        // The WebView callback gives a version string, or null when WebView is missing. Only the
        // last row reaches the install callback.
        var code = Installer.InstallCode(() => system, () => webView ? "120.0.0.0" : null, () => installs++,
            installed is null ? null : new Version(installed), new Version(current), installedCopy, out var message);
        Assert.Equal(expected, code);
        // Exactly one install happens when the code is 0, and none in any other row.
        Assert.Equal(expected == 0 ? 1 : 0, installs);
        // A message comes back whenever the code is not 0.
        Assert.Equal(expected == 0, message is null);
    }

    [Fact]
    public void FailedInstallAnswersCode1WithTheReason()
    {
        // The install callback throws, and the exception's message becomes the message with code
        // 1.
        var code = Installer.InstallCode(() => false, () => "120.0.0.0", () => throw new IOException("disco cheio"),
            null, new Version(1, 0, 0), false, out var message);
        Assert.Equal((1, "disco cheio"), (code, message));
    }
}
