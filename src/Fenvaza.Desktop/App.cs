using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Fenvaza.Desktop;

/// <summary>
/// O arranque do Fenvaza.exe: a ajuda, a instalação, os trabalhos da linha de comandos e a janela do
/// editor, uma só por utilizador e sessão.
/// </summary>
public partial class App : Application
{
    /// <summary>A janela fechou para pôr a versão nova no lugar (pedido <c>restartToUpdate</c>).</summary>
    public static bool RestartForUpdate { get; set; }

    /// <summary>O Windows está a terminar a sessão: fechar a janela já não a esconde na área de notificação.</summary>
    public static bool SessionEnded { get; set; }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Set before the base call, so any SessionEnding handler and the closing that follows
        // already see the session as ending.
        SessionEnded = true;
        base.OnSessionEnding(e);
    }

    /// <summary>
    /// WPF needs its UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Os assemblies do WebView2 vêm dos recursos: nada antes disto pode tocar-lhes, por isso o resto
        // do arranque fica noutro método.
        Embedded.Install();
        NativeHardening.Restrict();
        return Start(StartupFolder.Pin(args));
    }

    /// <summary>
    /// Without NoInlining the JIT could fold Start into Main and resolve the WebView2 types before
    /// Embedded.Install has run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Start(string[] args)
    {
        // Worked out once, before the handlers, because the dispatcher handler below decides by
        // it.
        var job = CommandLine.IsJob(args);
        WinFormsErrors.Install(Crashed);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crashed(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => Crashed(e.Exception);
        Dispatcher.CurrentDispatcher.UnhandledException += (_, e) =>
        {
            Crashed(e.Exception);
            // Um trabalho não fica à espera do fim do prazo: a falha acaba-o.
            e.Handled = !job;
            if (!job) MessageBox.Show(Texts.UnexpectedError(e.Exception.Message), "Fenvaza", MessageBoxButton.OK, MessageBoxImage.Error);
        };
        try
        {
            // The data folder has to be chosen before anything reads DesktopSettings, including
            // the language just below. A bad folder ends with code 2 before any language is set.
            if (DesktopSettings.DataFolderFromArgs(args) is { } folder) DesktopSettings.UseDataFolder(folder);
        }
        catch (ArgumentException ex) { return Stop(2, ex.Message, args); }
        Texts.Use(DesktopSettings.Language ?? Texts.Detect(CultureInfo.CurrentUICulture));

        // Help wins over everything; install and uninstall come before the job and editor paths,
        // so they never open a window.
        if (CliOptions.WantsHelp(args))
        {
            CommandLine.ShowHelp();
            return 0;
        }
        if (CliOptions.Has(args, CliOptions.Install)) return Install(args);
        if (CliOptions.Has(args, CliOptions.Uninstall)) return Uninstall(args);
        return job ? RunJob(args) : RunEditor(args);
    }

    static int Install(string[] args)
    {
        var code = Installer.InstallWithCode(out var message);
        // Only code 1 is wrapped in the install-failed text; other codes report their message as
        // it is. A null message becomes empty.
        if (code != 0) return Stop(code, code == 1 ? Texts.InstallFailed(message ?? "") : message ?? "", args);
        Log.Info("instalacao", $"Fenvaza {Installer.CurrentVersion.ToString(3)} instalado em {Installer.InstallFolder}.");
        return 0;
    }

    static int Uninstall(string[] args)
    {
        if (!CliOptions.Has(args, CliOptions.Silent) && MessageBox.Show(Texts.UninstallQuestion, "Fenvaza",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return 0;
        // O lugar da licença fica livre para outro PC enquanto ainda há com que o pedir.
        new LicenseSession(LicenseStore.Current,
            () => new LicenseServer(LicenseServer.Configured(args, Embedded.ReadText("fenvaza-desktop.json"), DesktopSettings.TestMode)),
            Licenses.Keys, MachineId.Current, Environment.MachineName, Installer.CurrentVersion.ToString(3),
            () => DateTime.UtcNow).TryDeactivate();
        return Installer.Uninstall() ? Stop(0, Texts.Uninstalled, args) : Stop(14, Texts.UninstallIncomplete, args);
    }

    /// <summary>
    /// Um trabalho <c>--print</c>: entregue ao Fenvaza aberto quando o há; senão, com as mesmas recusas de
    /// <see cref="MainWindow.RunReceivedJobAsync"/>, numa janela de trabalho que acaba o processo com o código.
    /// </summary>
    static int RunJob(string[] args)
    {
        var parsed = CommandLine.Parse(args);
        if (parsed.Job is not { } job) return Stop(2, parsed.Error ?? "", args);
        // A running Fenvaza took the job: its code and message become this process's result.
        if (SingleInstance.SendJob(job) is { } sent) return Stop(sent.Code, sent.Message, args, job.Result);
        // Set before RefuseJob, so refusals are judged in the mode the job window will run in.
        OperatorMode.Active = OperatorMode.Start(args).Active;
        if (OperatorMode.RefuseJob(job) is { } refused) return Stop(refused.Code, refused.Message, args, job.Result);
        var store = LicenseStore.Current;
        var problem = CommandLine.LicenseProblem(store.Check(Licenses.Keys, MachineId.Current, DateTime.UtcNow), store.ReadSession());
        // Exit code 3 means the licence does not allow the job.
        if (problem is not null) return Stop(3, problem, args, job.Result);
        if (PrepareLoader(args, job.Result) is { } failed) return failed;
        return new App().Run(new MainWindow(job));
    }

    static int RunEditor(string[] args)
    {
        var files = SingleInstance.FilesFromArgs(args);
        var instance = SingleInstance.TryAcquire();
        // Another instance holds the lock: the files are forwarded to it, with 0 if delivered and
        // 1 if it gave no reply.
        if (instance is null)
            return SingleInstance.Send(files, CliOptions.Has(args, CliOptions.Operator)) ? 0 : Stop(1, Texts.AlreadyOpenNoReply, args);
        UpdateManifest? update = null;
        var code = 0;
        try
        {
            // Returning here still goes through the finally, which releases the single-instance
            // lock.
            if (PrepareLoader(args, null) is { } failed) return failed;
            Installer.CleanLeftovers(Path.GetTempPath(), DesktopSettings.UserFolder, Embedded.LoaderFolderName,
                DateTime.UtcNow, TimeSpan.FromDays(1));
            Installer.RefreshVersion();
            // A previous pid means this start came from an update restart, so the old executable
            // can be cleaned up.
            if (UpdateLaunch.PreviousPid(args) is not null) Updates.CleanupOld(Installer.CurrentExe);
            var operatorStart = OperatorMode.Start(args);
            OperatorMode.Active = operatorStart.Active;
            if (operatorStart.Problem is { } problem)
                MessageBox.Show(problem, "Fenvaza", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Uma versão descarregada numa sessão anterior entra antes de a janela abrir.
            update = UpdateGate.AllowsApplyAtStartup ? ApplyStaged() : null;
            // With an update applied no window opens. The new version starts only after the
            // finally has released the instance, so it can take the lock itself.
            if (update is null)
            {
                var app = new App();
                var window = new MainWindow(files);
                if (AutoStart.StartsInTray(args)) window.StartInTray();
                // Os pipes chamam de threads do pool; a janela só se mexe no dispatcher dela.
                instance.Listen(received => window.Dispatcher.BeginInvoke(() => window.OpenFiles(received)),
                    () => window.Dispatcher.BeginInvoke(window.TurnOnOperatorMode));
                instance.ListenJobs(received => window.Dispatcher.InvokeAsync(() => window.RunReceivedJobAsync(received)).Task.Unwrap());
                // The process that started this one waits for this signal; it is sent only once
                // the window has loaded.
                window.Loaded += (_, _) => UpdateLaunch.SignalStarted(args);
                code = app.Run(window);
            }
        }
        finally { instance.Dispose(); }
        // RestartForUpdate is set while the window closes; the staged version is applied only
        // after the window is gone and the lock is released.
        if (RestartForUpdate) update = ApplyStaged();
        if (update is not null) StartUpdated(update, args);
        // A versão nova não entrou (Apply já repôs a anterior e bloqueou-a): o reinício pedido acontece na mesma.
        else if (RestartForUpdate) StartBlocked(args);
        return code;
    }

    /// <summary>
    /// Null means the loader is ready; otherwise the process exit code, already reported.
    /// </summary>
    static int? PrepareLoader(string[] args, string? result)
    {
        try
        {
            Embedded.PrepareWebView2Loader();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            return Stop(1, Texts.PrepareFailed(ex.Message), args, result);
        }
    }

    /// <summary>
    /// Null when this copy cannot update itself or has no public key: nothing is applied.
    /// </summary>
    static UpdateManifest? ApplyStaged()
        => Updates.CanUpdateThisCopy && Updates.PublicKey is { } key
            ? Updates.Apply(Updates.StagingFolder, Installer.CurrentExe, Installer.CurrentVersion, key, Updates.BlockedFile)
            : null;

    /// <summary>
    /// Arranca a versão que acabou de entrar e espera que ela o confirme; se não confirma, fica bloqueada,
    /// a anterior volta ao lugar e arranca a dizê-lo (<c>--update-blocked</c>).
    /// </summary>
    static void StartUpdated(UpdateManifest update, string[] args)
    {
        var exe = Installer.CurrentExe;
        var pid = Process.GetCurrentProcess().Id;
        var restart = Updates.RestartArgs(args, pid);
        // Returns true only when the new version confirms within UpdateLaunch.Timeout; otherwise
        // it is undone below.
        if (UpdateLaunch.Start(() => Installer.Launch(exe, restart)!, pid, UpdateLaunch.Timeout, out var problem)) return;
        var version = update.Version.ToString(3);
        var current = Installer.CurrentVersion.ToString(3);
        Log.Error("atualizacao", $"A versão {version} {problem}: volta a versão {current}.");
        // Marked blocked before the rollback, so the restarted copy will not apply it again.
        Updates.MarkBlocked(Updates.BlockedFile, update.Version, DateTime.UtcNow);
        if (!Updates.Rollback(exe))
        {
            MessageBox.Show(Texts.RollbackFailed(version, current, Path.GetDirectoryName(exe)!), "Fenvaza",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // No restart when the rollback failed; the message tells the user the folder to look
            // in.
            return;
        }
        StartBlocked(args);
    }

    /// <summary>Arranca outra vez a versão atual, sem <c>--after-update</c>, a dizer que a nova ficou bloqueada.</summary>
    static void StartBlocked(string[] args)
    {
        var current = Installer.CurrentVersion.ToString(3);
        var restart = Updates.RestartArgs(args, Process.GetCurrentProcess().Id);
        // The last two entries of RestartArgs are dropped and --update-blocked is added, so the
        // copy starts without --after-update.
        try { Installer.Launch(Installer.CurrentExe, restart.Take(restart.Count - 2).Append(CliOptions.UpdateBlocked))?.Dispose(); }
        catch (Win32Exception ex) { Log.Error("atualizacao", $"A versão {current} não voltou a arrancar: {ex.Message}"); }
    }

    /// <summary>
    /// Acaba o arranque com o código: a mensagem vai para o registo, para a consola e para o ficheiro
    /// <c>--result</c> e, fora de um trabalho e sem <c>--silent</c>, para uma caixa de mensagem.
    /// </summary>
    static int Stop(int code, string message, string[] args, string? result = null)
    {
        CommandLine.Report(code, message, result);
        // The box is shown only outside a job and without --silent; jobs rely on the console and
        // the result file.
        if (!CommandLine.IsJob(args) && !CliOptions.Has(args, CliOptions.Silent))
            MessageBox.Show(message, "Fenvaza", MessageBoxButton.OK, code == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        return code;
    }

    /// <summary>Um erro que ninguém apanhou: fica no registo e como a falha a mostrar no próximo arranque.</summary>
    static void Crashed(Exception? error)
    {
        // ExceptionObject need not be an Exception; the as-cast then gives null and nothing is
        // recorded.
        if (error is null) return;
        Log.Error("aplicacao", "Erro não tratado: " + error.Message, error);
        Crashes.Record(DesktopSettings.UserFolder, DateTime.UtcNow, "aplicacao", error.Message, error.ToString());
    }
}
