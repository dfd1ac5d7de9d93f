/*
 * Hosts the editor in two WebView2 engines that share one environment. The visible editor view
 * loads the embedded local site, and a hidden print view paginates direct prints, draws PDF and
 * raster exports and carries the one-time session migration. The page talks to the host through
 * OnWebMessage, which parses each JSON request, checks the license lock and operator mode,
 * dispatches on its "type" and posts back exactly one success or failure reply carrying the
 * request's id. The same class also runs command-line print jobs in a parked window, one at a time
 * through a shared semaphore, with FinishJob reporting each job once. Only editor windows also run
 * the folder watcher, the tray icon, update checks and periodic license checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Fenvaza.Desktop;

/// <summary>Janela do editor. Carrega o motor embutido e responde aos pedidos da página.</summary>
public partial class MainWindow : Window
{
    /// <summary>Um trabalho da linha de comandos.</summary>
    private readonly PrintJob? _job;
    /// <summary>
    /// Set only by RunQueuedAsync, right after construction. When present, FinishJob completes this
    /// task and closes the window instead of shutting the whole application down.
    /// </summary>
    private TaskCompletionSource<WatchResult>? _jobDone;
    /// <summary>
    /// Makes FinishJob act once, even when the timeout, a cancellation, the page's "trabalhoFeito"
    /// reply and the window closing all reach it.
    /// </summary>
    private bool _jobFinished;
    /// <summary>
    /// Started by PrepareJobWindow with JobTimeout as its interval and stopped by FinishJob, so a
    /// job that never reports back ends with code 1 after one interval.
    /// </summary>
    private DispatcherTimer? _jobTimer;
    /// <summary>
    /// Summary text the page sends with "trabalhoFeito". NotifyBatch shows it in place of the plain
    /// message when it is not null.
    /// </summary>
    private string? _batchSummary;
    /// <summary>
    /// Created only for editor windows by StartWatching and null again after StopWatching. Tray
    /// texts and HideToTrayInsteadOfClosing read its Active flag, treating null as not watching.
    /// </summary>
    private FolderWatcher? _watcher;
    // Um trabalho de cada vez.
    private static readonly SemaphoreSlim JobQueue = new(1, 1);

    /// <summary>
    /// Prazo de um trabalho da linha de comandos.
    /// </summary>
    public static TimeSpan JobTimeout { get; set; } = TimeSpan.FromHours(3);
    /// <summary>
    /// Created on the first ShowTray call and disposed and cleared by StopWatching, so the menu and
    /// icon are built at most once per watcher lifetime.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _tray;
    /// <summary>
    /// Set by the tray Exit item so HideToTrayInsteadOfClosing lets the close through. OnClosing
    /// clears it again when the user keeps the window open over unsaved documents.
    /// </summary>
    private bool _exitFromTray;
    /// <summary>
    /// Set by StartInTray. It makes closing hide the window to the tray even without an active
    /// watcher or the keep-in-tray setting.
    /// </summary>
    private bool _startedInTray;
    private TrayWindow? _trayWindow;
    /// <summary>
    /// Time of the last check and the problem found then, or null. WatchLicenseProblem answers from
    /// it for one minute.
    /// </summary>
    private (DateTime cheque, string problema)? _licenseCache;

    /// <summary>
    /// Lazily created helper. The editor constructor touches it at once, while job windows never
    /// create one unless something reads it.
    /// </summary>
    private TrayWindow Tray => _trayWindow ??= new TrayWindow(this);

    /// <summary>
    /// Public entry for job windows. It starts with an empty startup-file list, so a job never
    /// opens documents through _pendingFiles.
    /// </summary>
    public MainWindow(PrintJob job) : this(new List<string>(), job) { }

    private bool IsJob => _job is not null;

    /// <summary>
    /// Waits for the process-wide job slot, then shows a job window and awaits its result. A null
    /// queueTimeout waits without limit. A wait that runs out returns code 1 with the timeout text,
    /// and a cancellation during the wait surfaces as OperationCanceledException from WaitAsync.
    /// The slot is released in finally only after the job's task has completed.
    /// </summary>
    public static async Task<WatchResult> RunQueuedAsync(PrintJob job, CancellationToken cancel, TimeSpan? queueTimeout = null)
    {
        if (!await JobQueue.WaitAsync(queueTimeout ?? Timeout.InfiniteTimeSpan, cancel))
            return new WatchResult(1, Texts.JobTimeout);
        try
        {
            // RunContinuationsAsynchronously keeps the code awaiting this task, including the
            // semaphore release, from running inline inside FinishJob's TrySetResult before
            // FinishJob goes on to notify and close the window.
            var done = new TaskCompletionSource<WatchResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The initializer assigns _jobDone after the constructor has run. PrepareJobWindow and
            // the Loaded hook do not read it, so the late assignment is in place before FinishJob
            // can run.
            var window = new MainWindow(job) { _jobDone = done };
            // Token callbacks can run on any thread, so the finish is marshalled onto the window's
            // dispatcher. The registration is disposed once the result is in, and FinishJob
            // ignores the call if the job had already ended.
            using (cancel.Register(() => window.Dispatcher.BeginInvoke(() => window.FinishJob(1, Texts.JobStopped))))
            {
                window.Show();
                return await done.Task;
            }
        }
        finally { JobQueue.Release(); }
    }

    /// <summary>
    /// Entry for a job handed to the running editor. It logs the document name, returns the
    /// operator-mode refusal as the result if there is one, returns code 3 when the stored license
    /// has a problem, and otherwise queues the job with JobTimeout as the limit on waiting for the
    /// slot.
    /// </summary>
    public Task<WatchResult> RunReceivedJobAsync(PrintJob job)
    {
        Log.Info("linha de comandos", Texts.JobReceived(Path.GetFileName(job.Document)));
        if (OperatorMode.RefuseJob(job) is { } refused) return Task.FromResult(refused);
        var store = LicenseStore.Current;
        // Checks the stored license with the current machine id and UTC time, and passes the saved
        // session along so CommandLine.LicenseProblem can turn both into one message, or null when
        // the job may run.
        var problem = CommandLine.LicenseProblem(store.Check(Licenses.Keys, MachineId.Current, DateTime.UtcNow), store.ReadSession());
        if (problem is not null) return Task.FromResult(new WatchResult(3, problem));
        return RunQueuedAsync(job, CancellationToken.None, JobTimeout);
    }

    /// <summary>
    /// Prepares the hidden job window. It stays off the taskbar, does not take focus and sits at
    /// TrayWindow.ParkedAt with a fixed 800 by 600 size so the page still lays out normally.
    /// </summary>
    private void PrepareJobWindow()
    {
        ShowInTaskbar = false;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = TrayWindow.ParkedAt;
        Top = TrayWindow.ParkedAt;
        Width = 800;
        Height = 600;
        // The full path is stored so that FinishJob's removal, which also uses GetFullPath,
        // matches whatever form the command line used.
        Counters.JobDocuments.Add(Path.GetFullPath(_job!.Document));
        // A DispatcherTimer ticks on the UI thread, so FinishJob runs there. With the default of
        // three hours, the first tick arrives three hours after the window was built.
        _jobTimer = new DispatcherTimer { Interval = JobTimeout };
        _jobTimer.Tick += (_, _) => FinishJob(1, Texts.JobTimeout);
        _jobTimer.Start();
    }

    /// <summary>
    /// Answers the page's "trabalho" request with everything the job needs. Batch jobs go to
    /// BatchJobReply, and single documents send the document info, optional records, printer,
    /// copies, quantity and only the file name of the PDF target.
    /// </summary>
    private object JobReply()
    {
        var job = _job ?? throw new InvalidOperationException(Texts.DocumentMissing);
        if (job.IsBatch) return BatchJobReply(job);
        Dictionary<string, object?>? records = null;
        object document;
        try
        {
            document = DocumentFiles.ReadInfo(job.Document);
            if (job.Records is { } file) records = CommandLine.ReadRecords(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // On a read failure the job ends with code 4, and the exception is rethrown so
            // OnWebMessage also sends the page a failure reply before the window closes.
            FinishJob(4, ex.Message);
            throw;
        }
        return new
        {
            document, records, printer = job.Printer, copies = job.Copies, quantity = job.Quantity,
            pdf = job.Pdf is null ? null : Path.GetFileName(job.Pdf),
        };
    }

    /// <summary>
    /// Builds the reply for a batch job. The second argument to DocumentBatches.Open is true
    /// exactly when the job has no Watch value, and the Watch value itself is passed as the third.
    /// </summary>
    private object BatchJobReply(PrintJob job)
    {
        Dictionary<string, object?> batch;
        object? stop = null;
        try { batch = DocumentBatches.Open(job.Document, job.Watch is null, job.Watch); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FinishJob(4, ex.Message);
            throw;
        }
        // Resuming needs a saved stop for this batch. Without one, the job ends with code 6 and
        // the same message is thrown so the page receives it as an error.
        if (job.Resume)
        {
            var saved = BatchStops.Get(job.Document);
            if (saved is null)
            {
                var message = Texts.JobNothingToResume(Path.GetFileName(job.Document));
                FinishJob(6, message);
                throw new InvalidOperationException(message);
            }
            stop = BatchStops.Reply(saved);
        }
        // "item" stays null unless the job resumes, so the page starts a fresh batch from the
        // beginning.
        return new { lote = batch, printer = job.Printer, item = stop };
    }

    /// <summary>
    /// Handles the page's "trabalhoFeito" report. Success maps to code 0. Otherwise only page codes
    /// 4 and 5 pass through, and any other value, or a missing code through the default of 1,
    /// becomes 1. For example, a reported code of 7 ends the job with 1.
    /// </summary>
    private object JobDone(Dictionary<string, object?> message)
    {
        if (!IsJob) throw new InvalidOperationException(Texts.DocumentMissing);
        _batchSummary = Json.GetString(message, "summary");
        var ok = Json.GetBool(message, "ok");
        var text = Json.GetString(message, "message") ?? "";
        var code = ok ? 0 : Json.GetInt(message, "code", 1) switch { 4 => 4, 5 => 5, _ => 1 };
        // BeginInvoke lets this method return {ok = true} and OnWebMessage post it before
        // FinishJob closes the window and its engine.
        Dispatcher.BeginInvoke(() => FinishJob(code, text));
        return new { ok = true };
    }

    /// <summary>
    /// Writes the PDF the page produced for a job. Base64 text that does not decode is reported as
    /// missing data. An IOException becomes a message naming the target folder, with the trailing
    /// period of the system message removed.
    /// </summary>
    private object SaveJobPdf(Dictionary<string, object?> message)
    {
        var path = _job?.Pdf ?? throw new InvalidOperationException(Texts.DocumentMissing);
        var data = Json.GetString(message, "data") ?? throw new InvalidOperationException(Texts.DataMissing);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data); }
        catch (FormatException) { throw new InvalidOperationException(Texts.DataMissing); }
        try { DocumentFiles.WriteAtomic(path, bytes); }
        catch (IOException ex)
        {
            throw new InvalidOperationException(Texts.SaveFolderUnavailable(Path.GetDirectoryName(path), ex.Message.TrimEnd('.')));
        }
        return new { path };
    }

    /// <summary>
    /// Ends the job once. A queued job (with _jobDone) reports with the flag false, completes the
    /// awaiting task and closes unless close is false. A standalone command-line run reports with
    /// the flag true and shuts the application down with the code as exit code, waiting first for
    /// any batch notice.
    /// </summary>
    private void FinishJob(int code, string message, bool close = true)
    {
        // Editor windows have no job, so they return here, and a second call for a job returns
        // too.
        if (_jobFinished || _job is null) return;
        _jobFinished = true;
        _jobTimer?.Stop();
        Counters.JobDocuments.Remove(Path.GetFullPath(_job.Document));
        // Both flags are set before Close so OnClosing skips the unsaved-document question and
        // closes straight away.
        _closeConfirmed = true;
        _closing = true;
        if (_jobDone is { } done)
        {
            CommandLine.Report(code, message, _job.Result, false);
            done.TrySetResult(new WatchResult(code, message));
            NotifyBatch(code, message);
            if (close) Close();
            return;
        }
        CommandLine.Report(code, message, _job.Result, true);
        var notice = NotifyBatch(code, message);
        // No notice means a non-batch or silent job, so the application shuts down at once.
        // Otherwise the shutdown waits for the notice task.
        if (notice.IsCompleted)
        {
            Application.Current.Shutdown(code);
            return;
        }
        // The continuation runs on a pool thread, and Application.Shutdown must run on the UI
        // thread, so it is sent back through the dispatcher.
        notice.ContinueWith(_ => Dispatcher.BeginInvoke(() => Application.Current.Shutdown(code)), TaskScheduler.Default);
    }

    /// <summary>
    /// For batch jobs only, writes a report file stamped with local time. Unless the job is silent,
    /// it shows a notice titled with the batch name and marked successful when code is 0. The
    /// returned task lets FinishJob delay shutdown until the notice is done.
    /// </summary>
    private Task NotifyBatch(int code, string message)
    {
        var job = _job;
        if (job is null || !job.IsBatch) return Task.CompletedTask;
        var report = BatchReports.Write(job.Document, message, DateTime.Now);
        if (job.Silent) return Task.CompletedTask;
        return BatchNotice.Show(Texts.DocBatchNoticeTitle(Path.GetFileName(job.Document)), _batchSummary ?? message, report, code == 0);
    }

    /// <summary>
    /// Job windows never watch folders. Editor windows create the watcher with callbacks for
    /// running items and checking the license, then load the saved folder list into it.
    /// </summary>
    private void StartWatching()
    {
        if (IsJob) return;
        _watcher = new FolderWatcher(RunWatchItemAsync, WatchLicenseProblem);
        _watcher.Use(WatchedFolders.List());
    }

    /// <summary>
    /// Watcher callbacks may arrive on any thread, so InvokeAsync builds the job and its window on
    /// the dispatcher. Unwrap flattens the nested task, so the watcher awaits the job's own
    /// WatchResult through the shared queue.
    /// </summary>
    private Task<WatchResult> RunWatchItemAsync(WatchItem item, CancellationToken cancel)
        => Dispatcher.InvokeAsync(() => RunQueuedAsync(
            new PrintJob(item.Document, item.Records, item.Printer, 1, 1, null, null,
                         true, false, item.From), cancel)).Task.Unwrap();

    /// <summary>
    /// License check for the watcher, cached for one minute. A check at 10:00:00 is reused for
    /// calls up to 10:00:59, and a call at 10:01:00 or later reads the store again and refreshes
    /// the cache.
    /// </summary>
    private string? WatchLicenseProblem()
    {
        var now = DateTime.UtcNow;
        if (_licenseCache is { } c && now - c.cheque < TimeSpan.FromMinutes(1)) return c.problema;
        var store = LicenseStore.Current;
        var problema = CommandLine.LicenseProblem(store.Check(Licenses.Keys, MachineId.Current, now), store.ReadSession());
        _licenseCache = (now, problema);
        return problema;
    }

    /// <summary>
    /// Merges the saved folder list with the watcher's live status, matched with
    /// WatchedFolders.SamePath. A folder without status reports "watching" if its directory exists
    /// and "missing" otherwise, with zero counts. The inbox folder is created if needed for the
    /// reply.
    /// </summary>
    private object WatchReply()
    {
        var watched = WatchedFolders.List();
        var status = _watcher?.Status() ?? new List<WatchStatus>();
        return new
        {
            inbox = UserFolders.Ensure(UserFolders.Inbox),
            folders = watched.Select(f => {
                var s = status.FirstOrDefault(x => WatchedFolders.SamePath(x.Folder, f.Folder));
                return new { f.Folder, f.Document, f.Printer, f.OnlyInside,
                    state = s?.State ?? (Directory.Exists(f.Folder) ? "watching" : "missing"),
                    done = s?.Done ?? 0, errors = s?.Errors ?? 0,
                    lastFile = s?.LastFile, lastMessage = s?.LastMessage, lastAt = s?.LastAtUtc?.ToString("o"),
                    problem = s?.Problem };
            }).ToList(),
        };
    }

    /// <summary>
    /// Saves a watched folder sent by the page. A folder and document pair already on the saved
    /// list is accepted as it is. A new pair needs both paths to have come from this window's
    /// dialogs, except that the folder may instead be the inbox.
    /// </summary>
    private async Task<object> SaveWatchAsync(Dictionary<string, object?> message)
    {
        var folder = Json.GetString(message, "pasta") ?? "";
        var document = Json.GetString(message, "documento") ?? "";
        var listed = WatchedFolders.List().Any(w => WatchedFolders.SamePath(w.Folder, folder) && WatchedFolders.SamePath(w.Document, document));
        // Uma pasta da entrada está sempre autorizada; as outras foi o operador que as escolheu.
        var isInbox = WatchedFolders.SamePath(folder, UserFolders.Of(UserFolders.Inbox));
        if (!listed)
        {
            // && binds tighter than ||, so this refuses when the folder is neither the inbox nor a
            // chosen path, or when the document was not chosen.
            if (!isInbox && !_chosenWatchPaths.Contains(Full(folder)) || !_chosenWatchPaths.Contains(Full(document)))
                throw new InvalidOperationException(Texts.WatchNotChosen);
        }
        var entry = new WatchedFolder(folder, document, Json.GetString(message, "impressora"),
            !message.TryGetValue("soDaPasta", out var o) || o is not bool only || only);
        // The list is saved and the watcher reconfigured on a pool thread. The fresh WatchReply is
        // built there too and returned to the page.
        return await Task.Run(() =>
        {
            _watcher?.Use(WatchedFolders.Save(entry));
            return WatchReply();
        });
    }

    /// <summary>
    /// Removes the entry for the given folder and hands the updated list to the watcher, if one is
    /// running, before replying with the new state.
    /// </summary>
    private object RemoveWatch(Dictionary<string, object?> message)
    {
        _watcher?.Use(WatchedFolders.Remove(Json.GetString(message, "pasta")));
        return WatchReply();
    }
    // Os caminhos que uma janela do Windows devolveu: quando uma pasta vigiada volta, é desta
    // lista que se reconhece, nunca das palavras da página.
    private readonly HashSet<string> _chosenWatchPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shows the folder dialog, starting at the inbox when UserFolders.Ensure returns one. A
    /// cancelled dialog replies with a null path and records nothing.
    /// </summary>
    private object ChooseWatchFolder()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = Texts.WatchChooseFolder,
            ShowNewFolderButton = true,
        };
        var inbox = UserFolders.Ensure(UserFolders.Inbox);
        if (inbox is not null) dialog.SelectedPath = inbox;
        var chosen = dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
        // Stored in canonical form so SaveWatchAsync's Full lookup matches it later regardless of
        // letter case or a trailing separator.
        if (chosen is not null) _chosenWatchPaths.Add(Full(chosen));
        return new { path = chosen };
    }

    /// <summary>
    /// A file only counts when the dialog succeeds and RecentFiles.IsDocument accepts it. Anything
    /// else replies with a null path and is not recorded as chosen.
    /// </summary>
    private object ChooseWatchDocument()
    {
        var dialog = new OpenFileDialog
        {
            Title = Texts.OpenDialogTitle, Filter = Texts.OpenFilter,
            Multiselect = false, CheckFileExists = true,
        };
        var path = dialog.ShowDialog(this) == true && RecentFiles.IsDocument(dialog.FileName) ? dialog.FileName : null;
        if (path is not null) _chosenWatchPaths.Add(Full(path));
        return new { path };
    }

    /// <summary>O mesmo caminho em forma canónica para a igualdade não depender de grafias.</summary>
    private static string Full(string path)
    {
        // A trailing backslash is trimmed so "C:\Labels\" and "C:\Labels" compare equal. Input
        // GetFullPath cannot handle comes back unchanged instead of failing the request.
        try { return Path.GetFullPath(path).TrimEnd('\\'); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return path; }
    }

    /// <summary>
    /// Com uma pasta vigiada, um arranque na bandeja ou a preferência ligada, fechar a janela
    /// esconde-a na área de notificação.
    /// </summary>
    private bool HideToTrayInsteadOfClosing()
    {
        // Jobs, an exit from the tray menu, a restart for an update and the end of the Windows
        // session always close for real. Otherwise the window hides only when a watcher is active,
        // it started in the tray, or the keep-in-tray setting is on.
        if (IsJob || _exitFromTray || App.RestartForUpdate || App.SessionEnded) return false;
        var watching = _watcher?.Active ?? false;
        if (!watching && !_startedInTray && !DesktopSettings.KeepInTray) return false;
        ShowTray();
        Tray.Hide();
        // The balloon shows for 5000 ms and says whether folders are still being watched or the
        // program is just still running.
        _tray?.ShowBalloonTip(5000, Texts.TrayTitlePlain, watching ? Texts.TrayStillWatching : Texts.TrayStillRunning,
            System.Windows.Forms.ToolTipIcon.Info);
        return true;
    }

    /// <summary>
    /// Called for a start into the tray. The window starts parked, and once it has loaded, if it is
    /// still parked, the tray icon appears and the parked window is hidden.
    /// </summary>
    public void StartInTray()
    {
        _startedInTray = true;
        Tray.StartParked();
        Loaded += (_, _) => { if (Tray.Parked) { ShowTray(); Tray.HideParked(); } };
    }

    /// <summary>
    /// Builds the tray icon and menu once. On every call it refreshes the tooltip and the exit
    /// label to match whether a watcher is active, then makes the icon visible.
    /// </summary>
    private void ShowTray()
    {
        var active = _watcher?.Active == true;
        if (_tray is null)
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add(Texts.TrayOpen, null, (_, _) => ShowFromTray());
            // Exit sets the flag first so HideToTrayInsteadOfClosing lets the close pass. The
            // window is shown before Close so any unsaved-document question has a visible owner.
            menu.Items.Add(Texts.TrayExit, null, (_, _) => { _exitFromTray = true; ShowFromTray(); Close(); });
            _tray = new System.Windows.Forms.NotifyIcon { ContextMenuStrip = menu, Icon = TrayIcon() };
            _tray.DoubleClick += (_, _) => ShowFromTray();
        }
        _tray.Text = active ? Texts.TrayTitle : Texts.TrayTitlePlain;
        // Index 1 is the exit item because it is the second one added to the menu.
        _tray.ContextMenuStrip!.Items[1].Text = active ? Texts.TrayExit : Texts.TrayExitPlain;
        _tray.Visible = true;
    }

    /// <summary>O mesmo ícone do executável e da janela, em vez do genérico.</summary>
    internal static System.Drawing.Icon TrayIcon()
    {
        // Falls back to the system application icon when the embedded icon resource is not found.
        var info = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/fenvaza.ico"));
        return info is null ? System.Drawing.SystemIcons.Application : new System.Drawing.Icon(info.Stream);
    }

    /// <summary>
    /// Shows the window through the tray helper and hides the tray icon, since the two are never
    /// shown together.
    /// </summary>
    private void ShowFromTray()
    {
        Tray.Show();
        if (_tray is not null) _tray.Visible = false;
    }

    /// <summary>
    /// Disposes the watcher and the tray icon, so both are rebuilt from scratch if they are needed
    /// again.
    /// </summary>
    private void StopWatching()
    {
        _watcher?.Dispose();
        _watcher = null;
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
    }

    public MainWindow(List<string> startupFiles) : this(startupFiles, null) { }

    /// <summary>
    /// Shared constructor. InitializeComponent must run before Title and the named controls are
    /// used. Job windows are parked and timed. Editor windows restore their saved placement when
    /// the handle exists and track moves and resizes. Both start the engines once Loaded fires.
    /// </summary>
    private MainWindow(List<string> startupFiles, PrintJob? job)
    {
        InitializeComponent();
        Title = Texts.WindowTitle(Installer.CurrentVersion.ToString(3), _devEditor is not null);
        _pendingFiles = startupFiles;
        _job = job;
        if (job is not null) PrepareJobWindow();
        else
        {
            SourceInitialized += (_, _) => WindowFit.Apply(this, SavedWindowPath);
            // Creates the tray helper now for editor windows, so SaveWindow and OpenFiles always
            // find one.
            _ = Tray;
            LocationChanged += (_, _) => RememberNormalWindow();
            SizeChanged += (_, _) => RememberNormalWindow();
        }
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>
    /// Brings the window forward from the tray, minimized or parked state. It drops batches in
    /// operator mode with a notice, queues files in _pendingFiles until the page is ready, and
    /// otherwise posts each batch as "openBatch" and each other file as "openFile".
    /// </summary>
    public void OpenFiles(List<string> files)
    {
        if (!IsVisible || Tray.Parked) ShowFromTray();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        var (listed, refused) = OperatorMode.WithoutBatches(files);
        if (refused) Dispatcher.BeginInvoke(() => MessageBox.Show(
            this, Texts.DocBatchOperatorMode, "Fenvaza", MessageBoxButton.OK, MessageBoxImage.Information));
        files = listed;
        if (files.Count == 0) return;
        // Before the page has sent "ready", the files wait for TakeStartupFiles, which delivers
        // them with the startup reply.
        if (!_editorReady) { _pendingFiles.AddRange(files); return; }
        foreach (var reply in OpenBatches(files))
            Editor.CoreWebView2.PostWebMessageAsJson(Json.Serialize(
                new Dictionary<string, object?>(reply) { ["type"] = "openBatch" }));
        foreach (var document in ReadFiles(files.Where(f => !DocumentBatches.IsBatch(f))))
            Editor.CoreWebView2.PostWebMessageAsJson(Json.Serialize(
                new { type = "openFile", document }));
    }

    /// <summary>
    /// Opens every batch path in the list. In operator mode no batch is opened, and the user is
    /// told why. Each batch that fails to open becomes an entry with an "error" text rather than an
    /// exception, so one bad batch does not stop the others.
    /// </summary>
    private List<Dictionary<string, object?>> OpenBatches(IEnumerable<string> paths)
    {
        var batches = paths.Where(DocumentBatches.IsBatch).ToList();
        if (batches.Count > 0 && OperatorMode.Active)
        {
            Dispatcher.BeginInvoke(() => MessageBox.Show(
                this, Texts.DocBatchOperatorMode, "Fenvaza", MessageBoxButton.OK, MessageBoxImage.Information));
            return new();
        }
        return batches.Select(path =>
        {
            try { return new Dictionary<string, object?> { ["lote"] = DocumentBatches.Open(path) }; }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            { return new Dictionary<string, object?> { ["error"] = Texts.OpenFailed(Path.GetFileName(path), ex.Message) }; }
        }).ToList();
    }

    /// <summary>
    /// O caminho tem de ser o de um lote conhecido antes de a posição ser guardada.
    /// </summary>
    private static object SaveBatchStop(Dictionary<string, object?> message)
    {
        // KnownPath checks the path before anything is stored. "items" is kept only when it holds
        // an int, and otherwise stays null. The line defaults to -1 and the item to 0 when absent.
        var path = DocumentBatches.KnownPath(Json.GetString(message, "path"));
        int? items = message.TryGetValue("items", out var n) && n is int count ? count : null;
        BatchStops.Save(path, Json.GetInt(message, "line", -1), Json.GetInt(message, "item", 0),
            items, Json.GetBool(message, "records"), DateTime.UtcNow);
        return new { ok = true };
    }

    private static object ForgetBatchStop(Dictionary<string, object?> message)
    {
        // The same KnownPath check comes before a saved stop is forgotten.
        BatchStops.Forget(DocumentBatches.KnownPath(Json.GetString(message, "path")));
        return new { ok = true };
    }

    /// <summary>
    /// Closing goes through several gates in order. A running queued job is finished first. Hiding
    /// to the tray may cancel the close. An already confirmed or unready window closes directly.
    /// Otherwise the close is cancelled, the page is asked about unsaved work, and Close is called
    /// again after confirmation.
    /// </summary>
    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // close: false, because the window is already closing and a second Close from FinishJob is
        // not needed.
        if (IsJob && !_jobFinished && _jobDone is not null) FinishJob(1, Texts.JobStopped, close: false);
        if (HideToTrayInsteadOfClosing()) { e.Cancel = true; return; }
        // With no page to ask, or a close already confirmed, this stops the watcher, saves the
        // placement of editor windows and lets the close proceed.
        if (_closeConfirmed || !_editorReady || Editor.CoreWebView2 is null)
        {
            _closing = true;
            StopWatching();
            if (!IsJob) SaveWindow();
            base.OnClosing(e);
            return;
        }
        // The close is cancelled before the first await, because the event has returned to WPF by
        // the time the page answers.
        e.Cancel = true;
        var dirty = 0;
        var saved = true;
        try
        {
            // The page may expose a fenvazaBeforeClose hook. Without it the script evaluates to
            // null and the window closes without asking.
            var work = Editor.CoreWebView2.ExecuteScriptAsync("window.fenvazaBeforeClose ? window.fenvazaBeforeClose() : null");
            // The page gets three seconds. On timeout, dirty stays 0 and the window closes without
            // asking.
            if (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(3))) == work && work.Result != "null")
            {
                var result = Json.ParseObject(work.Result);
                dirty = Json.GetInt(result, "dirty");
                saved = Json.GetBool(result, "saved");
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            // O script não devolveu: fecha-se sem pedir. Nunca bloquear o fecho da janela.
        }
        // The question appears only when the page reports unsaved documents that it did not save
        // itself.
        if (dirty > 0 && !saved)
        {
            var answer = MessageBox.Show(this, Texts.CloseWithUnsaved(dirty), "Fenvaza",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
            {
                // A janela fica aberta: nem reinício para instalar nem saída pela bandeja.
                App.RestartForUpdate = false;
                _exitFromTray = false;
                return;
            }
        }
        // Setting the flag makes the second Close take the direct path at the top of this method.
        _closeConfirmed = true;
        Close();
    }

    /// <summary>
    /// Window placement is stored as "janela.json" in the user's settings folder.
    /// </summary>
    private static string SavedWindowPath => Path.Combine(DesktopSettings.UserFolder, "janela.json");

    /// <summary>
    /// Records the window rectangle only in the normal state and while not parked, so maximized,
    /// minimized or parked positions never replace the last normal placement.
    /// </summary>
    private void RememberNormalWindow()
    {
        if (_trayWindow?.Parked != true && WindowState == WindowState.Normal && WindowFit.Current(this) is { } r)
            _normalWindow = r;
    }

    /// <summary>
    /// Saves placement on close. A parked window stores the tray helper's restore rectangle, or the
    /// last normal one when it has none, plus whether it will reopen maximized.
    /// </summary>
    private void SaveWindow()
    {
        RememberNormalWindow();
        if (_trayWindow is { Parked: true } t)
        {
            WindowFit.Save(SavedWindowPath, new SavedWindow(t.RestoreRect ?? _normalWindow,
                t.RestoreState is WindowState.Maximized));
            return;
        }
        WindowFit.Save(SavedWindowPath, new SavedWindow(_normalWindow, Tray.RestoreState is WindowState.Maximized));
    }

    /// <summary>
    /// Disposes the update checker, the license timer and the development HTTP client. _closing is
    /// set first so other code can tell the window is going away.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _closing = true;
        _updates?.Dispose();
        _licenseTimer?.Dispose();
        _devHttp?.Dispose();
        base.OnClosed(e);
    }
    /// <summary>
    /// True only after the page has sent "ready" (TakeStartupFiles). It is reset on every allowed
    /// navigation of the editor view, so nothing is posted to a page that is still loading.
    /// </summary>
    private bool _editorReady;
    /// <summary>
    /// Set once closing no longer needs the page's confirmation, either after the user answered or
    /// by FinishJob.
    /// </summary>
    private bool _closeConfirmed;
    private bool _closing;
    /// <summary>
    /// True while the print view still holds the page a successful raster capture drew. Prints and
    /// PDF exports clear it because they draw again.
    /// </summary>
    private bool _rasterPageReady;
    private CoreWebView2Environment? _environment;
    /// <summary>
    /// Files given at startup or by OpenFiles before the page was ready. TakeStartupFiles drains
    /// it.
    /// </summary>
    private readonly List<string> _pendingFiles;
    /// <summary>
    /// Serializes all use of the print view: direct prints, PDF and raster exports, and the session
    /// migration.
    /// </summary>
    private readonly SemaphoreSlim _printLock = new(1, 1);
    private readonly EmbeddedContent _content = EmbeddedContent.Load();
    /// <summary>
    /// Non-null only when the command line names a development editor server. Local requests are
    /// then forwarded to it instead of the embedded content.
    /// </summary>
    private readonly Uri? _devEditor = DevEditor.FromArgs(Environment.GetCommandLineArgs());
    private readonly object _licenseLock = new();
    /// <summary>
    /// Server address and lock settings come from the command line, the embedded
    /// "fenvaza-desktop.json" and the test-mode setting.
    /// </summary>
    private readonly Uri? _licenseServer = LicenseServer.Configured(
        Environment.GetCommandLineArgs(), Embedded.ReadText("fenvaza-desktop.json"), DesktopSettings.TestMode);
    private readonly LicenseLock _lock = LicenseLock.Configured(
        Environment.GetCommandLineArgs(), Embedded.ReadText("fenvaza-desktop.json"), DesktopSettings.TestMode);
    private UpdateChecker? _updates;
    /// <summary>O script de idioma registado em cada motor, para o trocar sem acumular.</summary>
    private readonly Dictionary<CoreWebView2, string> _languageScripts = new();
    /// <summary>
    /// Keeps two language changes from interleaving the removal and re-adding of the per-engine
    /// scripts.
    /// </summary>
    private readonly SemaphoreSlim _languageLock = new(1, 1);
    private HttpClient? _devHttp;
    /// <summary>Versão aguardando reinício.</summary>
    private UpdateManifest? _readyUpdate;
    private System.Threading.Timer? _licenseTimer;
    private LicenseStatus? _licenseStatus;
    private bool _renewedThisRun;
    private PixelRect? _normalWindow;
    private string? _updateShare;
    /// <summary>
    /// Language the reusable raster page was drawn in. RenderRasterAsync reuses the page only when
    /// it matches the current language.
    /// </summary>
    private string? _rasterPageLanguage;
    /// <summary>
    /// Origens do motor antigo, só enquanto dura a migração da sessão.
    /// </summary>
    private List<Uri>? _migrationOrigins;

    /// <summary>
    /// Para não abrir duas renovações ao mesmo tempo quando a página pede trabalho seguido.
    /// </summary>
    private int _renewingOnUse;

    /// <summary>
    /// Starts background update checks only for a copy that can update itself, with an update
    /// folder configured and a public key available. The first check comes after two seconds in
    /// test mode. A found manifest is stored on the UI thread and announced if the page is ready,
    /// and an up-to-date result clears it.
    /// </summary>
    private void StartUpdates()
    {
        var args = Environment.GetCommandLineArgs();
        var share = DesktopSettings.UpdateFolder(args);
        if (!Updates.CanUpdateThisCopy || share is null || Updates.PublicKey is not { } key) return;
        var installed = Installer.CurrentVersion;
        var first = DesktopSettings.TestMode ? TimeSpan.FromSeconds(2) : UpdateChecker.FirstCheck;
        _updateShare = share;
        _updates = new UpdateChecker(
            manual => UpdateGate.Search(manual, forced => Updates.CheckChannels(
                share, DesktopSettings.TestChannel, installed, key, Updates.StagingFolder,
                forced ? null : Updates.Blocked(Updates.BlockedFile, DateTime.UtcNow),
                new UpdateSearch(forced, null))),
            manifest => Dispatcher.BeginInvoke(() => { _readyUpdate = manifest; if (_editorReady) AnnounceUpdate(); }),
            first, UpdateChecker.Interval, result => {
                if (result.Status == UpdateStatus.UpToDate) Dispatcher.BeginInvoke(() => _readyUpdate = null);
            });
    }

    /// <summary>
    /// Turns operator mode on. When no operator is defined, it warns and stops. Otherwise a ready
    /// page is reloaded so it starts again under the new mode.
    /// </summary>
    public void TurnOnOperatorMode()
    {
        if (OperatorMode.Active) return;
        if (!OperatorMode.TurnOn())
        {
            MessageBox.Show(this, Texts.OperatorNotDefined, "Fenvaza",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_editorReady) Editor.CoreWebView2?.Reload();
    }

    /// <summary>
    /// Builds the reply first. If operator mode is now off, a pending update is announced and a
    /// check is started on a pool thread, because update announcements are held back while the gate
    /// is locked.
    /// </summary>
    private object ExitOperatorMode(Dictionary<string, object?> message)
    {
        var reply = OperatorMode.ExitReply(message);
        if (!OperatorMode.Active)
        {
            Dispatcher.BeginInvoke(AnnounceUpdate);
            var checker = _updates;
            if (checker is not null) Task.Run(checker.Run);
        }
        return reply;
    }

    /// <summary>
    /// Changes the test-channel setting only when the message contains "ativar", after
    /// UpdateGate.Require. Turning it on also starts a check. The reply always reports the current
    /// setting and whether a test location exists.
    /// </summary>
    private object TestChannelRequest(Dictionary<string, object?> message)
    {
        if (message.ContainsKey("ativar"))
        {
            UpdateGate.Require();
            var ativar = Json.GetBool(message, "ativar");
            DesktopSettings.SaveTestChannel(ativar);
            Log.Info("atualizacoes", ativar ? "Versões de teste: ligadas." : "Versões de teste: desligadas.");
            if (ativar) { var checker = _updates; if (checker is not null) Task.Run(checker.Run); }
        }
        return new { ativo = DesktopSettings.TestChannel,
            disponivel = _updates is not null && Updates.TestLocations(_updateShare) is not null };
    }

    /// <summary>
    /// Each setting is changed only when its key is present. Policy can forbid turning
    /// start-with-Windows on but not turning it off. The reply reads both values back from storage.
    /// </summary>
    private static object StartupRequest(Dictionary<string, object?> message)
    {
        if (message.ContainsKey("areaNotificacao")) DesktopSettings.SaveKeepInTray(Json.GetBool(message, "areaNotificacao"));
        if (message.ContainsKey("comWindows"))
        {
            if (Policy.StartWithWindowsDisabled && Json.GetBool(message, "comWindows")) throw new InvalidOperationException(Texts.PolicyNoAutoStart);
            AutoStart.Set(AutoStart.KeyPath, Json.GetBool(message, "comWindows"), AutoStart.Exe);
        }
        return new { areaNotificacao = DesktopSettings.KeepInTray, comWindows = AutoStart.IsEnabled(AutoStart.KeyPath) };
    }

    /// <summary>
    /// Reports every policy restriction to the page so it can disable the matching controls.
    /// </summary>
    private static object PolicyRequest() => new
    {
        atualizacoes = Policy.UpdatesDisabled, origemAtualizacoes = Policy.UpdateSourceFixed is not null,
        relatoriosErro = Policy.ErrorReportsDisabled,
        modoDesenvolvimento = Policy.DevModeDisabled,
        arrancarComWindows = Policy.StartWithWindowsDisabled,
        origemWeb = Policy.WebSourcesDisabled, basesDados = Policy.DatabaseSourcesDisabled,
        diasHistorico = Policy.Current.Number(Policy.PrintHistoryDays),
        apenasResumoHistorico = Policy.PrintHistoryOnlySummary,
        diasRegistos = Policy.Current.Number(Policy.LogDays),
    };

    /// <summary>
    /// Announces a blocked update only when the program was started with the blocked-update option
    /// and the blocked file still lists a version. The notes are sent empty.
    /// </summary>
    private void AnnounceBlockedUpdate()
    {
        if (CliOptions.Has(Environment.GetCommandLineArgs(), CliOptions.UpdateBlocked)
            && Updates.Blocked(Updates.BlockedFile, DateTime.UtcNow) is { } version
            && Editor.CoreWebView2 is { } core)
            core.PostWebMessageAsJson(Json.Serialize(new { type = "updateBlocked",
                update = new { versao = version.ToString(3), notas = "" } }));
    }

    /// <summary>
    /// Nothing is posted while UpdateGate is locked, and only when a manifest is stored and the
    /// editor engine exists.
    /// </summary>
    private void AnnounceUpdate()
    {
        if (UpdateGate.Locked) return;
        var manifest = _readyUpdate;
        if (manifest is not null && Editor.CoreWebView2 is { } core)
            core.PostWebMessageAsJson(Json.Serialize(new
            {
                type = "updateReady",
                update = new
                {
                    versao = manifest.Version.ToString(3),
                    notas = manifest.Notes,
                },
            }));
    }

    /// <summary>
    /// Checks for updates when the user asks. Policy comes first, then a missing checker, then the
    /// locked gate. Only after those does the check run on a pool thread. Ready stores and
    /// announces the manifest, up-to-date clears it, and any status other than the three named
    /// becomes "unavailable".
    /// </summary>
    private async Task<object> CheckUpdatesNowAsync()
    {
        if (Policy.UpdatesDisabled) return new { estado = "policy", versao = (string?)null };
        if (_updates is not { } checker) return new { estado = "disabled", versao = (string?)null };
        if (UpdateGate.Locked) return new { estado = "operator", versao = (string?)null };
        var result = await Task.Run(checker.CheckNow);
        Log.Info("atualizacoes", $"Procurar atualizações: {result.Status}{(result.Detail is null ? "" : $" ({result.Detail})")}.");
        if (result.Status == UpdateStatus.Ready && result.Manifest is { } ready)
        {
            _readyUpdate = ready;
            AnnounceUpdate();
        }
        if (result.Status == UpdateStatus.UpToDate) _readyUpdate = null;
        return new
        {
            estado = result.Status switch
            {
                UpdateStatus.Ready => "ready",
                UpdateStatus.UpToDate => "upToDate",
                UpdateStatus.Invalid => "invalid",
                _ => "unavailable",
            },
            versao = result.Manifest?.Version.ToString(3),
        };
    }

    /// <summary>
    /// Restarts to install only when a verified staged update still exists. Otherwise it clears the
    /// stored manifest and fails the request. The flag stops HideToTrayInsteadOfClosing from
    /// keeping the window alive.
    /// </summary>
    private object RestartToUpdate()
    {
        UpdateGate.Require();
        if (Updates.PublicKey is not { } key || Updates.Staged(Updates.StagingFolder, Installer.CurrentVersion, key) is null)
        {
            _readyUpdate = null;
            throw new InvalidOperationException(Texts.NoUpdateReady);
        }
        App.RestartForUpdate = true;
        Dispatcher.BeginInvoke(Close); // após a mensagem de resposta
        return new { ok = true };
    }

    /// <summary>
    /// Creates the shared environment and both engines, then configures them. Job windows use a
    /// folder chosen by JobWebViewFolders, and editor windows use "WebView2" in the user folder.
    /// Job windows stop after navigating. Editor windows migrate the old session and check the
    /// license before loading the site, then start updates, license checks and watching.
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            var options = new CoreWebView2EnvironmentOptions(additionalBrowserArguments: WebViewPolicy.Arguments);
            _environment = await CoreWebView2Environment.CreateAsync(null,
                IsJob ? JobWebViewFolders.Choose(DesktopSettings.UserFolder)
                      : Path.Combine(DesktopSettings.UserFolder, "WebView2"),
                options);
            await Editor.EnsureCoreWebView2Async(_environment);
            await PrintView.EnsureCoreWebView2Async(_environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing WebView2 runtime ends a job with code 1, and in the editor it replaces the
            // page with a message panel.
            if (IsJob) { FinishJob(1, Texts.WebViewMissing); return; }
            ShowPanel(Texts.WebViewMissing);
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Error("webview", "O motor do editor não arrancou: " + ex.Message, ex);
            if (IsJob) { FinishJob(1, Texts.JobEditorFailed(ex.Message.TrimEnd('.'))); return; }
            ShowPanel(Texts.UnexpectedError(ex.Message));
            return;
        }
        // The language scripts are registered before any navigation so the first document of each
        // engine already gets them.
        await InjectLanguageAsync(Editor.CoreWebView2, Texts.Language);
        await InjectLanguageAsync(PrintView.CoreWebView2, Texts.Language);

        var core = Editor.CoreWebView2;
        // Os atalhos do navegador e as ferramentas de programador só existem em desenvolvimento.
        var development = DevEditor.IsDevelopment(Environment.GetCommandLineArgs());
        core.Settings.AreDevToolsEnabled = development;
        core.Settings.AreBrowserAcceleratorKeysEnabled = development;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        // O descarregamento é cancelado mal começa: toda a gravação passa pelos diálogos do programa.
        core.DownloadStarting += (_, e) => { e.Cancel = true; e.Handled = true; };
        Editor.ZoomFactor = 1.0;
        // migration: false means the editor view never serves the migration page.
        Isolate(core, migration: false);
        core.WebMessageReceived += OnWebMessage;
        core.PermissionRequested += (_, e) => {
            if (LocalSite.AllowsPermission(e.PermissionKind.ToString(), e.Uri)) e.State = CoreWebView2PermissionState.Allow;
        };
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += (_, e) => {
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // A failed load ends a job with code 1 and shows the message panel in the editor.
                // Cancelled navigations, such as ones cancelled in OnNavigationStarting, are
                // ignored.
                if (IsJob) { FinishJob(1, Texts.EditorLoadFailed(e.WebErrorStatus.ToString())); return; }
                ShowPanel(Texts.EditorLoadFailed(e.WebErrorStatus.ToString()));
            }
        };
        core.NewWindowRequested += (_, e) => {
            e.Handled = true; // nenhum destino abre uma janela do navegador
            OpenExternal(e.Uri, e.IsUserInitiated);
        };
        // An empty or whitespace page title falls back to "Fenvaza".
        core.DocumentTitleChanged += (_, _) => Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "Fenvaza" : core.DocumentTitle;
        core.ProcessFailed += (_, e) => OnEditorProcessFailed(e);

        // O segundo motor serve só para paginar impressões directas e para o desenho das exportações.
        // Não navega sozinho nem abre janelas.
        var print = PrintView.CoreWebView2;
        // Only the print view answers with the migration page while a migration is running.
        Isolate(print, true);
        print.NavigationStarting += (_, e) => {
            // The print view may load only pages the local site allows, plus the legacy pages
            // while _migrationOrigins is set.
            if (LocalSite.Navigation(e.Uri) != NavigationKind.Allow
                && !IsMigrationPage(e.Uri)) e.Cancel = true;
        };
        print.NewWindowRequested += (_, e) => e.Handled = true;
        print.ProcessFailed += (_, e) => Log.Error("webview",
            $"O motor da página de impressão falhou: {e.ProcessFailedKind} ({e.Reason}, código {e.ExitCode}).", null);

        Log.Info("aplicacao", "Fenvaza " + Installer.CurrentVersion.ToString(3) + " arrancou (" + Environment.OSVersion.VersionString + ", WebView2 " + _environment?.BrowserVersionString + ").");
        if (IsJob)
        {
            // Job windows load the site with the job flag and skip migration, the license check,
            // updates and watching.
            core.Navigate("https://fenvaza.local/?trabalho=1");
            return;
        }
        // The migration has to finish, or be abandoned, before the editor first navigates, so the
        // page opens with the migrated session.
        await MigrateSessionAsync();
        await Task.Run(CheckLicense);
        core.Navigate(LocalSite.Origin);

        StartUpdates();
        StartLicenseChecks();
        StartWatching();
    }

    /// <summary>
    /// The "*" filter over all contexts sends every request of the view to OnResourceRequested, and
    /// each of its paths sets a response, so the view's content always comes from this class.
    /// </summary>
    private void Isolate(CoreWebView2 view, bool migration)
    {
        view.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        view.WebResourceRequested += (_, e) => OnResourceRequested(e, migration);
    }

    /// <summary>
    /// A migration view serves the migration page for GET requests to legacy pages. In development,
    /// local requests go to the dev server. Otherwise LocalSite.Route either serves an embedded
    /// file with status 200 or answers with its status and a plain-text reason.
    /// </summary>
    private void OnResourceRequested(CoreWebView2WebResourceRequestedEventArgs e, bool migration)
    {
        var request = e.Request;
        if (migration && request.Method == "GET" && IsMigrationPage(request.Uri))
        {
            e.Response = Respond(200, new MemoryStream(System.Text.Encoding.UTF8.GetBytes(SessionMigration.Page)),
                SessionMigration.PageHeaders);
            return;
        }
        if (_devEditor is not null && LocalSite.IsLocal(request.Uri)) { ForwardToDevEditor(e); return; }
        var route = LocalSite.Route(request.Uri, request.Method, _content.Files);
        if (route.Kind == RouteKind.Serve) e.Response = Respond(200, _content.Open(route.Path), LocalSite.Headers(route.Path));
        else e.Response = Respond(route.Status, new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ReasonPhrase(route.Status))),
            LocalSite.ErrorHeaders("text/plain; charset=utf-8"));
    }

    /// <summary>Em desenvolvimento, passa ao servidor do editor o que a página pede.</summary>
    private async void ForwardToDevEditor(CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Forwards a page request to the development server. Only GET and HEAD are passed on
        // (others get 403), and URLs DevEditor.Map cannot translate get 400. A deferral keeps the
        // request pending during the await, and any network failure becomes a 404 naming the
        // server.
        var request = e.Request;
        if (request.Method is not "GET" and not "HEAD")
        {
            e.Response = Respond(403, new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ReasonPhrase(403))),
                DevEditor.Headers("text/plain; charset=utf-8"));
            return;
        }
        var target = DevEditor.Map(request.Uri, _devEditor!);
        if (target is null)
        {
            e.Response = Respond(400, new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ReasonPhrase(400))),
                DevEditor.Headers("text/plain; charset=utf-8"));
            return;
        }
        var deferral = e.GetDeferral();
        try
        {
            // One client with a 30-second timeout is created on first use and reused for every
            // forwarded request until OnClosed disposes it.
            _devHttp ??= new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var message = new HttpRequestMessage(new HttpMethod(request.Method), target);
            using var response = await _devHttp.SendAsync(message);
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // Without a Content-Type from the server, the type is guessed from the path of the
            // original request.
            var type = response.Content.Headers.ContentType?.ToString() ?? LocalSite.MimeType(new Uri(request.Uri).AbsolutePath);
            e.Response = Respond((int)response.StatusCode, new MemoryStream(bytes), DevEditor.Headers(type));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            e.Response = Respond(404, new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Texts.DevServerNoResponse(_devEditor!.ToString(), ex.Message))),
                DevEditor.Headers("text/plain; charset=utf-8"));
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// Every response is built from the shared environment, so this requires StartAsync to have
    /// created it.
    /// </summary>
    private CoreWebView2WebResourceResponse Respond(int status, Stream content, IDictionary<string, string> headers)
        => _environment!.CreateWebResourceResponse(content, status, ReasonPhrase(status), LocalSite.HeaderText(headers));

    /// <summary>
    /// Statuses other than the four listed get "Error". For example, 500 gives "Error".
    /// </summary>
    private static string ReasonPhrase(int status) => status switch
    {
        200 => "OK", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", _ => "Error",
    };

    /// <summary>
    /// Hides the editor and shows the message panel instead.
    /// </summary>
    private void ShowPanel(string message)
    {
        Editor.Visibility = Visibility.Collapsed;
        PanelMessage.Text = message;
        MessagePanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Keeps one language script per engine. The id returned when the script is added is stored, so
    /// the next call can remove that exact script before adding the new one.
    /// </summary>
    private async Task InjectLanguageAsync(CoreWebView2 view, string language)
    {
        // Um único script de idioma por motor: o anterior sai antes de o novo entrar.
        if (_languageScripts.TryGetValue(view, out var previous))
            view.RemoveScriptToExecuteOnDocumentCreated(previous);
        _languageScripts[view] = await view.AddScriptToExecuteOnDocumentCreatedAsync(EditorBridge.LanguageScript(language));
    }

    /// <summary>
    /// Parses the language and, under the lock, saves it, re-registers the script in every engine
    /// that has one, and only then switches the host's texts. The new script applies to documents
    /// created afterwards.
    /// </summary>
    private async Task<object> SetLanguageAsync(Dictionary<string, object?> message)
    {
        var language = EditorBridge.ParseLanguage(message);
        await _languageLock.WaitAsync();
        try
        {
            DesktopSettings.SaveLanguage(language);
            foreach (var view in _languageScripts.Keys.ToList()) await InjectLanguageAsync(view, language);
            Texts.Use(language);
        }
        finally { _languageLock.Release(); }
        Log.Info("aplicacao", $"Idioma mudado para {language}.");
        return new { language };
    }

    private bool IsMigrationPage(string url) => _migrationOrigins is not null
        && SessionMigration.IsLegacyPage(url, _migrationOrigins);

    /// <summary>
    /// Passa para aqui a sessão que ficou no motor antigo, se ainda há onde a buscar.
    /// </summary>
    private async Task MigrateSessionAsync()
    {
        // Migrates the old session once. The work gets 15 seconds. On timeout it is cancelled and
        // left running, and it is not marked done, so the next start tries again. Errors are
        // swallowed and also leave it unmarked. _migrationOrigins is cleared in every case.
        if (SessionMigration.IsDone(DesktopSettings.UserFolder)) return;
        using var abandoned = new CancellationTokenSource();
        // A migração usa o motor de impressão: as impressões esperam por ela, mesmo abandonada.
        await _printLock.WaitAsync();
        try
        {
            var work = MigrateFromLegacyAsync(abandoned.Token);
            // The print lock is released when the migration work itself ends, not when this method
            // returns. An abandoned migration still keeps prints waiting until it really stops.
            _ = work.ContinueWith(_ => _printLock.Release(), TaskScheduler.Default);
            if (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(15))) != work) { abandoned.Cancel(); return; }
            await work;
            SessionMigration.MarkDone(DesktopSettings.UserFolder);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException
            or ArgumentException or System.Runtime.InteropServices.COMException)
        { }
        finally
        {
            _migrationOrigins = null;
        }
    }

    /// <summary>
    /// Visits each legacy origin in the print view with five seconds for each, and reads the
    /// session from every page that loads and parses. It then loads the current print page, reads
    /// its session, lets SessionMigration.Choose pick one, and writes that one back.
    /// </summary>
    private async Task MigrateFromLegacyAsync(CancellationToken abandoned)
    {
        var view = PrintView.CoreWebView2;
        var origins = SessionMigration.LegacyOrigins(DesktopSettings.Candidates(Environment.GetCommandLineArgs()));
        // With no legacy origin there is nothing to migrate. The method returns normally, so the
        // caller marks the migration done.
        if (origins.Count == 0) return;
        _migrationOrigins = origins;
        var legacy = new List<string[]>();
        foreach (var url in origins)
        {
            if (!await NavigateAsync(view, url.ToString(), TimeSpan.FromSeconds(5))) continue;
            var parsed = SessionMigration.ParseRead(await view.ExecuteScriptAsync(SessionMigration.ReadScript));
            if (parsed is not null) legacy.Add(parsed);
        }
        // Cleared before loading the current print page, so the print view's navigation filter
        // stops allowing legacy pages.
        _migrationOrigins = null;
        if (!await NavigateAsync(view, "https://fenvaza.local/print.html", TimeSpan.FromSeconds(5)))
            throw new InvalidOperationException(Texts.MigrationPageUnavailable);
        var current = SessionMigration.ParseRead(await view.ExecuteScriptAsync(SessionMigration.ReadScript))
            ?? throw new InvalidOperationException(Texts.MigrationSessionUnreadable);
        var chosen = SessionMigration.Choose(legacy, current);
        abandoned.ThrowIfCancellationRequested(); // tarde demais: o editor já abriu com a sessão que havia
        if (chosen is not null) await view.ExecuteScriptAsync(SessionMigration.WriteScript(chosen));
    }

    /// <summary>
    /// Espera pela página, que o WebView2 comunica pelo NavigationCompleted, até ao prazo dado.
    /// </summary>
    private static async Task<bool> NavigateAsync(CoreWebView2 view, string url, TimeSpan timeout)
    {
        // The handler is attached before Navigate so an early completion is not missed, and
        // detached in finally. The result is false on timeout or a failed load. For example, a
        // page completing after five seconds gives false, and its late completion goes unseen.
        var loaded = new TaskCompletionSource<bool>();
        void Done(object? _, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);
        view.NavigationCompleted += Done;
        try
        {
            view.Navigate(url);
            return await Task.WhenAny(loaded.Task, Task.Delay(timeout)) == loaded.Task && loaded.Task.Result;
        }
        finally { view.NavigationCompleted -= Done; }
    }

    /// <summary>
    /// An allowed navigation of the editor marks it not ready until the new page sends "ready".
    /// External addresses are cancelled and may open in the shell. Anything else is cancelled.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        switch (LocalSite.Navigation(e.Uri))
        {
            case NavigationKind.Allow: _editorReady = false; break;
            case NavigationKind.External:
                e.Cancel = true;
                OpenExternal(e.Uri, e.IsUserInitiated);
                break;
            default: e.Cancel = true; break;
        }
    }

    private static void OpenExternal(string uri, bool userInitiated)
    {
        // WebViewPolicy decides from whether the user started it. The Uri round trip passes a
        // normalized address to the shell.
        if (WebViewPolicy.ShouldOpenExternal(userInitiated, uri))
            Process.Start(new ProcessStartInfo(new Uri(uri).ToString()) { UseShellExecute = true });
    }

    /// <summary>
    /// Handles every page request. Messages from non-local sources and unparsable JSON are dropped
    /// without reply. Otherwise the license lock and operator-mode checks run before any handler, a
    /// renewal may start in the background, and exactly one reply with the request's id is posted,
    /// either the handler's data or the exception caught.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!LocalSite.IsLocal(e.Source)) return;
        Dictionary<string, object?> message;
        try { message = await Json.ParseObjectAsync(e.WebMessageAsJson); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return; }
        var id = Json.GetInt(message, "id");
        var type = Json.GetString(message, "type");
        object? data = null;
        Exception? error = null;
        try
        {
            // Guarded request types fail with the "licenseLocked" code while the lock is in force
            // at the current UTC time.
            if (type is not null && LicenseLock.GuardedRequests.Contains(type) && _lock.IsLocked(DateTime.UtcNow))
                throw new RequestException(Texts.LicenseLocked, "licenseLocked");
            // Uma única barreira, para um pedido novo não chegar a tocar nos dados antes do
            // operador.
            if (BridgeRequests.OperatorRefusal(type) is { } reason) throw reason;
            // The renewal runs in the background, so the print or export does not wait for the
            // license server.
            if (type is not null && LicenseSession.RenewOnUseRequests.Contains(type)) RenewOnUse();
            data = type switch
            {
                "print" => await PrintDocumentAsync(message),
                "renderPdf" => await RenderPdfAsync(message),
                "renderRaster" => await RenderRasterAsync(message),
                "converterImagem" => await Task.Run(() => Metafiles.Reply(message, MetafileSandbox.ToPng)),
                "saveFile" => SaveExportFile(message),
                "printRaw" => await PrintRawAsync(message),
                "gravarHistorico" => await Task.Run(() => PrintHistory.SaveReply(message)),
                "historico" => await Task.Run(() => PrintHistory.ListReply(message)),
                "entradaHistorico" => await Task.Run(() => PrintHistory.EntryReply(message)),
                "modoOperador" => OperatorMode.Reply(),
                "gravarModoOperador" => await Task.Run(() => OperatorMode.SaveReply(message)),
                "sairModoOperador" => await Task.Run(() => ExitOperatorMode(message)),
                "documentosOperador" => await Task.Run(OperatorMode.DocumentsReply),
                "documentoOperador" => await Task.Run(() => OperatorMode.DocumentReply(message)),
                "pastasVigiadas" => await Task.Run(WatchReply),
                "gravarPastaVigiada" => await SaveWatchAsync(message),
                "retirarPastaVigiada" => await Task.Run(() => RemoveWatch(message)),
                "escolherPastaVigiada" => ChooseWatchFolder(),
                "escolherDocumentoVigiado" => ChooseWatchDocument(),
                "trabalho" => JobReply(),
                "trabalhoFeito" => JobDone(message),
                "gravarPdfTrabalho" => SaveJobPdf(message),
                "abrirLote" => await OpenBatchAsync(),
                "gravarLote" => SaveBatch(message),
                "pontoLote" => await Task.Run(() => new { item = BatchStops.Reply(BatchStops.Get(DocumentBatches.KnownPath(Json.GetString(message, "path")))) }),
                "guardarPontoLote" => await Task.Run(() => SaveBatchStop(message)),
                "esquecerPontoLote" => await Task.Run(() => ForgetBatchStop(message)),
                "confiarLote" => await Task.Run(() => new { records = DocumentBatches.Trust(Json.GetString(message, "path")) }),
                "contadores" => await Task.Run(() => Counters.PeekReply(message)),
                "reservarContadores" => await Task.Run(() => Counters.ReserveReply(message, DateTime.Now)),
                "devolverContadores" => await Task.Run(() => Counters.ReturnReply(message)),
                "definirContador" => await Task.Run(() => Counters.SetReply(message, DateTime.Now)),
                "ficheiroFonte" => await Task.Run(() => WindowsFonts.FileReply(message, WindowsFonts.List())),
                "infoBasesDados" => await Task.Run(() => { Policy.RequireDatabaseSources(); return DatabaseRequests.Info(message, DatabaseStore.Default); }),
                "ligarBaseDados" => await Task.Run(() => { Policy.RequireDatabaseSources(); return DatabaseRequests.Connect(message, DatabaseStore.Default); }),
                "infoWeb" => await Task.Run(() => { Policy.RequireWebSources(); return WebRequests.Info(message, DatabaseStore.Web); }),
                "lerWeb" => await ReadWebAsync(message),
                "installation" => InstallationState(),
                "install" => InstallHere(),
                "removeOldInstallation" => RemoveOldInstallation(),
                "associateFiles" => AssociateFiles(),
                "save" => SaveDocument(message),
                "recentes" =>
                    new { docs = (await RecentFiles.ListAsync(DocumentFiles.RecentPaths, RecentFiles.Check,
                        RecentFiles.CheckTimeout))
                        .Select(f => new { path = f.Path, name = f.Name, unreachable = f.Unreachable })
                        .ToList() },
                "abrirRecente" => new { doc = await OpenRecentAsync(Json.GetString(message, "path")) },
                "retirarRecente" => RemoveRecent(Json.GetString(message, "path")),
                "abrirPasta" => OpenFolder(Json.GetString(message, "path")),
                "gravarRecuperacao" => SaveRecovery(message),
                "restartToUpdate" => RestartToUpdate(),
                "procurarAtualizacoes" => await CheckUpdatesNowAsync(),
                "versoesDeTeste" => TestChannelRequest(message),
                "arranque" => StartupRequest(message),
                "politica" => PolicyRequest(),
                "definicoesHistorico" => HistorySettingsRequest(message),
                "enviarRelatorio" => await SendErrorReportAsync(message),
                "falhaPendente" => Crashes.Reply(Crashes.Pending(DesktopSettings.UserFolder)),
                "falhaVista" => new { ok = Crashes.MarkSeen(DesktopSettings.UserFolder, Json.GetString(message, "falha")) },
                "setLanguage" => await SetLanguageAsync(message),
                "gravarLinguagemImpressora" => PrinterLanguagesReply(PrinterLanguages.Save(
                    Json.GetString(message, "printer"), Json.GetString(message, "language"))),
                "acertosImpressoras" => PrinterOffsetsReply(PrinterOffsets.List()),
                "gravarAcertoImpressora" => PrinterOffsetsReply(PrinterOffsets.Save(
                    Json.GetString(message, "printer"),
                    message.TryGetValue("xMm", out var x) ? x : null,
                    message.TryGetValue("yMm", out var y) ? y : null)),
                "nomesImpressoras" => PrinterNamesReply(PrinterNames.List()),
                "gravarNomesImpressoras" => PrinterNamesReply(PrinterNames.Save(
                    message.TryGetValue("names", out var names) ? names : null)),
                "fontes" => await Task.Run(() => WindowsFonts.Reply(WindowsFonts.List())),
                "version" => new { version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) },
                "ready" => TakeStartupFiles(),
                "printers" => new { printers = OperatorMode.FilterPrinters(await Task.Run(() => Printers.List()))
                        .Select(p => new { p.Name, p.IsDefault, p.IsZebra, p.Language, detected = p.Detected, p.Choice, p.Dpi, p.Driver, problems = p.Problems }).ToList() },
                "posto" => Station.Reply(),
                "openDialog" =>
                    new { docs = ReadFiles(DocumentFiles.ChooseToOpen(this, Json.GetString(message, "kind") == "import",
                        Json.GetString(message, "near"))) },
                "openData" => OpenDataFile(message),
                "ligarOrigem" => await ChooseDataSourceAsync(message),
                "escolherDocumentosLote" => new { paths = DocumentBatches.ChooseDocuments(this, Json.GetString(message, "near")) },
                "escolherRegistosLote" => new { path = DocumentBatches.ChooseRecords(this, Json.GetString(message, "near")) },
                "lerFicheiroLote" => await Task.Run(() => DocumentBatches.ReadFile(
                    Json.GetString(message, "path"), Json.GetString(message, "kind"))),
                "lerOrigem" => await ReadDataSourceAsync(message),
                "escolherFicheiroAccess" => ChooseAccessFileAllowed(Json.GetString(message, "near")),
                "lerBaseDados" => await ReadDatabaseAsync(message),
                "openDropped" => OpenDropped(e),
                "supportInfo" => SupportInfo(),
                "openLogFolder" => OpenLogFolder(),
                "log" => WriteEditorLog(message),
                "ativarLicenca" => await ActivateLicenseAsync(),
                "licenca" => await Task.Run(LicenseInfo),
                "licencaPedirCodigo" => await LicenseRequestAsync(s => s.RequestCode(
                    Json.GetString(message, "email") ?? "", Json.GetString(message, "empresa"),
                    Texts.Language, Json.GetBool(message, "marketing"))),
                "licencaEntrar" => await LicenseRequestAsync(s => s.Confirm(
                    Json.GetString(message, "email") ?? "", Json.GetString(message, "codigo") ?? "",
                    Json.GetString(message, "empresa"))),
                "licencaRenovar" => await LicenseRequestAsync(s =>
                {
                    // A renewal requested from the page counts for this run when it succeeds or
                    // reports an invalid token, so later periodic ticks see it through
                    // ShouldRenew.
                    var outcome = s.Renew();
                    _renewedThisRun |= outcome.Kind is LicenseReplyKind.Ok or LicenseReplyKind.TokenInvalid;
                    return outcome;
                }),
                "licencaDesativar" => await LicenseRequestAsync(s => s.Deactivate()),
                _ => throw EditorBridge.UnknownRequest(type),
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any handler failure except out-of-memory is logged and becomes the failure reply, so
            // the page always gets an answer to a parsed request.
            error = ex;
            Log.Error("pedido " + type, ex.Message, ex);
        }
        try
        {
            // Success and failure replies both carry the request's id so the page can match them
            // to its calls.
            Editor.CoreWebView2?.PostWebMessageAsJson(error is null
                ? EditorBridge.Success(id, data)
                : EditorBridge.Failure(id, error));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // O motor pode ter acabado entre o processamento e a resposta: a janela fechada no meio
            // de um pedido deixa-o sem destino, e a única coisa a fazer é largar a resposta.
            Log.Info("pedido " + type, "Resposta sem destino: " + ex.Message);
        }
    }

    /// <summary>
    /// Prints one document through the print view. The operator-mode printer check and the lookup
    /// of the installed printer name run before the print lock is taken. A blank printer name is
    /// kept as it is, so the print settings keep their default printer. The page is drawn and
    /// printed at its exact paper size with no margins and scale 1.
    /// </summary>
    private async Task<object> PrintDocumentAsync(Dictionary<string, object?> message)
    {
        var request = PdfExport.ParsePrint(message);
        await Task.Run(() => OperatorMode.RequirePrinter(request.Printer, Printers.Queues));
        var printer = string.IsNullOrWhiteSpace(request.Printer) ? request.Printer
            : await Task.Run(() => Printers.Installed(request.Printer, Printers.Names()));
        var paperWidth = request.PaperWidthMm;
        var paperHeight = request.PaperHeightMm;
        var copies = request.Copies;
        await _printLock.WaitAsync();
        try
        {
            var view = PrintView.CoreWebView2;
            // Drawing navigates the print view again, so the raster page can no longer be reused.
            _rasterPageReady = false;
            await DrawAsync(view, request.Pdf.Document, request.Pdf.Options, PdfExport.DrawTimeoutFor(request.Pdf.Labels), Texts.PrintTimeout);
            var settings = _environment!.CreatePrintSettings();
            if (!string.IsNullOrWhiteSpace(printer)) settings.PrinterName = printer;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
            settings.ScaleFactor = 1.0;
            settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
            // Millimetres become inches for WebView2: a 100 mm label gives 100 / 25.4 = 3.937
            // inches.
            settings.PageWidth = paperWidth / 25.4;
            settings.PageHeight = paperHeight / 25.4;
            settings.Orientation = CoreWebView2PrintOrientation.Portrait;
            settings.Copies = copies;
            var status = await view.PrintAsync(settings);
            // Only Succeeded returns. Printer unavailable and every other status throw, and the
            // error reaches the page.
            return status switch
            {
                CoreWebView2PrintStatus.Succeeded => new { printer },
                CoreWebView2PrintStatus.PrinterUnavailable => throw new InvalidOperationException(Texts.PrinterUnavailable(printer)),
                _ => throw new InvalidOperationException(Texts.PrintFailed),
            };
        }
        finally { _printLock.Release(); }
    }

    /// <summary>
    /// Draws a document in the print view. It reloads print.html unless navigate is false, calls
    /// window.fenvazaRender, then polls every 50 ms until the page sets fenvazaReady, reports
    /// fenvazaError or the timeout passes. A timeout throws with the caller's message.
    /// </summary>
    private static async Task DrawAsync(CoreWebView2 view, object? document, object? options, TimeSpan timeout, string timeoutMessage, bool navigate = true)
    {
        if (navigate && !await NavigateAsync(view, "https://fenvaza.local/print.html", PdfExport.LoadTimeout))
            throw new InvalidOperationException(Texts.PrintPageLoadFailed);
        await view.ExecuteScriptAsync("window.fenvazaRender(" + Json.Serialize(document) + ", " + Json.Serialize(options) + ")");
        var started = DateTime.UtcNow;
        while (true)
        {
            var result = await view.ExecuteScriptAsync("window.fenvazaError ? 'erro:' + window.fenvazaError : (window.fenvazaReady === true ? 'pronto' : '')");
            // ExecuteScriptAsync returns JSON, so the string result arrives quoted and is decoded
            // here. An empty string means not ready yet.
            var value = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(result) ?? "";
            if (value == "pronto") break;
            // "erro:" has five characters, so "erro:bad font" reports "bad font".
            if (value.StartsWith("erro:", StringComparison.Ordinal)) throw new InvalidOperationException(Texts.DrawError(value.Substring(5)));
            if (DateTime.UtcNow - started > timeout) throw new InvalidOperationException(timeoutMessage);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Draws the document and asks the engine for a PDF through Page.printToPDF with the export
    /// parameters. The draw timeout and the PDF timeout both scale with the number of labels, and
    /// the result is read with a maximum size.
    /// </summary>
    private async Task<object> RenderPdfAsync(Dictionary<string, object?> message)
    {
        var request = PdfExport.Parse(message);
        await _printLock.WaitAsync();
        try
        {
            var view = PrintView.CoreWebView2;
            _rasterPageReady = false;
            await DrawAsync(view, request.Document, request.Options, PdfExport.DrawTimeoutFor(request.Labels), Texts.PdfPrepareTimeout);
            var pdf = view.CallDevToolsProtocolMethodAsync("Page.printToPDF", PdfExport.PrintToPdfParameters);
            if (await Task.WhenAny(pdf, Task.Delay(PdfExport.PdfTimeoutFor(request.Labels))) != pdf)
                throw new InvalidOperationException(Texts.PdfTimeout);
            return new { pdf = PdfExport.ReadResult(await pdf, PdfExport.MaxPdfBytes) };
        }
        finally { _printLock.Release(); }
    }

    /// <summary>
    /// Captures the drawn document as an image. Scrollbars are hidden and device metrics overridden
    /// for the capture, and both are restored in the inner finally even when drawing or capturing
    /// fails. The page is kept for reuse only after a successful capture, together with its
    /// language.
    /// </summary>
    private async Task<object> RenderRasterAsync(Dictionary<string, object?> message)
    {
        var request = RasterExport.Parse(message);
        await _printLock.WaitAsync();
        try
        {
            var view = PrintView.CoreWebView2;
            await view.CallDevToolsProtocolMethodAsync("Emulation.setScrollbarsHidden", "{\"hidden\":true}");
            await view.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride", request.Metrics);
            try
            {
                var language = Texts.Language;
                // A página já preparada só se reaproveita se foi desenhada no mesmo idioma.
                var reuse = _rasterPageReady && _rasterPageLanguage == language;
                // Cleared before drawing so that a failed draw never leaves a half-drawn page
                // marked for reuse.
                _rasterPageReady = false;
                await DrawAsync(view, request.Document, request.Options, PdfExport.DrawTimeout, Texts.RasterPrepareTimeout, !reuse);
                // The capture area comes from the rectangle the page script reports, combined with
                // the request.
                var parameters = RasterExport.CaptureParameters(await view.ExecuteScriptAsync(RasterExport.RectScript), request);
                var shot = view.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", parameters);
                if (await Task.WhenAny(shot, Task.Delay(RasterExport.CaptureTimeout)) != shot)
                    throw new InvalidOperationException(Texts.RasterTimeout);
                var result = RasterExport.ReadResult(await shot, RasterExport.MaxPngBytes);
                _rasterPageReady = true;
                _rasterPageLanguage = language;
                return new { pdf = result };
            }
            finally
            {
                await view.CallDevToolsProtocolMethodAsync("Emulation.clearDeviceMetricsOverride", "{}");
                await view.CallDevToolsProtocolMethodAsync("Emulation.setScrollbarsHidden", "{\"hidden\":false}");
            }
        }
        finally { _printLock.Release(); }
    }

    /// <summary>
    /// Handles the page's "log" request; the null it returns becomes the data of the success reply.
    /// </summary>
    private static object WriteEditorLog(Dictionary<string, object?> message)
    {
        // O registo nunca deixa o pedido falhar: outra resposta e o utilizador veria um erro
        // sobre uma coisa que correu bem.
        Log.FromEditorMessage(message);
        return null!;
    }

    /// <summary>
    /// Support details for the page: versions, whether this is the installed copy, the executable
    /// and log folder paths, and the recent log entries requested with a limit of 200.
    /// </summary>
    private object SupportInfo() => new
    {
        versao = Installer.CurrentVersion.ToString(3),
        sistema = Environment.OSVersion.VersionString,
        webView2 = _environment?.BrowserVersionString,
        instalada = Installer.IsInstalledCopy,
        executavel = Installer.CurrentExe,
        pastaRegistos = Log.Folder,
        registos = Log.Recent(Log.Folder, 200),
    };

    private void StartLicenseChecks()
    {
        // System.Threading.Timer callbacks run on pool threads, so any failure of a tick is logged
        // there instead of escaping the callback.
        _licenseTimer = new System.Threading.Timer(_ =>
        {
            try { LicenseTick(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Error("licenca", ex.Message, ex); }
        }, null, Licenses.FirstCheck, Licenses.CheckInterval);
    }

    /// <summary>A verificação periódica: lê o estado local e renova se for altura.</summary>
    private void LicenseTick()
    {
        // Reads the local state first so the lock and status are current, then renews if the
        // session says it is due, given whether a renewal already counted this run.
        CheckLicense();
        RenewIfDue(s => s.ShouldRenew(_renewedThisRun), "Renovar");
    }

    /// <summary>
    /// Tentativa ao usar o programa. Em segundo plano: a impressão e a exportação não esperam
    /// por um servidor.
    /// </summary>
    private void RenewOnUse()
    {
        // Only one renewal on use runs at a time. The flag goes from 0 to 1 here and back to 0 in
        // finally. A second request while it is 1 returns at once.
        if (Interlocked.CompareExchange(ref _renewingOnUse, 1, 0) != 0) return;
        Task.Run(() =>
        {
            try { RenewIfDue(s => s.ShouldRenewOnUse(), "Renovar ao imprimir ou exportar"); }
            catch (Exception ex) { Log.Error("licenca", ex.Message, ex); }
            finally { Interlocked.Exchange(ref _renewingOnUse, 0); }
        });
    }

    /// <summary>
    /// Creates a session and renews under the license lock only when the check says it is due. The
    /// lock is released before CheckLicense, which takes it again, and the page is told the license
    /// may have changed.
    /// </summary>
    private void RenewIfDue(Func<LicenseSession, bool> due, string label)
    {
        lock (_licenseLock)
        {
            var session = NewLicenseSession();
            if (!due(session)) return;
            var outcome = session.Renew();
            // The same rule as a renewal requested by the page: success or an invalid token counts
            // as renewed for this run.
            _renewedThisRun |= outcome.Kind is LicenseReplyKind.Ok or LicenseReplyKind.TokenInvalid;
            Log.Info("licenca", $"{label}: {outcome.Kind} {outcome.Estado ?? outcome.Error}.");
        }
        CheckLicense();
        AnnounceLicenseChanged();
    }

    private void AnnounceLicenseChanged()
    {
        // Called from pool threads, so the post goes through the dispatcher. Nothing is sent while
        // the page is not ready.
        Dispatcher.BeginInvoke(() =>
        {
            if (_editorReady) Editor.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"licenseChanged\"}");
        });
    }

    /// <summary>Uma sessão nova por pedido: todas trabalham sobre o mesmo LicenseStore.</summary>
    private LicenseSession NewLicenseSession() => new(LicenseStore.Current,
        () => new LicenseServer(_licenseServer), Licenses.Keys, MachineId.Current,
        Environment.MachineName, Installer.CurrentVersion.ToString(3),
        () => DateTime.UtcNow);

    /// <summary>
    /// Estado da licença para a página, com o estado do bloqueio neste instante.
    /// </summary>
    private Dictionary<string, object?> LicenseInfo()
    {
        // CheckLicense runs first so the lock state is current before it is copied into the reply.
        var state = CheckLicense();
        var store = LicenseStore.Current;
        var info = Licenses.ToEditor(state, MachineId.Current, Environment.MachineName, store.ReadSession(),
            store.ReadToken() is not null)!;
        // Adds whether the lock is enabled and its state at this moment, so the page can show a
        // deadline.
        info["lockEnabled"] = _lock.Enabled;
        info["block"] = _lock.ToEditor(DateTime.UtcNow);
        return info;
    }

    /// <summary>
    /// Saves a document the page could not save elsewhere into the recovery folder. Old recovery
    /// folders are migrated first on each save. The saved file is added to the recent list and its
    /// path and name are returned.
    /// </summary>
    private static object SaveRecovery(Dictionary<string, object?> message)
    {
        var content = Json.GetString(message, "content") ?? throw new InvalidOperationException(Texts.DocumentMissing);
        RecoveryFiles.MigrateLegacyFolders(RecoveryFiles.Folder, RecoveryFiles.LegacyFolders());
        var path = RecoveryFiles.Save(RecoveryFiles.Folder, Json.GetString(message, "name"), content, DateTime.Now);
        DocumentFiles.Remember(path);
        Log.Info("licenca", "Documento gravado na pasta de recuperação: " + Path.GetFileName(path) + ".");
        return new { path, name = Path.GetFileName(path) };
    }

    private Task<object> SendErrorReportAsync(Dictionary<string, object?> message) => Task.Run<object>(() =>
    {
        // With reports disabled by policy, nothing is sent and the page gets the "politica" code.
        if (Policy.ErrorReportsDisabled) return new Dictionary<string, object?> { ["estado"] = null, ["error"] = "politica" };
        IReadOnlyList<string>? printers = null;
        // Printer names are optional in the report. If listing them fails, the report is sent
        // without them.
        try { printers = Printers.Names(); }
        catch (Exception ex) when (ex is System.Printing.PrintQueueException or InvalidOperationException or System.ComponentModel.Win32Exception) { /* as impressoras ficam fora do relatório */ }
        var data = ErrorReports.Body(message, printers);
        if (data is null) return new Dictionary<string, object?> { ["estado"] = null, ["error"] = "dados_invalidos" };
        using var server = new LicenseServer(_licenseServer);
        var reply = server.SendErrorReport(data);
        // Maps the server reply to the page's codes. Refused keeps the server's reason, or falls
        // back to "dados_invalidos" when the server gives none. Too many requests gives
        // "demasiados_pedidos". Every other kind gives "sem_ligacao".
        var failure = reply.Kind switch
        {
            LicenseReplyKind.Ok => null,
            LicenseReplyKind.Refused => reply.Error ?? "dados_invalidos",
            LicenseReplyKind.TooMany => "demasiados_pedidos",
            _ => "sem_ligacao",
        };
        Log.Info("relatorio", failure is null ? "Relatório de erro enviado à Norvale." : $"Relatório de erro não enviado: {failure} ({reply.Error}).");
        return new Dictionary<string, object?>
        {
            ["estado"] = failure is null ? reply.Estado ?? "recebido" : null,
            ["error"] = failure,
        };
    });

    /// <summary>
    /// Pedido ao servidor das licenças, em segundo plano para não prender a janela.
    /// </summary>
    private Task<object> LicenseRequestAsync(Func<LicenseSession, LicenseOutcome> run) => Task.Run<object>(() =>
    {
        // The session and server call run under the license lock, so they never overlap a renewal
        // or a check. The reply then carries the refreshed license state from LicenseInfo.
        LicenseOutcome outcome;
        lock (_licenseLock) outcome = run(NewLicenseSession());
        Log.Info("licenca", $"Pedido ao servidor das licenças: {outcome.Kind} {outcome.Estado ?? outcome.Error}.");
        return new Dictionary<string, object?> { ["estado"] = outcome.Estado, ["error"] = outcome.Error, ["license"] = LicenseInfo() };
    });

    /// <summary>
    /// Reads the stored license under the lock. A status change is logged, and it is announced only
    /// when there was an earlier status, so the first check at startup is silent. The lock is
    /// updated from the state and session, and a change in it is logged and announced.
    /// </summary>
    private LicenseState CheckLicense()
    {
        lock (_licenseLock)
        {
            var state = LicenseStore.Current.Check(Licenses.Keys, MachineId.Current, DateTime.UtcNow);
            if (_licenseStatus != state.Status)
            {
                if (_licenseStatus is not null) AnnounceLicenseChanged();
                _licenseStatus = state.Status;
                Log.Info("licenca", $"Licença: {state.Status}{(state.Detail is null ? "" : $" ({state.Detail})")}" +
                    (state.Data is { } d ? $", {d.Type} {d.Plan}, válida até {Licenses.Iso(d.ValidUntilUtc)}." : "."));
            }
            var now = DateTime.UtcNow;
            if (_lock.Update(LicenseLock.Reason(state, LicenseStore.Current.ReadSession()), now))
            {
                var editor = _lock.ToEditor(now);
                Log.Info("licenca", editor is null ? "Bloqueio: acabou." : $"Bloqueio: {editor["reason"]}, às {editor["deadline"]}.");
                AnnounceLicenseChanged();
            }
            return state;
        }
    }

    private async Task<object> ActivateLicenseAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = Texts.LicenseFileTitle, Filter = Texts.LicenseFileFilter,
            Multiselect = false, CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return new Dictionary<string, object?> { ["cancelled"] = true };
        var path = dialog.FileName;
        var state = await Task.Run(() =>
        {
            var info = new FileInfo(path);
            // Files over 65536 bytes are passed as an empty array rather than read. A 70,000-byte
            // file is therefore judged on no data at all.
            var bytes = info.Length <= 65536L ? File.ReadAllBytes(path) : Array.Empty<byte>();
            lock (_licenseLock)
                return LicenseStore.Current.Activate(bytes, Licenses.Keys, MachineId.Current, DateTime.UtcNow);
        });
        Log.Info("licenca", $"Ativar com um ficheiro: {state.Status}{(state.Detail is null ? "" : $" ({state.Detail})")}.");
        // Anything other than Valid fails the request with the status named. On success, the reply
        // is the full license info with "cancelled" set to false.
        if (state.Status != LicenseStatus.Valid) throw new InvalidOperationException(Texts.LicenseFileRejected(state.Status));
        var license = await Task.Run(LicenseInfo);
        license["cancelled"] = false;
        return license;
    }

    private static object RemoveRecent(string path)
    {
        // Hides the entry from the recent list and replies with an empty object.
        DocumentFiles.HideRecent(path);
        return new { };
    }

    private static object OpenFolder(string path)
    {
        // Only paths DocumentFiles accepts as known recent files are shown. A folder that no
        // longer exists fails with the file's name.
        var full = DocumentFiles.AuthorizeRecent(path, DocumentFiles.KnownPaths);
        var folder = Path.GetDirectoryName(full)!;
        if (!Directory.Exists(folder)) throw new InvalidOperationException(Texts.RecentUnavailable(Path.GetFileName(full)));
        Explorer.Select(full);
        return new { };
    }

    /// <summary>Abre a pasta dos registos no Explorador.</summary>
    private static object OpenLogFolder()
    {
        // A pasta pode ter sido apagada desde o arranque, e o Explorador não a cria.
        Directory.CreateDirectory(Log.Folder);
        // Opens the folder in Explorer and returns its path to the page.
        Explorer.Open(Log.Folder);
        return new { pasta = Log.Folder };
    }

    /// <summary>
    /// O estado das duas instalações: onde fica, que versão lá está e se o executável aberto é o instalado.
    /// </summary>
    private static object InstallationState() => new
    {
        pasta = Installer.InstallFolder,
        versao = Installer.InstalledVersion?.ToString(3),
        ativa = Installer.IsInstalledCopy,
        actual = Installer.CurrentVersion.ToString(3),
        antiga = Installer.HasOldInstallation ? Installer.OldInstallFolder : null,
    };

    private static object InstallHere()
    {
        // Installs and replies with the installation state after the change.
        Installer.Install();
        return InstallationState();
    }

    private static object RemoveOldInstallation()
    {
        // After removing the old copy, "associada" tells the page whether document files still
        // open with either the running or the installed executable.
        Installer.RemoveOldInstallation();
        return new
        {
            removida = true,
            associada = FileAssociations.OpensWith(Installer.CurrentExe) || FileAssociations.OpensWith(Installer.InstalledExe),
        };
    }

    /// <summary>
    /// Dropped items that are not files become null entries. DocumentFiles.DroppedPaths then turns
    /// the list into the paths to read.
    /// </summary>
    private object OpenDropped(CoreWebView2WebMessageReceivedEventArgs e)
    {
        var objects = e.AdditionalObjects;
        var paths = new List<object?>();
        for (var i = 0; objects is not null && i < objects.Count; i++) paths.Add((objects[i] as CoreWebView2File)?.Path);
        return new { docs = ReadFiles(DocumentFiles.DroppedPaths(paths)) };
    }

    private object OpenDataFile(Dictionary<string, object?> message)
    {
        // A cancelled dialog replies with a null doc. A chosen file is read with
        // DataFiles.MaxBytes as its limit.
        var kind = DataFiles.Kind(Json.GetString(message, "kind"));
        var path = DataFiles.Choose(this, kind);
        return new { doc = path is null ? null : DataFiles.Read(path, DataFiles.MaxBytes) };
    }

    private async Task<object> ChooseDataSourceAsync(Dictionary<string, object?> message)
    {
        var documentPath = Json.GetString(message, "documentPath");
        // The dialog starts from the given path, or from the document's path when none is given.
        var path = DataSources.Choose(this, Json.GetString(message, "path") ?? documentPath);
        if (path is null) return new { cancelled = true };
        DataSources.Remember(path);
        // CurrentCulture is per thread, so it is captured on the UI thread before the read moves
        // to a pool thread.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var data = await Task.Run(() => DataSources.Read(path, documentPath, null, culture, DataSources.MaxBytes));
        return new { cancelled = false, data };
    }

    /// <summary>
    /// Reads a document's data source from the path candidates built from the absolute path, the
    /// relative path and the document's location. The first candidate Find returns is read
    /// directly. Without one, the request fails with a code chosen by the present flag, unless the
    /// page asked to search, in which case a dialog lets the user pick the file.
    /// </summary>
    private async Task<object> ReadDataSourceAsync(Dictionary<string, object?> message)
    {
        var documentPath = Json.GetString(message, "documentPath");
        var sheet = Json.GetString(message, "sheet");
        var candidates = DataSources.Candidates(Json.GetString(message, "path"),
            Json.GetString(message, "relativePath"), documentPath);
        // The name in error messages is the file name of the last candidate, or empty when there
        // are none.
        var name = Path.GetFileName(candidates.LastOrDefault() ?? "");
        var (found, present) = await Task.Run(() => DataSources.Find(candidates, DataSources.IsKnown, File.Exists));
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        if (found is not null)
        {
            var data = await Task.Run(() => DataSources.Read(found, documentPath, sheet, culture, DataSources.MaxBytes));
            return new { cancelled = false, data };
        }
        if (!Json.GetBool(message, "procurar"))
            throw present ? new RequestException(Texts.DataSourceMissing(name), DataSources.MissingCode)
                : new RequestException(Texts.DataSourceNotAuthorized(name), DataSources.NotAuthorizedCode);
        // The dialog starts at the first known candidate, falling back to the first candidate of
        // any kind.
        var chosen = DataSources.Choose(this, candidates.FirstOrDefault(DataSources.IsKnown) ?? candidates.FirstOrDefault());
        if (chosen is null) return new { cancelled = true };
        DataSources.Remember(chosen);
        var loaded = await Task.Run(() => DataSources.Read(chosen, documentPath, sheet, culture, DataSources.MaxBytes));
        return new { cancelled = false, data = loaded };
    }

    private async Task<object> OpenBatchAsync()
    {
        // A cancelled dialog returns cancelled. The chosen batch is opened on a pool thread.
        var path = DocumentBatches.ChooseToOpen(this);
        if (path is null) return new { cancelled = true };
        var batch = await Task.Run(() => DocumentBatches.Open(path));
        return new { cancelled = false, lote = batch };
    }

    private object SaveBatch(Dictionary<string, object?> message)
    {
        // Save may show a dialog. A null result means the user cancelled, and otherwise the saved
        // batch is returned as "lote".
        var batch = DocumentBatches.FromRequest(message);
        var trusted = DocumentBatches.Save(this, batch, Json.GetString(message, "path"),
            Json.GetBool(message, "saveAs"), Json.GetString(message, "near"));
        return trusted is null ? new { cancelled = true } : new { cancelled = false, lote = trusted };
    }

    private static Task<object> ReadDatabaseAsync(Dictionary<string, object?> message)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The policy check runs inside the pool task, so a refusal reaches the page as the task's
        // failure.
        return Task.Run<object>(() => { Policy.RequireDatabaseSources();
            return DatabaseRequests.Read(message, DatabaseStore.Default, culture); });
    }

    private static Task<object> ReadWebAsync(Dictionary<string, object?> message)
    {
        // Here the policy check runs before the read starts, so a refusal throws straight into
        // OnWebMessage.
        Policy.RequireWebSources();
        return WebRequests.ReadAsync(message, DatabaseStore.Web);
    }

    private object ChooseAccessFileAllowed(string? near)
    {
        // The policy check comes before the dialog, so no file dialog opens when database sources
        // are disabled.
        Policy.RequireDatabaseSources();
        return DatabaseRequests.ChooseAccessFile(this, near);
    }

    private object SaveExportFile(Dictionary<string, object?> message)
    {
        // 67108864 bytes is 64 MiB (64 × 1024 × 1024), the largest export this request accepts.
        var saved = DocumentFiles.SaveExport(this, ExportFiles.Parse(message, 67108864L));
        return saved is null ? new { cancelled = true } : new { cancelled = false, path = saved, name = Path.GetFileName(saved) };
    }

    /// <summary>
    /// Entrega à página os ficheiros e lotes pedidos no arranque e marca o editor como pronto.
    /// </summary>
    private object TakeStartupFiles()
    {
        // Documents and batches come from the same pending list. Batch files are kept out of the
        // document reads and opened separately.
        var docs = ReadFiles(_pendingFiles.Where(f => !DocumentBatches.IsBatch(f)));
        var batches = OpenBatches(_pendingFiles);
        // The list is cleared after use, so a page reload does not receive the same files twice.
        _pendingFiles.Clear();
        _editorReady = true;
        // Both announcements are queued after the reply, so the page receives its startup data
        // first.
        if (_readyUpdate is not null) Dispatcher.BeginInvoke(AnnounceUpdate);
        Dispatcher.BeginInvoke(AnnounceBlockedUpdate);
        // "doc" carries the first document for a page that opens only one, and "docs" carries them
        // all.
        return new { doc = docs.FirstOrDefault(), docs, batches };
    }

    private static async Task<object> OpenRecentAsync(string? path)
    {
        // Only paths DocumentFiles accepts as known recent files are read. The file is remembered
        // again only after it was read successfully.
        var full = DocumentFiles.AuthorizeRecent(path, DocumentFiles.KnownPaths);
        try
        {
            var document = await Task.Run(() => DocumentFiles.ReadInfo(full));
            DocumentFiles.Remember(full);
            return document;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read failures become a message naming the file, so the page shows it as unavailable.
            throw new InvalidOperationException(Texts.RecentUnavailable(Path.GetFileName(full)));
        }
    }

    /// <summary>
    /// Runs on the UI thread, because each failure shows a warning owned by this window before the
    /// next file is read.
    /// </summary>
    private List<object> ReadFiles(IEnumerable<string> paths)
    {
        var list = new List<object>();
        foreach (var path in paths)
            try { list.Add(DocumentFiles.Read(path)); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // Um ficheiro ilegível entre muitos não corta os outros: avisa-se e segue-se.
                MessageBox.Show(this, Texts.OpenFailed(Path.GetFileName(path), ex.Message), "Fenvaza", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        return list;
    }

    private object SaveDocument(Dictionary<string, object?> message)
    {
        // Saves through DocumentFiles with the page's path, suggestions, expected stamp and flags.
        // The default name is "documento.tix". The reply is a conflict when the file changed on
        // disk, the saved path and new stamp on success, and cancelled otherwise.
        var content = Json.GetString(message, "content") ?? throw new InvalidOperationException(Texts.DocumentMissing);
        var result = DocumentFiles.Save(
            this,
            Json.GetString(message, "path"),
            Json.GetString(message, "suggestedPath"),
            Json.GetString(message, "suggestedName") ?? "documento.tix",
            content,
            Json.GetString(message, "expectedStamp"),
            Json.GetBool(message, "overwrite"),
            Json.GetBool(message, "noDialog"));
        if (result.Conflict is not null)
            return new
            {
                cancelled = false,
                conflict = new
                {
                    deleted = result.Conflict.Deleted,
                    modifiedUtc = result.Conflict.ModifiedUtc?.ToString("o"),
                    size = result.Conflict.Size,
                },
            };
        if (result.Path is not null)
            return new
            {
                cancelled = false,
                path = result.Path,
                name = Path.GetFileName(result.Path),
                stamp = result.Stamp,
            };
        return new { cancelled = true };
    }

    private static object AssociateFiles()
    {
        // Registers the file associations and replies ok.
        FileAssociations.Register();
        return new { ok = true };
    }

    /// <summary>
    /// Sends raw printer data. The operator check and printer lookup come first, and the document
    /// name defaults to "Fenvaza". Copies are clamped and each copy is sent as its own job, so a
    /// request for 0 copies still prints one.
    /// </summary>
    private static async Task<object> PrintRawAsync(Dictionary<string, object?> message)
    {
        var data = RawPrinter.BytesOf(message) ?? throw new InvalidOperationException(Texts.DataMissing);
        var requested = Json.GetString(message, "printer");
        await Task.Run(() => OperatorMode.RequirePrinter(requested, Printers.Queues));
        var printer = await Task.Run(() => Printers.Installed(requested, Printers.Names()));
        var name = Json.GetString(message, "documentName") ?? "Fenvaza";
        var copies = Clamp(Json.GetInt(message, "copies", 1), 1, PdfExport.MaxCopies);
        await Task.Run(() => { for (var i = 0; i < copies; i++) RawPrinter.Send(printer, name, data); });
        return new { printer };
    }

    /// <summary>
    /// Replies list each printer with its saved language.
    /// </summary>
    private static object PrinterLanguagesReply(IEnumerable<PrinterLanguageChoice> choices)
        => new { printers = choices.Select(c => new { c.Printer, c.Language }).ToList() };

    /// <summary>
    /// Each printer is listed with its saved X and Y offsets in millimetres.
    /// </summary>
    private static object PrinterOffsetsReply(IEnumerable<PrinterOffset> offsets)
        => new { printers = offsets.Select(o => new { o.Printer, o.XMm, o.YMm }).ToList() };

    /// <summary>
    /// Each saved name is listed with the printer it refers to.
    /// </summary>
    private static object PrinterNamesReply(IEnumerable<PrinterName> names)
        => new { names = names.Select(n => new { n.Name, n.Printer }).ToList() };

    /// <summary>
    /// Keeps value within min and max: Clamp(0, 1, 10) gives 1, Clamp(25, 1, 10) gives 10 and
    /// Clamp(4, 1, 10) gives 4.
    /// </summary>
    private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}
