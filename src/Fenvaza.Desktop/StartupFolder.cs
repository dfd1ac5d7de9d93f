using System;
using System.Collections.Generic;
using System.IO;

namespace Fenvaza.Desktop;

/// <summary>
/// Resolves file arguments against the folder the process was started in, and keeps that
/// folder as the anchor for relative paths once the process has moved to another one.
/// </summary>
public static class StartupFolder
{
    /// <summary>The folder the process was launched in: the anchor for relative paths.</summary>
    public static string? Original { get; private set; }

    /// <summary>
    /// Options whose value names a file or folder. When the value is absent the switch is left alone.
    /// </summary>
    static readonly HashSet<string> PathOptions = new()
    {
        CliOptions.Print, CliOptions.Records, CliOptions.Pdf, CliOptions.Result, CliOptions.UpdatesFolder,
    };

    /// <summary>
    /// Must run before anything else changes the current directory. It records the launch folder,
    /// resolves file arguments against it, then moves to the system folder. args itself is not
    /// changed.
    /// </summary>
    public static string[] Pin(string[] args)
    {
        Original = Directory.GetCurrentDirectory();

        var pinned = new string[args.Length];
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            pinned[i] = arg;

            string? canonical = CliOptions.Canonical(arg);
            if (canonical != null)
            {
                // A bare flag does not consume the next argument, so only the value of a
                // value-taking option is taken, and only a path option's value is resolved.
                bool valued = CliOptions.IsStartupWithValue(arg) || CliOptions.IsJobWithValue(arg);
                // The next argument is not taken as a value when it looks like an option; the
                // switch then keeps no value.
                if (valued && i + 1 < args.Length && !IsOption(args[i + 1]))
                {
                    i++;
                    // Values of other options are copied as given.
                    pinned[i] = PathOptions.Contains(canonical) ? Full(args[i]) : args[i];
                }
                continue;
            }
            // Unknown double-dash switches are left as they are.
            if (arg.StartsWith("--", StringComparison.Ordinal)) continue;

            // A single-dash argument without a dot, such as a negative number, is left as it
            // is; one with a dot is treated as a path.
            if (arg.StartsWith("-", StringComparison.Ordinal) && arg.LastIndexOf('.') <= 0)
                continue;
            // GetFullPath resolves against the current directory, which is still the launch
            // folder, so the move comes after this loop.
            pinned[i] = Full(arg);
        }

        // Continue in the system folder; relative paths go through Resolve.
        Directory.SetCurrentDirectory(Environment.SystemDirectory);
        return pinned;
    }

    public static string Resolve(string path)
    {
        // Rooted paths come back unchanged. Before Pin has run, the current directory stands in as
        // the anchor. Malformed paths come back as given.
        try { return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(Original ?? Directory.GetCurrentDirectory(), path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    /// <summary>
    /// "--x" or a known switch is an option; a single-dash value such as "-5" is not.
    /// </summary>
    static bool IsOption(string arg) => CliOptions.Canonical(arg) != null || arg.StartsWith("--", StringComparison.Ordinal);

    /// <summary>The full path of a file argument, or the spelling as given when there is none to resolve.</summary>
    static string? Full(string? path)
    {
        // Null or blank paths come back as given.
        if (string.IsNullOrWhiteSpace(path)) return path;
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { return path; }
    }
}
