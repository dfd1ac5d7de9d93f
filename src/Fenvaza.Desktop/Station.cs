using System;
using System.Linq;

namespace Fenvaza.Desktop;

/// <summary>
/// The user and computer name of the station the process runs on, as a reply.
/// </summary>
public static class Station
{
    /// <summary>Longest user or computer name a reply carries.</summary>
    public const int MaxLength = 256;

    /// <summary>
    /// Names come from the environment of the running process.
    /// </summary>
    public static object Reply() => Reply(Environment.UserName, Environment.MachineName);

    /// <summary>
    /// The pair a reply carries, cut to the width it is filled into and stripped of
    /// control characters.
    /// </summary>
    public static object Reply(string? user, string? computer)
        => new { user = Clean(user), computer = Clean(computer) };

    internal static string Clean(string? value)
    {
        // Null becomes empty. Control characters go before the cut, so they take none of the 256
        // places.
        string cleaned = new string((value ?? "").Where(c => !char.IsControl(c)).ToArray());
        // A 300-character name keeps its first 256 characters.
        return cleaned.Length <= MaxLength ? cleaned : cleaned.Substring(0, MaxLength);
    }
}
