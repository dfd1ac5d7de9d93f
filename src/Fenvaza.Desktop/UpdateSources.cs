using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Fenvaza.Desktop;

/// <summary>
/// As origens por onde procuramos uma atualização, separadas por <c>|</c>, por ordem.
/// </summary>
public static class UpdateSources
{
    /// <summary>Só as partes de <paramref name="value"/>, na ordem em que estão.</summary>
    public static IReadOnlyList<string> Locations(string value)
        => (value ?? "").Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

    /// <summary>Se a exceção é uma falha da origem das atualizações.</summary>
    public static bool IsSourceProblem(Exception ex)
        => ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException
               or System.Security.SecurityException or HttpRequestException
               or TaskCanceledException or OperationCanceledException
               or WebException or UriFormatException;

    /// <summary>O endereço que apontar a uma pasta vai pela pasta, como sempre.</summary>
    public static IUpdateSource From(string location)
    {
        if (location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return new HttpsUpdateSource(new Uri(location));
        // Plain http is refused with ArgumentException, one of the types IsSourceProblem accepts.
        if (location.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("As atualizações pela rede só podem vir de um endereço https.");
        // Any other text, including other schemes, is taken as a folder path.
        return new FolderUpdateSource(location);
    }
}
