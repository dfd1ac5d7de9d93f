using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace Fenvaza.Desktop;

/// <summary>Um rectângulo em píxeis do ecrã, como o Windows o dá.</summary>
public readonly record struct PixelRect(int Left, int Top, int Width, int Height);

/// <summary>A posição da janela guardada ao fechar: o rectângulo normal e se estava maximizada.</summary>
public sealed record SavedWindow(PixelRect? Rect, bool Maximized);

/// <summary>
/// Guarda o sítio da janela ao fechar e põe-na lá ao abrir, mas só se ainda couber num ecrã:
/// um monitor que saiu deixava-a fora da vista.
/// </summary>
public static class WindowFit
{
    // As margens invisíveis do Windows 10 passam uns píxeis para fora da área de trabalho.
    const int Margin = 16;

    /// <summary>
    /// Sequential layout keeps the fields in the order of the Win32 RECT that GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetWindowRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// SWP_NOZORDER and SWP_NOACTIVATE: the zero insert-after handle is ignored and the window does
    /// not take focus.
    /// </summary>
    const uint NoZOrder = 0x0004, NoActivate = 0x0010;

    /// <summary>Põe a janela no sítio guardado em <paramref name="path"/>, se couber num ecrã; senão fica onde o Windows a pôs.</summary>
    public static void Apply(Window window, string path)
    {
        var saved = Read(path);
        if (saved is null) return;
        // The whole rectangle must lie in one working area widened by Margin: with a 1920x1040
        // area at 0,0, a rect at -8,0 of 1936x1048 ends at 1928,1048 and fits; one spanning two
        // monitors does not.
        if (saved.Rect is { } rect && Fits(rect, System.Windows.Forms.Screen.AllScreens.Select(s => s.WorkingArea)))
            Move(window, rect);
        // Maximised still applies when the rectangle was rejected or missing; after a move, the
        // window maximises on that screen.
        if (saved.Maximized) window.WindowState = WindowState.Maximized;
    }

    /// <summary>O rectângulo da janela em píxeis; null antes de ela ter uma janela do Windows.</summary>
    public static PixelRect? Current(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero || !GetWindowRect(handle, out var r)) return null;
        // Right and Bottom are exclusive edges, so their differences are the width and height.
        return new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    /// <summary>Muda a janela para o rectângulo dado, em píxeis, sem a activar.</summary>
    public static void Move(Window window, PixelRect rect)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Without a handle the move is silently skipped, so Apply only repositions a window whose
        // handle already exists.
        if (handle != IntPtr.Zero)
            SetWindowPos(handle, IntPtr.Zero, rect.Left, rect.Top, rect.Width, rect.Height, NoZOrder | NoActivate);
    }

    /// <summary>Grava a posição. Nunca lança: é chamado ao fechar a janela, e uma falha só fica no registo.</summary>
    public static void Save(string path, SavedWindow saved)
    {
        try
        {
            // The rectangle is written only when known; Read then gives a null rect and keeps only
            // the maximised flag.
            var fields = new Dictionary<string, object?> { ["maximizada"] = saved.Maximized };
            if (saved.Rect is { } r)
            {
                fields["esquerda"] = r.Left;
                fields["topo"] = r.Top;
                fields["largura"] = r.Width;
                fields["altura"] = r.Height;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            DocumentFiles.WriteAtomic(path, new UTF8Encoding(false).GetBytes(Json.Serialize(fields)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            Log.Error("janela", "Não foi possível guardar a posição da janela: " + ex.Message);
        }
    }

    /// <summary>A posição gravada; null sem ficheiro ou com um ficheiro ilegível.</summary>
    internal static SavedWindow? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var fields = Json.ParseObject(File.ReadAllText(path));
            var width = Json.GetInt(fields, "largura");
            var height = Json.GetInt(fields, "altura");
            // A width or height that is not positive leaves no rectangle, so the window stays
            // where Windows put it.
            PixelRect? rect = width > 0 && height > 0
                ? new PixelRect(Json.GetInt(fields, "esquerda"), Json.GetInt(fields, "topo"), width, height) : null;
            return new SavedWindow(rect, Json.GetBool(fields, "maximizada"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>O rectângulo cabe inteiro na área de trabalho de um dos ecrãs (com a margem das bordas invisíveis).</summary>
    internal static bool Fits(PixelRect rect, IEnumerable<System.Drawing.Rectangle> screens)
        => screens.Any(s => rect.Left >= s.Left - Margin && rect.Top >= s.Top - Margin
            && rect.Left + rect.Width <= s.Right + Margin && rect.Top + rect.Height <= s.Bottom + Margin);
}
