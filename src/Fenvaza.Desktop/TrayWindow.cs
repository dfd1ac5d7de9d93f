using System;
using System.Windows;
using System.Windows.Threading;

namespace Fenvaza.Desktop;

/// <summary>
/// A janela da aplicação, que pode arrancar fora do ecrã e ficar escondida na Área
/// de Notificação. Guarda o estado e a posição para ser mostrada outra vez onde estava.
/// </summary>
public sealed class TrayWindow
{
    /// <summary>Coordenada para onde a janela é posta enquanto está fora do ecrã.</summary>
    public const int ParkedAt = -32_000;

    private readonly Window _window;

    /// <summary>Último estado não minimizado da janela.</summary>
    private WindowState _lastShown;

    /// <summary>O estado a retomar enquanto a janela está escondida.</summary>
    private WindowState? _hiddenState;

    public TrayWindow(Window window)
    {
        _window = window;
        // A minimized start maps to Normal, so _lastShown never holds Minimized.
        _lastShown = window.WindowState == WindowState.Minimized ? WindowState.Normal : window.WindowState;
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState != WindowState.Minimized)
            {
                _lastShown = window.WindowState;
            }
        };
    }

    /// <summary>Verdadeiro enquanto a janela está fora do ecrã.</summary>
    public bool Parked { get; private set; }

    /// <summary>Posição e tamanho que a janela tinha antes de sair do ecrã.</summary>
    public PixelRect? RestoreRect { get; private set; }

    /// <summary>O estado a que voltaria se fosse mostrada: o guardado ao esconder, ou o
    /// último não minimizado.</summary>
    public WindowState RestoreState => _hiddenState ?? (_window.WindowState == WindowState.Minimized ? _lastShown : _window.WindowState);

    /// <summary>Prepara a janela para arrancar fora do ecrã, sem barra de tarefas nem
    /// activação; a posição é aplicada em SourceInitialized.</summary>
    public void StartParked()
    {
        _window.ShowInTaskbar = false;
        _window.ShowActivated = false;
        Parked = true;
        _window.SourceInitialized += (_, _) => Park();
    }

    /// <summary>
    /// Guarda o estado e a posição a retomar, põe a janela Normal e move-a para
    /// <see cref="ParkedAt"/> com o mesmo tamanho.
    /// </summary>
    private void Park()
    {
        // Show may have cleared Parked before SourceInitialized fires. Then the window stays where
        // it is.
        if (!Parked)
        {
            return;
        }
        var rect = WindowFit.Current(_window);
        // Captured before the next line forces Normal. A minimized window is stored as Normal, and
        // only Maximized is kept.
        _hiddenState = _window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        RestoreRect = rect;
        _window.WindowState = WindowState.Normal;
        // With no current rect, RestoreRect is null and Show leaves the position alone.
        if (rect is { } r)
        {
            // An 800×600 window goes to (-32000, -32000) and stays 800×600.
            WindowFit.Move(_window, new PixelRect(ParkedAt, ParkedAt, r.Width, r.Height));
        }
    }

    /// <summary>
    /// Esconde a janela fora do ecrã e volta a escondê-la com o dispatcher em
    /// Background, caso entretanto tenha ficado visível sem ter sido mostrada.
    /// </summary>
    public void HideParked()
    {
        if (!Parked)
        {
            return;
        }
        _window.Hide();

        // Background priority runs this after pending higher-priority work, so a later show is
        // hidden again. The Parked check skips it if Show ran in between.
        _window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (Parked && _window.Visibility == Visibility.Visible)
            {
                _window.Hide();
            }
        }));
    }

    /// <summary>Esconde a janela e guarda o estado a que <see cref="Show"/> a devolve.</summary>
    public void Hide()
    {
        // RestoreState e não WindowState: uma janela minimizada volta ao último estado visível.
        _hiddenState = RestoreState;
        _window.Hide();
    }

    /// <summary>Mostra a janela no estado guardado e, se estava fora do ecrã, na
    /// posição que tinha antes.</summary>
    public void Show()
    {
        _window.ShowActivated = true;
        _window.ShowInTaskbar = true;
        // Read before clearing _hiddenState, because RestoreState depends on it.
        var restore = RestoreState;
        _hiddenState = null;
        if (Parked)
        {
            // Parked is cleared before the window is shown, so a later SourceInitialized Park or a
            // pending HideParked callback does nothing.
            Parked = false;
            if (RestoreRect is { } rect)
            {
                WindowFit.Move(_window, rect);
            }
        }
        if (_window.WindowState != restore)
        {
            _window.WindowState = restore;
        }
        _window.Show();
        _window.Activate();
    }
}
