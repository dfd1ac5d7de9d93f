using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;

namespace Fenvaza.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// O motor do editor parou: fica no registo e como falha por mostrar no próximo arranque, e a janela diz
    /// que é preciso voltar a abrir (um trabalho acaba com o código 1). Os processos que o WebView2 repõe
    /// sozinho (GPU, utilitários, molduras) só ficam no registo.
    /// </summary>
    private void OnEditorProcessFailed(CoreWebView2ProcessFailedEventArgs e)
    {
        // Every failure kind is logged, before the filter below.
        var detail = $"O motor do editor falhou: {e.ProcessFailedKind} ({e.Reason}, código {e.ExitCode}).";
        Log.Error("webview", detail);
        // Only the browser or renderer process ending records a crash and stops the editor. Any
        // other kind stops here, after the log line.
        if (e.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessExited)) return;
        Crashes.Record(DesktopSettings.UserFolder, DateTime.UtcNow, "editor", detail, null);
        if (IsJob) { FinishJob(1, Texts.EditorEngineStopped); return; }
        // With _editorReady false, OpenFiles queues files instead of posting them to an engine
        // that has stopped.
        _editorReady = false;
        ShowPanel(Texts.EditorEngineStopped);
    }

    /// <summary>
    /// As definições do histórico: grava os valores que a mensagem traz e responde com os que valem
    /// (a política manda sobre eles).
    /// </summary>
    private object HistorySettingsRequest(Dictionary<string, object?> message)
    {
        // Only an int or a bool of the exact type counts; any other value is treated as absent.
        // Nothing is saved unless at least one is present. The reply always carries the values in
        // force, and these may differ from what was sent.
        int? days = message.TryGetValue("diasHistorico", out var d) && d is int n ? n : null;
        bool? summaryOnly = message.TryGetValue("apenasResumoHistorico", out var s) && s is bool b ? b : null;
        if (days is not null || summaryOnly is not null) DesktopSettings.SaveHistory(days, summaryOnly);
        return new { diasHistorico = DesktopSettings.HistoryDays, apenasResumoHistorico = DesktopSettings.HistorySummaryOnly };
    }
}
