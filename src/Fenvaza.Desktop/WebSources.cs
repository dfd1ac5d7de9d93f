using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvaza.Desktop;

/// <summary>
/// Web source definitions and the secure request client. A source is an HTTPS
/// address with <c>{{question}}</c> placeholders; a header is a fixed name/value
/// pair stored protected per origin.
/// <para>
/// Security contract: plain HTTP is allowed only for a local host; link-local and
/// cloud-metadata addresses are never allowed; cookies and default credentials
/// are disabled; redirects are followed manually so every hop is validated and
/// cross-origin hops drop the supplied headers; header values never enter an
/// error message.
/// </para>
/// </summary>
public static class WebSources
{
    /// <summary>Maximum address length in characters.</summary>
    public const int MaxUrlLength = 2000;

    /// <summary>Maximum number of headers sent with one request.</summary>
    public const int MaxHeaders = 10;

    /// <summary>Maximum length of a single header value in characters.</summary>
    public const int MaxHeaderValue = 8000;

    /// <summary>Maximum length of an answer value substituted into the address.</summary>
    public const int MaxParameterValue = 1000;

    /// <summary>Maximum redirect hops followed before an error is reported.</summary>
    public const int MaxRedirects = 5;

    /// <summary>Maximum size of a downloaded body in bytes.</summary>
    public const long MaxBytes = 20971520L;

    /// <summary>Answer codes this feature can return to the page.</summary>
    public const string NeedsHeadersCode = "origemSemCabecalhos";

    /// <summary>A user-readable header name: a token.</summary>
    private static readonly Regex HeaderNameRule = new(@"^[!#$%&'*+.^_`|~0-9A-Za-z-]{1,100}$");

