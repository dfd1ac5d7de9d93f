/*
 * Checks that web reads refuse an origin not yet authorised, demand header values they cannot
 * find, and reject bad addresses before any request is sent. It also checks that a successful
 * chosen read authorises the origin and keeps its header for later reads. Each test builds a
 * request dictionary with Message, passes it to WebRequests with a DatabaseStore in a temporary
 * file, and then asserts on the reply, on the store, and on what each local server logged. An
 * empty Seen queue proves that nothing reached the network.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Fenvaza.Desktop.Tests;

/// <summary>The web source jobs (lerWeb) through WebRequests.ReadAsync, against HttpListeners on 127.0.0.1.</summary>
public sealed class WebSourceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenvaza-web-" + Guid.NewGuid().ToString("N"));
    private readonly DatabaseStore _store;
    /// <summary>
    /// Two servers on different ports, so a redirect from one to the other crosses origins.
    /// </summary>
    private readonly Server _main = new(), _other = new();
    // WebSources.CreateClient's handler, without the system proxy (and without its user agent, which reads
    // the entry assembly's version: the test host has none).
    private readonly HttpClient _client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false });

    public WebSourceTests()
    {
        Directory.CreateDirectory(_folder);
        _store = new DatabaseStore(Path.Combine(_folder, "ligacoes-web.json"));
    }

    public void Dispose()
    {
        _client.Dispose();
        _main.Dispose();
        _other.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Answers /dados/... with the path as CSV, /salto with a redirect to the other server, anything else
    /// with 404; keeps the X-Chave header each request brought.
    /// </summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly string Root;
        public readonly ConcurrentQueue<(string Path, string? Key)> Seen = new();
        public string Redirect = "";

        public Server()
        {
            // Binding port 0 lets the system choose a free port; it is released at once so
            // HttpListener, which needs an explicit port in its prefix, can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Root + "/");
            _listener.Start();
            // The serving loop runs in the background until the listener is closed.
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                string path = context.Request.Url!.AbsolutePath;
                // RawUrl keeps percent-encoding, so a substituted "a b" is logged as
                // "/dados/a%20b"; the key is null when the header was not sent.
                Seen.Enqueue((context.Request.RawUrl!, context.Request.Headers["X-Chave"]));
                if (path.StartsWith("/dados/", StringComparison.Ordinal))
                {
                    // Substring(7) drops "/dados/", and the decoded remainder becomes the one CSV
                    // row, e.g. "/dados/a%20b" gives "codigo\na b\n".
                    byte[] body = Encoding.UTF8.GetBytes("codigo\n" + Uri.UnescapeDataString(path.Substring(7)) + "\n");
                    context.Response.ContentType = "text/csv";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else if (path == "/salto")
                {
                    context.Response.StatusCode = 302;
                    context.Response.RedirectLocation = Redirect;
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing sends the response; the redirect and 404 cases send no body.
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    private static Dictionary<string, object?> Message(string url, bool chosen, string? key, params (string Name, string Value)[] answers)
    {
        var message = new Dictionary<string, object?> { ["url"] = url, ["escolhido"] = chosen };
        // A null key sends no header at all, while an empty key names X-Chave with no value, which
        // ReadAsync fills from the store or refuses.
        if (key is not null) { message["headers"] = new object[] { new Dictionary<string, object?> { ["name"] = "X-Chave", ["value"] = key } }; }
        var parameters = new Dictionary<string, object?>();
        foreach (var (name, value) in answers) { parameters[name] = value; }
        message["parametros"] = parameters;
        return message;
    }

    [Fact]
    public async Task AChosenSourceIsReadAuthorisedAndItsHeaderKeptForTheNextRead()
    {
        string url = _main.Root + "/dados/{{codigo}}";

        // The reply is serialised and parsed again so it is read as plain dictionaries and
        // strings.
        var reply = Json.ParseObject(Json.Serialize(await WebRequests.ReadAsync(Message(url, true, "abc", ("codigo", "a b")), _store, _client)));

        var data = (Dictionary<string, object>)reply["dados"];
        Assert.Equal("codigo\na b\n", Encoding.UTF8.GetString(Convert.FromBase64String((string)data["body_base64"])));
        Assert.StartsWith("text/csv", (string)data["content_type"]);
        Assert.True(_store.IsAuthorized(WebSources.ReadKey(url)));

        // Not chosen now: authorised before, and the header's value comes from the store.
        await WebRequests.ReadAsync(Message(url, false, "", ("codigo", "2")), _store, _client);
        // The second read sent "abc" even though its message carried an empty value, so that value
        // came from the store.
        Assert.Equal(new[] { ("/dados/a%20b", "abc"), ("/dados/2", "abc") }, _main.Seen);
    }

    [Fact]
    public async Task AReadNotAuthorisedOrWithoutItsHeaderIsAskedFor()
    {
        string url = _main.Root + "/dados/1";
        // Not chosen and never authorised: refused with origemNaoAutorizada.
        var refused = await Assert.ThrowsAsync<RequestException>(() => WebRequests.ReadAsync(Message(url, false, null), _store, _client));
        Assert.Equal("origemNaoAutorizada", refused.Code);

        _store.Authorize(WebSources.ReadKey(url));
        // Once authorised, an empty header value with nothing stored is refused with
        // NeedsHeadersCode, and neither refusal sent a request.
        var headers = await Assert.ThrowsAsync<RequestException>(() => WebRequests.ReadAsync(Message(url, false, ""), _store, _client));
        Assert.Equal(WebSources.NeedsHeadersCode, headers.Code);
        Assert.Empty(_main.Seen);
    }

    [Fact]
    public async Task InfoNamesOnlyTheHeadersSavedForTheOrigin()
    {
        string url = _main.Root + "/dados/{{codigo}}";
        var message = Message(url, true, "abc", ("codigo", "1"));
        // With guardar set, the header value is kept in the store for this origin.
        message["guardar"] = true;
        await WebRequests.ReadAsync(message, _store, _client);

        // Info is asked about two header names and lists only the one saved for the URL's origin.
        message["headers"] = new object[] { "X-Chave", "X-Outro" };
        Assert.Equal("{\"headers\":[\"X-Chave\"]}", Json.Serialize(WebRequests.Info(message, _store)));
        message["url"] = "http://exemplo.pt/dados";   // an address that cannot be read has nothing saved
        Assert.Equal("{\"headers\":[]}", Json.Serialize(WebRequests.Info(message, _store)));
    }

    [Theory]
    [InlineData("http://exemplo.pt/dados", "notAllowed")]
    [InlineData("https://{{servidor}}.exemplo.pt/dados", "inHost")]
    [InlineData("http://127.0.0.1:1/dados/{{codigo}}", "missing")]
    [InlineData("http://127.0.0.1:1/dados", "host")]
    public async Task AddressesAndHeadersAreCheckedBeforeAnyRequest(string url, string problem)
    {
        var message = Message(url, true, null);
        // Only the "host" case adds a header; the others fail on the address alone.
        if (problem == "host") { message["headers"] = new object[] { new Dictionary<string, object?> { ["name"] = "Host", ["value"] = "x" } }; }

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => WebRequests.ReadAsync(message, _store, _client));

        Assert.Equal(problem switch
        {
            "notAllowed" => Texts.WebAddressNotAllowed,
            "inHost" => Texts.WebQuestionInHost,
            "missing" => Texts.WebParameterMissing("codigo"),
            _ => Texts.WebHeaderInvalid("Host")
        }, error.Message);
        // A rejected read leaves the origin unauthorised.
        Assert.False(_store.IsAuthorized(WebSources.ReadKey(url)));
    }

    [Fact]
    public async Task ARedirectToAnotherOriginDropsTheHeaderAndAnErrorStatusIsNamed()
    {
        _main.Redirect = _other.Root + "/dados/x";
        // The client does not follow redirects, so the hop to the other server is made by
        // ReadAsync, which sent X-Chave to the first server but not to the second.
        await WebRequests.ReadAsync(Message(_main.Root + "/salto", true, "abc"), _store, _client);
        Assert.Equal(new[] { ("/salto", "abc") }, _main.Seen);
        Assert.Equal(new[] { ("/dados/x", (string?)null) }, _other.Seen);
        Assert.True(WebSources.IsLocalHost("localhost."));   // so a public source may not redirect there

        // A 404 becomes an InvalidOperationException naming the status and its reason phrase, and
        // the chosen source is not authorised.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => WebRequests.ReadAsync(Message(_main.Root + "/nada", true, "abc"), _store, _client));
        Assert.Equal(Texts.WebStatus(404, "Not Found"), error.Message);
        Assert.False(_store.IsAuthorized(WebSources.ReadKey(_main.Root + "/nada")));
    }
}
