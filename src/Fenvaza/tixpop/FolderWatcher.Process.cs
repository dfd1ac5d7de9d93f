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
        private async Task ProcessAsync(WatchedFolder folder, string file)
        {
            await Task.Yield();
            throw new NotImplementedException();
        }
    }
}
