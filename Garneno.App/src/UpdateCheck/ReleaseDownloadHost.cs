namespace Garneno.App.UpdateCheck;

/// <summary>
/// The one remote host Garneno ever fetches release binaries from.
/// </summary>
/// <remarks>
/// A tampered update feed would otherwise be steerable into a silent
/// app relaunch, so downloads refuse a URL that isn't an HTTPS asset
/// of this host and surface that as a distinct failure.
/// </remarks>
internal static class ReleaseDownloadHost
{
    /// <summary>
    /// The release host name.
    /// </summary>
    public const string Host = "releases.garneno.example";

    /// <summary>
    /// Whether <paramref name="uri"/> is an absolute HTTPS URI
    /// on the release host (case-insensitive).
    /// </summary>
    public static bool IsTrusted(Uri? uri)
    {
        // A null or relative URI is refused up front; uri.Host would throw on a relative URI.
        if (uri?.IsAbsoluteUri != true)
        {
            return false;
        }

        // An exact host match, so a subdomain or a look-alike suffix host is refused.
        return uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The user-facing reason a download is refused.
    /// </summary>
    /// <remarks>
    /// Deliberately does NOT mention where the feed URL is set:
    /// naming the wrong host lets the user diagnose the response,
    /// while omitting the set-path avoids steering the user into
    /// changing settings.
    /// </remarks>
    public static string RefusalDetail(string url) =>
        $"Refusing to download an installer from {url}: Garneno only "
        + $"fetches release artifacts over HTTPS from " + Host + ", and "
        + "the update feed named somewhere else.";
}
