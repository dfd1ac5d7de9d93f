using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvaza.Desktop
{
    /// <summary>A job's exit code and its final message.</summary>
    public sealed record WatchResult(int Code, string Message);

    /// <summary>What a file prints: the document, the records (if any), the printer, and the
    /// watched folder a batch came from.</summary>
    public sealed record WatchItem(string Document, string? Records, string? Printer, WatchedFolder? From);

    /// <summary>The state of a watched folder, as the page shows it.</summary>
    public sealed record WatchStatus(string Folder, string State, int Done, int Errors, string? LastFile,
        string? LastMessage, DateTime? LastAtUtc, string? Problem);

    public sealed partial class FolderWatcher
    {
        /// <summary>
        /// Prints a file of the folder and moves it to the folder for printed files or to the one for
        /// errors. A copy taken now is printed, so the file cannot change halfway through the job; a
        /// `.tixbat` runs where it is, because its relative paths start there. Any failure is the file's
        /// error result, never an exception for the timer.
        /// </summary>
        private async Task ProcessAsync(WatchedFolder folder, string file)
        {
            // A file that is gone or unreadable by now is not run, moved or counted.
            if (FileStamp.Of(file) is not { } stamp)
                return;

            string? copyFolder = null;
            string? temporary = null;
            WatchResult? result = null;
            try
            {
                WatchItem? item = null;
                try
                {
                    var source = DocumentBatches.IsBatch(file) ? file : Snapshot(file, stamp, out copyFolder);
                    // It changed or got locked again during the copy: it is taken once it is still again.
                    if (source is null)
                        return;
                    item = Item(folder, source, out temporary);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Code 4 marks a file that failed before its run. Failures of the run itself
                    // use code 1.
                    result = new WatchResult(4, ex.Message);
                }

                if (item is not null)
                {
                    // The run gets the stop token, so disposing the watcher cancels a job in
                    // progress.
                    try { result = await _run(item, _stop.Token); }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { result = new WatchResult(1, ex.Message); }
                }
            }
            finally
            {
                // The finally block also runs on the early return, so temporary copies never
                // outlive the job.
                if (temporary is not null) TryDelete(temporary);
                if (copyFolder is not null) TryDeleteFolder(copyFolder);
            }
            // Without a result the file counts as failed.
            result ??= new WatchResult(1, "");

            var subfolder = result.Code == 0 ? WatchedFolders.DoneFolder : WatchedFolders.ErrorFolder;
            // A file that could not be moved is recorded with its stamp. Ready then skips it until
            // it changes, instead of printing it again each round.
            if (MoveTo(file, Path.Combine(folder.Folder, subfolder)) is null)
                lock (_sync) _stuck[file] = new Stuck(stamp, subfolder);

            // An empty message is replaced by the text for the exit code.
            var message = string.IsNullOrEmpty(result.Message) ? Texts.WatchExitCode(result.Code) : result.Message;
            if (result.Code != 0)
                Log.Error("pasta vigiada", $"{Path.GetFileName(file)}: {message}");
            Update(folder.Folder, s => s with
            {
                Done = s.Done + (result.Code == 0 ? 1 : 0),
                Errors = s.Errors + (result.Code == 0 ? 0 : 1),
                LastFile = Path.GetFileName(file),
                LastMessage = message,
                LastAtUtc = _now(),
            });
        }
    }
}
