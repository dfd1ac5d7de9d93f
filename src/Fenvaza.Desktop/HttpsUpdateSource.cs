/*
 * Fetches update files from an https base address through BoundedHttp, blocking on its async send.
 * Small files and executables get separate time and size limits. The constructor rejects any
 * non-https base and builds one client that every request shares. Read returns the whole body, or
 * null on 404. Open hands back the body as a stream instead.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace Fenvaza.Desktop;

/// <summary>
/// Lê as atualizações num endereço <c>https://</c> em vez de numa pasta da rede.
///
/// Tudo passa por <see cref="BoundedHttp" />, que impõe um tamanho máximo ao
/// que é lido.
/// </summary>
public sealed class HttpsUpdateSource : IUpdateSource, IDisposable
{
    /// <summary>Os limites por omissão destas transferências.</summary>
    public static readonly TimeSpan SmallTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan SmallIdle = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan ExeTimeout = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan ExeIdle = TimeSpan.FromSeconds(30);

    public sealed record DownloadLimits(BoundedHttp.Limits Small, BoundedHttp.Limits Exe);

    /// <summary>
    /// Small files are capped at Updates.MaxManifestBytes and executables at Updates.MaxExeBytes. A
    /// new record is built on each access.
    /// </summary>
    public static DownloadLimits Defaults => new(
        new BoundedHttp.Limits(SmallTimeout, SmallIdle, Updates.MaxManifestBytes),
        new BoundedHttp.Limits(ExeTimeout, ExeIdle, Updates.MaxExeBytes));

    public const int MaxRedirects = 3;

    private readonly Uri _base;
    private readonly HttpClient _client;
    private readonly DownloadLimits _limits;

    /// <param name="handler">
    /// Substituto do transporte.
    /// </param>
    public HttpsUpdateSource(Uri baseUri, HttpMessageHandler handler = null,
                             DownloadLimits limits = null)
    {
        if (baseUri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("As atualizações pela rede só podem vir de um endereço https.", nameof(baseUri));
        // Sempre com uma barra no fim, para o nome se juntar por baixo.
        _base = baseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
        _limits = limits ?? Defaults;
        _client = BoundedHttp.CreateClient(handler ?? BoundedHttp.CreateHandler(true));
    }

    /// <summary>
    /// Escaping keeps the name as one path segment under the base, so "a/b" becomes "a%2Fb" rather
    /// than a subfolder.
    /// </summary>
    private Uri Address(string name) => new(_base, Uri.EscapeDataString(name));

    private BoundedHttp.Reply Send(string name, BoundedHttp.Limits limits)
        => BoundedHttp.SendAsync(_client, Address(name), uri => new HttpRequestMessage(HttpMethod.Get, uri),
                                 limits, MaxRedirects, (_, next) => next.Scheme == Uri.UriSchemeHttps,
                                 CancellationToken.None).GetAwaiter().GetResult();

    public byte[] Read(string name, int max)
    {
        // The caller's max replaces only the byte cap. The 30-second total and 15-second idle
        // limits still apply.
        using var reply = Send(name, _limits.Small with { MaxBytes = max });
        // A missing file is reported as null, so callers can tell it apart from a failing source,
        // which throws.
        if (reply.StatusCode == HttpStatusCode.NotFound) return null;
        if (!reply.IsSuccess)
            throw new IOException($"{name}: resposta {(int)reply.StatusCode}.");
        try { return reply.ReadAll(); }
        catch (BoundedHttp.TooLargeException) { throw new IOException($"{name} é demasiado grande."); }
    }

    public Stream Open(string name)
    {
        var reply = Send(name, _limits.Exe);
        if (!reply.IsSuccess)
        {
            // The status is copied before Dispose so the message can still use it.
            var code = (int)reply.StatusCode;
            reply.Dispose();
            throw new IOException($"{name}: resposta {code}.");
        }
        return reply.OpenBody();
    }

    public void Dispose() => _client.Dispose();
}
