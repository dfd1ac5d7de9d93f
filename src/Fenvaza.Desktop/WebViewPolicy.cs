using System;

namespace Fenvaza.Desktop;

/// <summary>Which pages an embedded profile may open itself, and which belong in the browser.</summary>
public static class WebViewPolicy
{
    /// <summary>
    /// Every WebView2 process for an embedded profile is told, before it starts,
    /// to send its traffic to a proxy that refuses everything, with no bypass and
    /// with the matching host rules repeated. This is stronger than blocking
    /// navigation later: a request for a metadata address that starts before Fenvaza
    /// sees its host is still stopped by the browser process rather than racing the
    /// application.
    /// </summary>
    public const string Arguments =
        "--proxy-server=http://127.0.0.1:9 " +
        "--proxy-bypass-list=<-loopback> " +
        "--webrtc-ip-handling-policy=disable_non_proxied_udp " +
        "--force-webrtc-ip-handling-policy " +
        "--host-resolver-rules=\"" +
        "MAP * ~NOTFOUND , EXCLUDE fenvaza.local\"";

    /// <summary>Only an ordinary click carrying a real web address may leave the profile; the page can neither open a file on this machine nor invent a user gesture.</summary>
    public static bool ShouldOpenExternal(bool userInitiated, string? uri)
    {
        // Null or relative text fails TryCreate. Schemes such as file or javascript never leave,
        // and without a user gesture nothing opens outside.
        return userInitiated
               && Uri.TryCreate(uri, UriKind.Absolute, out var target)
               && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps);
    }
}