    /// <summary>Header names that are always rejected, whatever the origin.</summary>
    private static readonly HashSet<string> ForbiddenHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "host",
        "content-length",
        "content-type",
        "connection",
        "keep-alive",
        "transfer-encoding",
        "te",
        "trailer",
        "upgrade",
        "expect",
        "proxy-connection",
        "proxy-authorization",
    };

    /// <summary>Metadata host names that are never allowed.</summary>
    private static readonly string[] MetadataNames =
    [
        "metadata",
        "metadata.google.internal",
        "instance-data",
    ];

    /// <summary>Whether a name may be sent as a header.</summary>
    public static bool IsHeaderName(string? name)
    {
        // Null is rejected first. The pattern allows 1 to 100 token characters, and the forbidden
        // list is matched case-insensitively, so "Host" fails like "host".
        return name is not null
            && HeaderNameRule.IsMatch(name)
            && !ForbiddenHeaders.Contains(name);
    }

    /// <summary>Whether a host is a link-local or cloud-metadata address.</summary>
    public static bool IsLinkLocal(string host)
    {
        // Uri.Host keeps the brackets of an IPv6 literal, and a trailing root dot must not let
        // "metadata." slip past the name list.
        var normalized = host.Trim().Trim('[', ']').ToLowerInvariant().TrimEnd('.');
        if (MetadataNames.Contains(normalized))
        {
            return true;
        }

        if (!IPAddress.TryParse(normalized, out var address))
        {
            return false;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            return bytes[0] == 169 && bytes[1] == 254;
        }

        return address.IsIPv6LinkLocal;
    }

    /// <summary>Whether a host refers to the local computer.</summary>
    public static bool IsLocalHost(string host)
    {
        var normalized = host.Trim().Trim('[', ']').ToLowerInvariant().TrimEnd('.');
        // Link-local must be excluded first: "metadata" has no dot and would otherwise count as
        // local under the bare-label rule at the end.
        if (normalized.Length == 0 || IsLinkLocal(normalized))
        {
            return false;
        }

        if (IPAddress.TryParse(normalized, out var address))
        {
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var bytes = address.GetAddressBytes();
                return bytes[0] == 10 || bytes[0] == 127 || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) || (bytes[0] == 192 && bytes[1] == 168);
            }

            var first = address.GetAddressBytes()[0];
            // fc00::/7: 0xFD & 0xFE gives 0xFC, so both fc and fd prefixes match.
            return (first & 0xFE) == 0xFC;
        }

        if (normalized == "localhost" || normalized.EndsWith(".localhost", StringComparison.Ordinal))
        {
            return true;
        }

        /* A bare label or a private-domain suffix; public hosts have dots. */
        return !normalized.Contains('.') || new[] { ".local", ".lan", ".internal", ".home.arpa" }
            .Any(suffix => normalized.EndsWith(suffix, StringComparison.Ordinal));
    }

    /// <summary>Whether an address may be contacted at all.</summary>
    public static bool IsAllowed(Uri uri)
    {
        // IsAbsoluteUri must be tested first because UserInfo throws on a relative Uri.
        // Credentials in the address are never accepted.
        if (!uri.IsAbsoluteUri || uri.UserInfo.Length > 0)
        {
            return false;
        }

        // Tested before the scheme, so even HTTPS to a metadata host is refused.
        if (IsLinkLocal(uri.Host))
        {
            return false;
        }

        // Any scheme other than HTTP or HTTPS is refused.
        return uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && IsLocalHost(uri.Host));
    }

    /// <summary>Where the authority of an address ends: at the first /, ? or # after "://", else at the end.</summary>
    private static int AuthorityEnd(string url)
    {
        // Without "://" the whole text counts as authority, so every placeholder is treated as
        // being in the host and rejected.
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (scheme < 0)
        {
            return url.Length;
        }

        var end = url.IndexOfAny(new[] { '/', '?', '#' }, scheme + 3);
        return end < 0 ? url.Length : end;
    }

    /// <summary>Validates a saved address: one line, HTTPS (or local HTTP), placeholders well formed.</summary>
    public static string Template(string? url)
    {
        // Null or blank is invalid. Any character below 0x20, including tab and newline, keeps the
        // address on one line.
        var text = url?.Trim() ?? "";
        if (text.Length == 0
            || text.Length > MaxUrlLength
            || text.Any(c => c < 0x20))
        {
            throw new InvalidOperationException(Texts.WebAddressInvalid);
        }

        var authorityEnd = AuthorityEnd(text);
        // Whitespace inside the braces is allowed. An empty name such as "{{}}" fails
        // QuestionName.
        foreach (Match match in Field.Matches(text))
        {
            if (!QuestionName.IsMatch(match.Groups[1].Value) || match.Groups[1].Value.Length > 64)
            {
                throw new InvalidOperationException(Texts.WebAddressInvalid);
            }

            /* A value substituted into the host would choose where the request
             * goes. */
            if (match.Index < authorityEnd)
            {
                throw new InvalidOperationException(Texts.WebQuestionInHost);
            }
        }

        // Placeholders become "x" so that the template itself parses and passes IsAllowed before
        // any answer exists.
        if (!Uri.TryCreate(Field.Replace(text, "x"), UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException(Texts.WebAddressInvalid);
        }

        if (!IsAllowed(uri))
        {
            throw new InvalidOperationException(Texts.WebAddressNotAllowed);
        }

        return text;
    }

    /// <summary>The final address: every placeholder must have an answer and stay inside a path segment.</summary>
    public static Uri Address(string template, IReadOnlyDictionary<string, string> answers)
    {
        // Validated again, so a caller that skips Template gets the same rules.
        var text = Template(template);
        var built = Field.Replace(text, match =>
        {
            var name = match.Groups[1].Value;
            // Names match case-insensitively. Null answers or a missing name leave value null and
            // report the parameter as missing.
            var value = answers?.FirstOrDefault(a => string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            if (value is null)
            {
                throw new InvalidOperationException(Texts.WebParameterMissing(name));
            }

            if (value.Length > MaxParameterValue)
            {
                throw new InvalidOperationException(Texts.WebParameterTooLong(name));
            }

            // Escaping turns '/', '?' and '#' into %2F, %3F and %23, so an answer stays inside its
            // segment: "a/b?c" becomes "a%2Fb%3Fc".
            return Uri.EscapeDataString(value);
        });

        // Checked again after substitution.
        if (!Uri.TryCreate(built, UriKind.Absolute, out var uri) || !IsAllowed(uri))
        {
            throw new InvalidOperationException(Texts.WebAddressInvalid);
        }

        return uri;
    }

    /// <summary>The key a source is authorized under: its template, answers excluded.</summary>
    public static string ReadKey(string template)
    {
        // Answers are excluded, so one confirmation covers every answer for the same template. The
        // "web" tag keeps these inputs apart from header keys.
        return Sha256(Json.Serialize(new object[] { "web", template }));
    }

    internal static string Sha256(string text)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
        // Lowercase hex: 64 characters for the 32-byte digest.
        return string.Concat(bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }

    /// <summary>The scheme, host and port of an address, lowercased.</summary>
    public static string Origin(Uri uri)
    {
        return uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
    }

    /// <summary>The name a header is saved under, one per origin and header name.</summary>
    public static string HeaderKey(Uri uri, string name)
    {
        // The name is lowercased so a saved header is found whatever case the page sends.
        return Sha256(Json.Serialize(new object[] { "cabecalho", Origin(uri), name.ToLowerInvariant() }));
    }

    /// <summary>The bounded request timeout.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>The longest a whole download, redirects included, may take.</summary>
    public static readonly TimeSpan TotalTimeout = TimeSpan.FromMinutes(2);

    /// <summary>The longest the body may stay without new data.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Placeholder pattern; the name inside is validated separately.</summary>
    internal static readonly Regex Field = new(@"\{\{\s*([^{}\s]*)\s*\}\}");

    /// <summary>A legal placeholder name, also accepted by the page.</summary>
    private static readonly Regex QuestionName = new(@"^[\p{L}_][\p{L}\p{N}_]*$");

    /// <summary>Creates the client used for web sources: manual redirects, no cookies, the system proxy.</summary>
    public static HttpClient CreateClient(HttpMessageHandler? handler = null)
    {
        // A supplied handler keeps its own settings. FetchAsync's redirect checks only run when
        // that handler does not follow redirects itself.
        handler ??= new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            Credentials = null,
            PreAuthenticate = false,
            UseProxy = true,
            Proxy = BoundedHttp.SystemProxy(),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        // This timeout limits each SendAsync; FetchAsync adds its own total deadline.
        var client = new HttpClient(handler) { Timeout = Timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Fenvaza/{Installer.CurrentVersion.ToString(3)}");
        return client;
    }

    private static bool IsRedirect(HttpStatusCode code)
    {
        // 300 and 304 are not followed; being non-success, they end as a status error.
        return (int)code is 301 or 302 or 303 or 307 or 308;
    }

    /// <summary>
    /// Downloads a validated address: redirects are followed here and re-validated,
    /// cross-origin hops drop the supplied headers, the body is bounded by size,
    /// idle time and total time, and nothing secret is ever placed in an error.
    /// </summary>
    public static async Task<Reply> FetchAsync(
        HttpClient client,
        Uri address,
        IReadOnlyList<(string Name, string Value)> headers,
        CancellationToken cancel = default,
        TimeSpan? total = null,
        TimeSpan? idle = null)
    {
        if (!IsAllowed(address))
        {
            throw new InvalidOperationException(Texts.WebAddressNotAllowed);
        }

        // Fixed from the first address. Headers go to every hop on this origin, including a later
        // return to it.
        var origin = Origin(address);
        // A download that starts outside may never be redirected to a local host; one that starts
        // local may go to any allowed address.
        var outside = !IsLocalHost(address.Host);
        var current = address;
        // Linking lets the catch below tell the caller's cancel apart from the total deadline.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(total ?? TotalTimeout);

        try
        {
            // At most 5 redirects are followed, so there are at most 6 requests; the sixth
            // redirect throws.
            for (var hop = 0; ; hop++)
            {
                // A request message cannot be sent twice, so each hop builds a new one.
                using var request = new HttpRequestMessage(HttpMethod.Get, current);
                request.Headers.TryAddWithoutValidation("Accept", "application/json, text/csv, text/plain;q=0.9, */*;q=0.5");

                if (Origin(current) == origin)
                {
                    foreach (var (name, value) in headers)
                    {
                        // Only the name reaches the error, never the value.
                        if (!request.Headers.TryAddWithoutValidation(name, value))
                        {
                            throw new InvalidOperationException(Texts.WebHeaderInvalid(name));
                        }
                    }
                }

                // Headers-only completion lets the size limit act before any body is read.
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
                if (IsRedirect(response.StatusCode))
                {
                    // A redirect without Location is reported with the same error.
                    if (hop + 1 > MaxRedirects || response.Headers.Location is not { } location)
                    {
                        throw new InvalidOperationException(Texts.WebTooManyRedirects);
                    }

                    // Relative locations resolve against the current hop, not the first address.
                    var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                    if (!IsAllowed(next) || (outside && IsLocalHost(next.Host)))
                    {
                        throw new InvalidOperationException(Texts.WebRedirectNotAllowed);
                    }

                    current = next;
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    // A server can echo request data in its reason phrase, so it is redacted.
                    throw new InvalidOperationException(Texts.WebStatus((int)response.StatusCode, Clean(response.ReasonPhrase ?? "", headers)));
                }

                // An absent Content-Length compares as false and is left to the bounded read.
                if (response.Content.Headers.ContentLength > MaxBytes)
                {
                    throw new InvalidOperationException(Texts.WebTooLarge);
                }

                var body = await BoundedHttp.ReadBodyAsync(response, MaxBytes, idle ?? IdleTimeout, deadline.Token, cancel).ConfigureAwait(false);
                // The final address after redirects is returned, not the one asked for.
                return new Reply(current, response.Content.Headers.ContentType?.ToString() ?? "", body);
            }
        }
        catch (BoundedHttp.TooLargeException)
        {
            throw new InvalidOperationException(Texts.WebTooLarge);
        }
        catch (Exception ex) when ((ex is OperationCanceledException or BoundedHttp.TimedOutException) && !cancel.IsCancellationRequested)
        {
            // A cancel by the caller is rethrown unchanged. Validation errors thrown above are not
            // caught here.
            throw new InvalidOperationException(Texts.WebTimeout);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException(Texts.WebError(Clean(Message(ex), headers)));
        }
    }

    /// <summary>Flattens an exception chain to one readable line for an error message.</summary>
    private static string Message(Exception ex)
    {
        var inner = ex;
        while (inner.InnerException is not null)
        {
            inner = inner.InnerException;
        }

        // Only the outer and innermost messages are kept; any messages in between are dropped.
        return inner == ex ? ex.Message : $"{ex.Message} {inner.Message}";
    }

    /// <summary>Removes any header value from a message and cuts it to a safe length.</summary>
    public static string Clean(string message, IReadOnlyList<(string Name, string Value)> headers)
    {
        var text = message.Trim();
        foreach (var (_, value) in headers)
        {
            // Replace throws on an empty search string, so empty values are skipped.
            if (value.Length > 0)
            {
                text = text.Replace(value, "***");
            }
        }

        // Cutting after redaction means a value split by the cut cannot leave a visible part.
        return text.Length <= 500 ? text : text.Substring(0, 500);
    }

    /// <summary>The outcome of one download, the address actually used after redirects included.</summary>
    public sealed record Reply(Uri Address, string ContentType, byte[] Body);
}

/// <summary>Application requests for web sources.</summary>
public static class WebRequests
{
    /// <summary>The client shared by the requests to one computer.</summary>
    private static readonly Lazy<HttpClient> SharedClient = new(() => WebSources.CreateClient());

    /// <summary>Reads the headers of a request: unique names, bounded count, one-line values.</summary>
    private static List<(string Name, string Value)> Headers(Dictionary<string, object?> message)
    {
        var headers = new List<(string Name, string Value)>();
        // A string is enumerable but is not a header list. Absent or other values give no headers.
        if (!message.TryGetValue("headers", out var raw) || raw is not System.Collections.IEnumerable items || raw is string)
        {
            return headers;
        }

        foreach (var item in items)
        {
            // A bare string is a name with an empty value, to be filled from a saved one. Any
            // other item has an empty name and is rejected.
            var (name, value) = item switch
            {
                Dictionary<string, object> entry => (Json.GetString(entry, "name")?.Trim() ?? "", Json.GetString(entry, "value") ?? ""),
                string text => (text.Trim(), ""),
                _ => ("", ""),
            };

            // Control characters other than tab are refused, so CR or LF cannot start another
            // header.
            if (!WebSources.IsHeaderName(name)
                || value.Length > WebSources.MaxHeaderValue
                || value.Any(c => c < ' ' && c != '\t'))
            {
                throw new InvalidOperationException(Texts.WebHeaderInvalid(name));
            }

            // Repeated names, in any case, keep the first one. They are skipped before the count,
            // so they never reach the limit.
            if (headers.Any(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (headers.Count >= WebSources.MaxHeaders)
            {
                throw new InvalidOperationException(Texts.WebTooManyHeaders(WebSources.MaxHeaders));
            }

            headers.Add((name, value));
        }

        return headers;
    }

    /// <summary>Reads the saved headers for the app to fill in before asking the user.</summary>
    public static object Info(Dictionary<string, object?> message, DatabaseStore store)
    {
        var names = new List<string>();
        try
        {
            // Placeholders cannot sit in the authority, so answering each with "x" gives the real
            // origin without the user's answers.
            var address = WebSources.Address(WebSources.Template(Json.GetString(message, "url")), Placeholders(Json.GetString(message, "url")));
            foreach (var header in Headers(message))
            {
                if (store.HasSavedPassword(WebSources.HeaderKey(address, header.Name)))
                {
                    names.Add(header.Name);
                }
            }
        }
        catch (InvalidOperationException)
        {
            /* An unusable address has nothing to read. */
        }

        return new { headers = names };
    }

    private static Dictionary<string, string> Placeholders(string? url)
    {
        // Distinct keeps ToDictionary from throwing on names that differ only in case.
        return WebSources.Field.Matches(url ?? "")
            .Cast<Match>()
            .Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(n => n, _ => "x", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Reads a source, validating the address, the port, every parameter and each header.</summary>
    public static Task<object> ReadAsync(Dictionary<string, object?> message, DatabaseStore store)
    {
        return ReadAsync(message, store, SharedClient.Value);
    }

    /// <summary>Reads a source with the given client, so tests run offline.</summary>
    public static async Task<object> ReadAsync(Dictionary<string, object?> message, DatabaseStore store, HttpClient client)
    {
        var template = WebSources.Template(Json.GetString(message, "url"));
        var key = WebSources.ReadKey(template);
        var chosen = Json.GetBool(message, "escolhido");

        /* A source the user never confirmed goes no further. */
        if (!chosen && !store.IsAuthorized(key))
        {
            throw new RequestException(Texts.WebNotAuthorized, DataSources.NotAuthorizedCode);
        }

        var address = WebSources.Address(template, DatabaseRequests.Answers(message));

        /* Saved headers are only usable for their own origin. A different origin
         * always starts from nothing and the typed values are used instead. */
        var typed = new List<(string, string)>();
        var offered = new List<(string, string)>();
        foreach (var header in Headers(message))
        {
            // A typed value counts only in a confirming request; otherwise only the saved value
            // for this origin is used.
            if (chosen && header.Value.Length > 0)
            {
                typed.Add(header);
                offered.Add(header);
                continue;
            }

            var stored = store.Password(WebSources.HeaderKey(address, header.Name));
            if (stored is not null)
            {
                offered.Add((header.Name, stored.Value));
                continue;
            }

            // One header with no value stops the whole request before any network call.
            throw new RequestException(Texts.WebNeedsHeaders, WebSources.NeedsHeadersCode);
        }

        /* A request that fails after headers were chosen never authorizes the
         * source and never saves anything, so nothing needs undoing. */
        var reply = await WebSources.FetchAsync(client, address, offered).ConfigureAwait(false);

        /* Only a downloaded source becomes usable and worth remembering. */
        if (chosen)
        {
            // Reached only after a successful download. Only typed headers are remembered, and
            // "guardar" is passed on to Remember.
            store.Authorize(key);
            foreach (var (name, value) in typed)
            {
                store.Remember(WebSources.HeaderKey(address, name), new DatabaseSources.Secret(name, value), Json.GetBool(message, "guardar"));
            }
        }

        return new
        {
            ajuda = false,
            dados = new
            {
                type = "web",
                url = template,
                content_type = reply.ContentType,
                body_base64 = Convert.ToBase64String(reply.Body),
            },
        };
    }
}
