namespace Garneno.App.UpdateCheck;

/// <summary>
/// Picks the release asset a self-update should launch for the host.
/// The update response carries a map of asset key → download URL.
/// On Windows a self-update launches the Velopack setup matching the
/// install scope rather than replacing the portable overlay; elsewhere
/// the asset is chosen by key preference.
/// </summary>
/// <remarks>
/// <para>
/// The Velopack setup file is <c>&lt;prefix&gt;-&lt;rid&gt;-setup.exe</c>
/// for a per-user install and <c>&lt;prefix&gt;-&lt;rid&gt;-machine-setup.exe</c>
/// for a per-machine install.
/// </para>
/// </remarks>
internal static class DownloadAssetSelector
{
    /// <param name="downloads">
    /// <c>UpdateCheckResponse.Downloads</c> — asset key → URL.
    /// </param>
    /// <param name="rid">Host runtime identifier.</param>
    /// <param name="scope">Detected install scope.</param>
    /// <param name="assetPrefix">The app's installer filename stem.</param>
    /// <returns>The launch URL, or empty when nothing matches.</returns>
    public static string Resolve(
        IReadOnlyDictionary<string, string> downloads,
        string rid,
        InstallScope scope,
        string assetPrefix)
    {
        ArgumentNullException.ThrowIfNull(downloads);
        ArgumentNullException.ThrowIfNull(rid);
        ArgumentNullException.ThrowIfNull(assetPrefix);

        // Only a rid in the "win-" form, compared ordinally and case-sensitively, takes the
        // installer path; "Win-x64" would not.
        var isWindows = rid.StartsWith("win-", StringComparison.Ordinal);

        // A Windows install self-updates by launching its Velopack
        // setup rather than replacing the portable overlay; this
        // picks the setup matching the install scope.
        if (isWindows)
        {
            var windowsSetup = ResolveWindowsInstaller(downloads, rid, scope, assetPrefix);
            if (windowsSetup is not null)
            {
                return windowsSetup;
            }
        }

        // Reached on non-Windows hosts and also when no Windows setup is found, so Windows can
        // still fall back to a key-based asset.
        return ResolveByKeyPreference(downloads, rid, scope, isWindows);
    }

    private static string? ResolveWindowsInstaller(
        IReadOnlyDictionary<string, string> downloads,
        string rid,
        InstallScope scope,
        string assetPrefix)
    {
        var machine = scope == InstallScope.Machine;
        var wanted = InstallerFileName(assetPrefix, rid, machine);
        var opposite = InstallerFileName(assetPrefix, rid, !machine);

        // For example, prefix "garneno", rid "win-x64" and a machine scope give
        // "garneno-win-x64-machine-setup.exe"; the file name is compared case-insensitively.
        var exact = FindByFileName(downloads, wanted);
        if (exact is not null)
        {
            return exact;
        }

        // A machine install with only the per-user installer in the
        // response gets that URL with the machine setup's file name
        // substituted.
        if (machine)
        {
            var alternate = FindByFileName(downloads, opposite);
            if (alternate is not null)
            {
                // Only the last path segment changes, so ".../v/garneno-win-x64-setup.exe?sig=1"
                // becomes ".../v/garneno-win-x64-machine-setup.exe?sig=1" with its query kept.
                return ReplaceFileName(alternate, wanted);
            }
        }
        else
        {
            // A per-user install takes the opposite scope's installer
            // when its own is missing.
            var opposed = FindByFileName(downloads, opposite);
            if (opposed is not null)
            {
                return opposed;
            }
        }

        // Neither name matched, but the response names some
        // Velopack installer for this arch — use it: relaunching
        // the portable overlay never installs a staged update.
        return FindAnyInstallerForRid(downloads, rid);
    }

    private static string ReplaceFileName(string url, string newFileName)
    {
        var queryOrFragment = string.Empty;
        var value = url;
        // Cut at the first '?' or '#' before looking for a slash so a slash inside the query
        // cannot be mistaken for the path separator.
        var cut = value.AsSpan().IndexOfAny('?', '#');
        if (cut >= 0)
        {
            queryOrFragment = value[cut..];
            value = value[..cut];
        }

        var slash = value.AsSpan().LastIndexOfAny('/', '\\');
        // With no separator at all the result is the new file name plus any query or fragment.
        var directory = slash >= 0 ? value[..(slash + 1)] : string.Empty;
        return directory + newFileName + queryOrFragment;
    }

    private static string InstallerFileName(string assetPrefix, string rid, bool machine)
    {
        // Culture-invariant so the filename matches regardless of
        // the host's UI culture.
        var scope = machine ? "machine-setup" : "setup";
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{assetPrefix}-{rid}-{scope}.exe");
    }

