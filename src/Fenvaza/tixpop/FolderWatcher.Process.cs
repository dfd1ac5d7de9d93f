using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvaza.Desktop
{
    /// <summary>O código de saída de um trabalho e a mensagem final.</summary>
    public sealed record WatchResult(int Code, string Message);

    /// <summary>O que se imprime de um ficheiro: o documento, os registos (se houver), a impressora,
    /// e a pasta vigiada de onde veio um lote.</summary>
    public sealed record WatchItem(string Document, string? Records, string? Printer, WatchedFolder? From);

    /// <summary>O estado de uma pasta vigiada, como a página o mostra.</summary>
    public sealed record WatchStatus(string Folder, string State, int Done, int Errors, string? LastFile,
        string? LastMessage, DateTime? LastAtUtc, string? Problem);

    public sealed partial class FolderWatcher
    {
        /// <summary>
        /// Imprime um ficheiro da pasta e muda-o para a pasta dos feitos ou para a dos erros. Imprime-se
        /// uma cópia tirada agora, para o ficheiro não mudar a meio do trabalho; um `.tixbat` corre de
        /// onde está, porque os caminhos relativos dele partem dali. Qualquer falha é o resultado de
        /// erro do ficheiro, nunca uma exceção para o temporizador.
        /// </summary>
        private async Task ProcessAsync(WatchedFolder folder, string file)
        {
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
                    // Mudou ou voltou a ficar preso durante a cópia: é levado quando estiver parado outra vez.
                    if (source is null)
                        return;
                    item = Item(folder, source, out temporary);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    result = new WatchResult(4, ex.Message);
                }

                if (item is not null)
                {
                    try { result = await _run(item, _stop.Token); }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { result = new WatchResult(1, ex.Message); }
                }
            }
            finally
            {
                if (temporary is not null) TryDelete(temporary);
                if (copyFolder is not null) TryDeleteFolder(copyFolder);
            }
            result ??= new WatchResult(1, "");

            var subfolder = result.Code == 0 ? WatchedFolders.DoneFolder : WatchedFolders.ErrorFolder;
            if (MoveTo(file, Path.Combine(folder.Folder, subfolder)) is null)
                lock (_sync) _stuck[file] = new Stuck(stamp, subfolder);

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
