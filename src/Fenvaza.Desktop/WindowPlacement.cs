using System.Windows;

namespace Fenvaza.Desktop;

/// <summary>A saved window position, so the application reopens where it was left.</summary>
public readonly record struct WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized);
