using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;

namespace Fenvaza.Desktop;

/// <summary>
/// A notificação do fim de um lote: um balão na área de notificação que, tocado, abre o relatório
/// do lote.
/// </summary>
public static class BatchNotice
{
    /// <summary>A primeira linha do resumo e, havendo relatório, o convite a abri-lo. Mais de 250 caracteres não cabe no balão.</summary>
    public static string Text(string summary, bool report)
    {
        // Example: "\r\n  Feito: 3\nFalhou: 1" gives "Feito: 3". A summary with nothing but blank
        // lines gives "".
        var first = summary.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        var text = report ? $"{first} {Texts.DocBatchNoticeClick}".Trim() : first;
        // 247 characters plus "..." gives exactly 250.
        return text.Length > 250 ? text[..247] + "..." : text;
    }

    /// <summary>Mostra o balão e espera que desapareça ou que lhe toquem.</summary>
    public static Task Show(string title, string summary, string? reportPath, bool ok)
    {
        // Continuations run asynchronously, so awaiting code does not run inside end() or a tray
        // event handler.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        NotifyIcon icon;
        try
        {
            icon = new NotifyIcon { Icon = MainWindow.TrayIcon(), Text = "Fenvaza", Visible = true };
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or Win32Exception)
        {
            Log.Error("lotes", "Não foi possível mostrar a notificação do lote: " + error.Message);
            // False means no balloon was shown; true means it was shown and has ended.
            done.TrySetResult(false);
            return done.Task;
        }

        // The timer ticks on the dispatcher of the thread that calls Show.
        var timer = new DispatcherTimer { Interval = Linger };
        var ended = false;

        void end()
        {
            // Clicking, closing the balloon and the timer can all fire, and a click ends the icon
            // too. The icon is disposed only once.
            if (ended) return;
            ended = true;
            timer.Stop();
            icon.Visible = false;
            icon.Dispose();
            done.TrySetResult(true);
        }

        void open()
        {
            // A report that is missing or gone is not opened; the balloon just ends.
            if (reportPath != null && File.Exists(reportPath))
            {
                try { Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true })?.Dispose(); }
                catch (Exception error) when (error is Win32Exception or IOException or InvalidOperationException)
                {
                    Log.Error("lotes", "Não foi possível abrir o relatório do lote: " + error.Message);
                }
            }
            end();
        }

        icon.BalloonTipClicked += (_, _) => open();
        icon.Click += (_, _) => open();
        icon.BalloonTipClosed += (_, _) => end();
        timer.Tick += (_, _) => end();

        icon.ShowBalloonTip((int)Linger.TotalMilliseconds, title, Text(summary, reportPath != null), ok ? ToolTipIcon.Info : ToolTipIcon.Warning);

        // O ícone sai sozinho ao fim do tempo, mesmo que ninguém toque no balão.
        timer.Start();
        return done.Task;
    }

    public static TimeSpan Linger { get; set; } = TimeSpan.FromSeconds(12);
}
