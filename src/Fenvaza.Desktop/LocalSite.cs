using System;
using System.Collections.Generic;

namespace Fenvaza.Desktop;

public enum NavigationKind { Allow, External, Block }

public enum RouteKind { Serve, BadRequest, Forbidden, NotFound }

public static class LocalSite
{
    public sealed record RouteResult(RouteKind Kind, string Path, int Status);

    public static bool IsLocal(string? url) => throw new NotImplementedException();
    public static NavigationKind Navigation(string url) => throw new NotImplementedException();
    public static bool AllowsPermission(string kind, string uri) => throw new NotImplementedException();
    public static RouteResult Route(string uri, string method, HashSet<string> files) => throw new NotImplementedException();
    public static Dictionary<string, string> Headers(string path) => throw new NotImplementedException();
    public static Dictionary<string, string> ErrorHeaders(string contentType) => throw new NotImplementedException();
    public static string MimeType(string path) => throw new NotImplementedException();
    public static string HeaderText(IDictionary<string, string> headers) => throw new NotImplementedException();
}
