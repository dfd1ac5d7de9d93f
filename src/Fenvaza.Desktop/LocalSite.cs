using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenvaza.Desktop;

/// <summary>O que a navegação faz com um endereço: fica no editor, vai para o navegador ou é recusada.</summary>
public enum NavigationKind { Allow, External, Block }

/// <summary>O que o site local responde a um pedido: o ficheiro, ou o erro e o seu estado.</summary>
public enum RouteKind { Serve, BadRequest, Forbidden, NotFound }

/// <summary>
/// O site do editor, <c>https://fenvaza.local/</c>, servido dos recursos embutidos: só os ficheiros
/// de <see cref="EmbeddedContent"/>, sem saída para fora do site nem para o disco.
/// </summary>
public static class LocalSite
{
    /// <summary>A origem do site, com a barra: <see cref="DevEditor.Map"/> corta-a pelo comprimento.</summary>
    public const string Origin = "https://fenvaza.local/";

    /// <summary>As permissões que a página do editor pode ter sem perguntar: colar da área de transferência.</summary>
    static readonly HashSet<string> Permissions = new(StringComparer.Ordinal) { "ClipboardRead" };

    static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".htm"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".mjs"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".map"] = "application/json; charset=utf-8",
        [".txt"] = "text/plain; charset=utf-8",
        [".xml"] = "application/xml; charset=utf-8",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".ico"] = "image/x-icon",
        [".woff"] = "font/woff",
        [".woff2"] = "font/woff2",
        [".ttf"] = "font/ttf",
        [".otf"] = "font/otf",
        [".wasm"] = "application/wasm",
    };

    /// <summary>O endereço é do site local: começa exactamente pela origem.</summary>
    public static bool IsLocal(string? url) => url is not null && url.StartsWith(Origin, StringComparison.Ordinal);

    /// <summary>O site local fica no editor; um endereço web vai para o navegador; o resto é recusado.</summary>
    public static NavigationKind Navigation(string url)
    {
        if (IsLocal(url)) return NavigationKind.Allow;
        return Uri.TryCreate(url, UriKind.Absolute, out var target)
            && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
            ? NavigationKind.External : NavigationKind.Block;
    }

    /// <summary>Só a página do site local e só as permissões de <see cref="Permissions"/>.</summary>
    public static bool AllowsPermission(string kind, string uri) => IsLocal(uri) && Permissions.Contains(kind);

    /// <summary>
    /// O ficheiro pedido: <c>/</c> é o index.html; outro anfitrião ou outro método é recusado (403), um caminho
    /// que sai do site ou não se lê é inválido (400) e um ficheiro que não está entre <paramref name="files"/> falta (404).
    /// </summary>
    public static RouteResult Route(string uri, string method, HashSet<string> files)
    {
        if (!IsLocal(uri) || method is not "GET" and not "HEAD") return new RouteResult(RouteKind.Forbidden, "", 403);
        var raw = uri.Substring(Origin.Length);
        var end = raw.IndexOfAny(['?', '#']);
        string path;
        try { path = Uri.UnescapeDataString(end < 0 ? raw : raw.Substring(0, end)); }
        catch (UriFormatException) { return new RouteResult(RouteKind.BadRequest, "", 400); }
        if (path.Length == 0) path = "index.html";
        if (path.IndexOfAny(['\\', '\0', ':']) >= 0 || path.Split('/').Any(s => s is "" or "." or ".."))
            return new RouteResult(RouteKind.BadRequest, "", 400);
        return files.Contains(path) ? new RouteResult(RouteKind.Serve, path, 200) : new RouteResult(RouteKind.NotFound, path, 404);
    }

    /// <summary>Os cabeçalhos de um ficheiro servido: o tipo dele e os de segurança.</summary>
    public static Dictionary<string, string> Headers(string path) => ErrorHeaders(MimeType(path));

    /// <summary>Os cabeçalhos de segurança do site (os mesmos do editor de desenvolvimento) com o tipo dado.</summary>
    public static Dictionary<string, string> ErrorHeaders(string contentType) => DevEditor.Headers(contentType);

    /// <summary>O tipo do ficheiro pela extensão; um desconhecido é <c>application/octet-stream</c>.</summary>
    public static string MimeType(string path)
    {
        var name = path.Substring(path.LastIndexOfAny(['/', '\\']) + 1);
        var dot = name.LastIndexOf('.');
        return dot >= 0 && Types.TryGetValue(name.Substring(dot), out var type) ? type : "application/octet-stream";
    }

    /// <summary>Os cabeçalhos no texto que o WebView2 recebe: um por linha, <c>Nome: valor</c>.</summary>
    public static string HeaderText(IDictionary<string, string> headers)
        => string.Join("\r\n", headers.Select(h => h.Key + ": " + h.Value));

    public sealed record RouteResult(RouteKind Kind, string Path, int Status);
}
