using System;
using System.Windows;

namespace Fenvaza.Desktop;

public readonly record struct PixelRect(int Left, int Top, int Width, int Height);

public sealed record SavedWindow(PixelRect? Rect, bool Maximized);

public static class WindowFit
{
    public static void Apply(Window window, string path) => throw new NotImplementedException();
    public static PixelRect? Current(Window window) => throw new NotImplementedException();
    public static void Move(Window window, PixelRect rect) => throw new NotImplementedException();
    public static void Save(string path, SavedWindow saved) => throw new NotImplementedException();
}
