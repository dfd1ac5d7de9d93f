/*
 * Tests three parts of the local site. LocalSite serves the editor's embedded files under the
 * fenvaza.local address and rules on navigation and permissions. DevEditor maps that address onto
 * a development server. SessionMigration picks older server origins whose stored session may be
 * copied into an empty current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

public class LocalSiteTests
{
    /// <summary>
    /// The embedded files a route may serve; lookups are exact and case-sensitive.
    /// </summary>
    static readonly HashSet<string> Files = new(StringComparer.Ordinal) { "index.html", "assets/app.js", "print.html" };

    [Theory]
    [InlineData("https://fenvaza.local/", "GET", RouteKind.Serve, "index.html", 200)]
    [InlineData("https://fenvaza.local/assets/app.js?v=2#x", "HEAD", RouteKind.Serve, "assets/app.js", 200)]
    [InlineData("https://fenvaza.local/assets/nada.js", "GET", RouteKind.NotFound, "assets/nada.js", 404)]
    [InlineData("https://fenvaza.local/assets/../index.html", "GET", RouteKind.BadRequest, "", 400)]
    [InlineData("https://fenvaza.local/assets/%2e%2e/%2e%2e/segredo.txt", "GET", RouteKind.BadRequest, "", 400)]
    [InlineData("https://fenvaza.local/assets%5capp.js", "GET", RouteKind.BadRequest, "", 400)]
    [InlineData("https://fenvaza.local//index.html", "GET", RouteKind.BadRequest, "", 400)]
    [InlineData("https://fenvaza.local/index.html", "POST", RouteKind.Forbidden, "", 403)]
    [InlineData("https://fenvaza.local.exemplo.com/index.html", "GET", RouteKind.Forbidden, "", 403)]
    public void RouteServesOnlyTheEmbeddedFiles(string uri, string method, RouteKind kind, string path, int status)
    {
        // Query and fragment are dropped before the lookup. Dot segments (even percent-encoded),
        // an encoded backslash and an empty segment are bad requests. Any method other than GET or
        // HEAD, or a host that only starts with fenvaza.local, is forbidden.
        var route = LocalSite.Route(uri, method, Files);
        Assert.Equal((kind, path, status), (route.Kind, route.Path, route.Status));
    }

    [Fact]
    public void ServedFileCarriesItsTypeAndTheSecurityHeaders()
    {
        var headers = LocalSite.Headers("assets/app.js");
        Assert.Equal("text/javascript; charset=utf-8", headers["Content-Type"]);
        Assert.Equal(DevEditor.ContentSecurityPolicy, headers["Content-Security-Policy"]);
        Assert.Equal("nosniff", headers["X-Content-Type-Options"]);
        Assert.Equal("application/octet-stream", LocalSite.MimeType("/dados/sem-extensao"));
        Assert.Equal("text/plain; charset=utf-8", LocalSite.ErrorHeaders("text/plain; charset=utf-8")["Content-Type"]);
        // HeaderText joins the headers with CRLF and leaves no trailing line break.
        var text = LocalSite.HeaderText(new Dictionary<string, string> { ["A"] = "1", ["B"] = "2" });
        Assert.Equal("A: 1\r\nB: 2", text);
    }

    /// <summary>
    /// Other web addresses go to the browser, and a javascript: address is blocked.
    /// </summary>
    [Theory]
    [InlineData("https://fenvaza.local/index.html", NavigationKind.Allow)]
    [InlineData("https://www.exemplo.com/ajuda", NavigationKind.External)]
    [InlineData("javascript:alert(1)", NavigationKind.Block)]
    public void NavigationStaysOnTheSiteOrLeavesForTheBrowser(string url, NavigationKind kind)
        => Assert.Equal(kind, LocalSite.Navigation(url));

    [Fact]
    public void OnlyTheLocalPageGetsTheClipboard()
    {
        // Only the clipboard permission, and only for the local origin, is granted.
        Assert.True(LocalSite.AllowsPermission("ClipboardRead", "https://fenvaza.local/"));
        Assert.False(LocalSite.AllowsPermission("ClipboardRead", "https://exemplo.com/"));
        Assert.False(LocalSite.AllowsPermission("Camera", "https://fenvaza.local/"));
    }

    /// <summary>
    /// Path and query carry over to the dev server. An encoded dot segment or another host maps to
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("https://fenvaza.local/assets/app.js?v=1", "http://localhost:5173/assets/app.js?v=1")]
    [InlineData("https://fenvaza.local/a/%2e%2e/b", null)]
    [InlineData("https://outro.local/index.html", null)]
    public void DevEditorMapsOnlyTheLocalSite(string request, string? expected)
        => Assert.Equal(expected, DevEditor.Map(request, new Uri("http://localhost:5173/"))?.ToString());

    [Fact]
    public void SessionMigrationLeavesTheLocalSiteOutAndCopiesOnlyIntoAnEmptySession()
    {
        var origins = SessionMigration.LegacyOrigins(new[]
        {
            new Uri("http://servidor:3010/editor/"), new Uri("https://fenvaza.local/"),
            new Uri("http://servidor:3010/"), new Uri("file:///C:/x"),
        });
        Assert.Equal(new[] { "http://servidor:3010/" }, origins.Select(o => o.ToString()));
        // A page counts as legacy only at the origin's root.
        Assert.True(SessionMigration.IsLegacyPage("http://servidor:3010/", origins));
        Assert.False(SessionMigration.IsLegacyPage("http://servidor:3010/outra", origins));

        // The read result is a JSON string holding a JSON array of strings, hence the double
        // Serialize. An array of numbers gives null.
        var legacy = SessionMigration.ParseRead(Json.Serialize(Json.Serialize(new[] { "{\"abas\":1}" })));
        Assert.Equal(new[] { "{\"abas\":1}" }, legacy);
        Assert.Null(SessionMigration.ParseRead("\"[1]\""));
        // A session holding only null counts as empty. For an empty current session, the first
        // non-empty candidate is chosen. Nothing is copied over a current session that has
        // content.
        Assert.Same(legacy, SessionMigration.Choose(new[] { new string[] { null! }, legacy! }, new string[] { null! }));
        Assert.Null(SessionMigration.Choose(new[] { legacy! }, new[] { "{}" }));
    }
}
