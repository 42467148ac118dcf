using NordeRix.Argus;

namespace Garneno.App.UpdateCheck;

/// <summary>
/// Rewrites a deploy-time <c>/releases/&lt;version&gt;/&lt;file&gt;</c>
/// download URL to the version-agnostic
/// <c>/releases/latest/&lt;file&gt;</c> mirror.
/// </summary>
/// <remarks>
/// <para>
/// The rewrite is scoped tightly so it cannot misfire: the URL must
/// be an absolute HTTPS URL whose host IS the trusted release host
/// (the canonical <see cref="ReleaseDownloadHost"/>) on the
/// canonical <c>/releases/&lt;version&gt;/&lt;file&gt;</c> path
/// (exactly four path segments), the version segment must parse as
/// a NON-PRERELEASE SemVer, and the file segment must be non-empty.
/// </para>
/// <para>
/// Anything outside that shape is returned verbatim.
/// </para>
/// </remarks>
internal static class LatestMirrorUrlRewriter
{
    private const string ReleasesSegment = "releases";
    private const string LatestSegment = "latest";

    /// <returns>
    /// The <c>/releases/latest/</c> mirror of <paramref name="url"/>,
    /// or <paramref name="url"/> unchanged when its shape doesn't
    /// match the contract above.
    /// </returns>
    public static string ToEvergreen(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return url;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var absolute))
        {
            return url;
        }

        // The host check runs before any rewrite, so a URL on another host or using plain http is
        // returned unchanged.
        if (!ReleaseDownloadHost.IsTrusted(absolute))
        {
            return url;
        }

        var segments = absolute.AbsolutePath.Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries);
        // With empty entries removed, "/x/releases/1.2.3/app.exe" gives exactly four segments; the
        // first segment is kept as-is and the second must be "releases" (case-sensitive).
        if (segments.Length != 4
            || !segments[1].Equals(ReleasesSegment, StringComparison.Ordinal))
        {
            return url;
        }

        var version = segments[2];
        var fileName = segments[3];
        if (fileName.Length == 0)
        {
            return url;
        }

        // A version segment that doesn't parse as a NON-prerelease
        // SemVer means this URL didn't come from the release
        // pipeline — the original URL is the only safe answer.
        if (!SemVer.TryParse(version, out var parsed)
            || parsed is null
            || parsed.PreRelease is not null)
        {
            return url;
        }

        // The query and fragment are dropped, and the result is rebuilt on the same trusted scheme
        // and authority.
        return $"{absolute.Scheme}://{absolute.Authority}/" +
            $"{segments[0]}/{ReleasesSegment}/{LatestSegment}/{fileName}";
    }
}