    private static string? FindByFileName(
        IReadOnlyDictionary<string, string> downloads,
        string fileName)
    {
        // Dictionary value order is not defined, so when two URLs share a file name the one
        // returned is whichever is enumerated first.
        foreach (var url in downloads.Values)
        {
            if (!string.IsNullOrWhiteSpace(url)
                && string.Equals(FileNameOf(url), fileName, StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
        }
        return null;
    }

    /// <summary>
    /// First download URL whose file name looks like a Velopack setup installer
    /// for <paramref name="rid"/>. Used as a last-resort substitution
    /// when neither the scope-specific exact filename nor the swapped-scope
    /// fallback resolved.
    /// </summary>
    private static string? FindAnyInstallerForRid(
        IReadOnlyDictionary<string, string> downloads,
        string rid)
    {
        // The dashes on both sides stop "win-x64" from matching inside a longer rid such as
        // "win-x64-extra".
        var ridTokenDash = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"-{rid}-");
        foreach (var url in downloads.Values)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                continue;
            }
            var name = FileNameOf(url);
            // "machine-setup.exe" also ends with "setup.exe", so either scope's installer
            // qualifies here.
            if (name.EndsWith("setup.exe", StringComparison.OrdinalIgnoreCase)
                && name.Contains(ridTokenDash, StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
        }
        return null;
    }

    /// <summary>
    /// Ordered key preferences: on Windows <c>&lt;rid&gt;-installer</c>,
    /// then the bare <c>&lt;rid&gt;</c>, then <c>&lt;rid&gt;-portable</c>;
    /// elsewhere the bare <c>&lt;rid&gt;</c> comes first. When no key
    /// matches, the best rid-matching asset is chosen by rank.
    /// </summary>
    private static string ResolveByKeyPreference(
        IReadOnlyDictionary<string, string> downloads,
        string rid,
        InstallScope scope,
        bool isWindows)
    {
        var installerSuffix = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{rid}-installer");
        var portableSuffix = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{rid}-portable");
        // Keys are looked up exactly, so a differently cased key misses here and is only caught
        // later by the rank scan.
        var candidates = isWindows
            ? new[] { installerSuffix, rid, portableSuffix }
            : new[] { rid, installerSuffix, portableSuffix };
        foreach (var key in candidates)
        {
            if (downloads.TryGetValue(key, out var url)
                && !string.IsNullOrWhiteSpace(url))
            {
                return url;
            }
        }

        return ResolveByRid(downloads, rid, scope);
    }

    private static string ResolveByRid(
        IReadOnlyDictionary<string, string> downloads,
        string rid,
        InstallScope scope)
    {
        // A rid without a dash, or one starting with a dash, yields empty rather than scanning
        // with a token that would match too loosely.
        if (rid.IndexOf('-', StringComparison.Ordinal) <= 0)
        {
            return string.Empty;
        }

        string best = string.Empty;
        string bestKey = string.Empty;
        var bestRank = int.MaxValue;
        foreach (var pair in downloads)
        {
            if (string.IsNullOrWhiteSpace(pair.Value) || !IsBuiltForRid(pair.Key, pair.Value, rid))
            {
                continue;
            }

            var rank = CandidateRank(FileNameOf(pair.Value), scope);
            // Ties on rank go to the ordinally smallest key, so the pick does not depend on the
            // dictionary's enumeration order.
            if (rank < bestRank || (rank == bestRank && string.CompareOrdinal(pair.Key, bestKey) < 0))
            {
                best = pair.Value;
                bestKey = pair.Key;
                bestRank = rank;
            }
        }
        // Empty when no asset is built for the rid, which is the documented "nothing matches"
        // result.
        return best;
    }

    /// <summary>
    /// Orders Velopack setup candidates for one rid: the installer
    /// the installed scope needs beats the opposite scope's installer,
    /// which beats anything that isn't a setup.
    /// </summary>
    private static int CandidateRank(string fileName, InstallScope scope)
    {
        if (!fileName.EndsWith("setup.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Non-setup assets get 2, so an archive is chosen only when no setup exists for the
            // rid.
            return 2;
        }
        var isMachine = fileName.EndsWith(
            "machine-setup.exe",
            StringComparison.OrdinalIgnoreCase);
        var wantsMachine = scope == InstallScope.Machine;
        return isMachine == wantsMachine ? 0 : 1;
    }

    /// <summary>
    /// An asset is built for <paramref name="rid"/> when its
    /// dictionary key carries the rid (any tail —
    /// <c>{rid}-installer</c>, <c>{rid}-msix</c>, or the bare rid)
    /// or its filename does.
    /// </summary>
    private static bool IsBuiltForRid(string key, string url, string rid)
    {
        // The bound check stops "win-x64" from claiming a key such as "win-x64arm"; only the exact
        // rid or rid followed by '-' counts.
        if (key.StartsWith(rid, StringComparison.OrdinalIgnoreCase)
            && (key.Length == rid.Length || key[rid.Length] == '-'))
        {
            return true;
        }
        return FileNameCarriesRid(FileNameOf(url), rid);
    }

    /// <summary>
    /// Whether <paramref name="fileName"/> names <paramref name="rid"/>
    /// with the <c>-&lt;rid&gt;-</c> / <c>-&lt;rid&gt;.</c> word
    /// delimiters, or at the end of the name.
    /// </summary>
    private static bool FileNameCarriesRid(string fileName, string rid)
    {
        var token = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"-{rid}");
        var at = fileName.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        while (at >= 0)
        {
            // "-linux-x64" in "app-linux-x64.tar.gz" ends at '.', which counts; inside
            // "-linux-x64musl" it does not.
            var end = at + token.Length;
            if (end == fileName.Length
                || fileName[end] == '-'
                || fileName[end] == '.')
            {
                return true;
            }
            // Keep searching from the next position, since an earlier hit may fail the delimiter
            // test while a later one passes.
            at = fileName.IndexOf(token, at + 1, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private static string FileNameOf(string url)
    {
        var value = url;
        var cut = value.AsSpan().IndexOfAny('?', '#');
        if (cut >= 0)
        {
            value = value[..cut];
        }

        var slash = value.AsSpan().LastIndexOfAny('/', '\\');
        // Without a slash the whole string, less its query, is treated as the file name.
        return slash < 0 ? value : value[(slash + 1)..];
    }
}
