using System;
using System.Diagnostics;
using System.IO;

namespace Fenvaza.Desktop;

/// <summary>
/// The Windows shell used to reveal a run's output folder. Started without a shell
/// from a known system location, accepting no executable path a workspace file
/// defines.
/// </summary>
public static class Explorer {
    public static string ExecutablePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

    /// <summary>
    /// Working directory is the system folder, so the started process never runs from inside a
    /// workspace folder.
    /// </summary>
    public static ProcessStartInfo Command(string arguments) => new(ExecutablePath, arguments) { UseShellExecute = false, WorkingDirectory = Environment.SystemDirectory };

    public static ProcessStartInfo OpenCommand(string folder) => Command("\"" + folder + "\"");

    /// <summary>
    /// "/select," opens the file's folder with the file highlighted.
    /// </summary>
    public static ProcessStartInfo SelectCommand(string file) => Command("/select,\"" + file + "\"");

    /// <summary>
    /// Only the handle is released; the call never waits for the window.
    /// </summary>
    public static void Open(string folder) => Process.Start(OpenCommand(folder))?.Dispose();

    public static void Select(string file) => Process.Start(SelectCommand(file))?.Dispose();
}
