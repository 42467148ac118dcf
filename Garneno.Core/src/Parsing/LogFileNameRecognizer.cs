using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Garneno.Core.Compression;

namespace Garneno.Core.Parsing;

/// <summary>
/// Maps a physical capture path to the form the extension heuristics apply to. Compression
/// and rotation wrappers get in the way of suffix matching: <c>capture.pcap.gz</c> ends in
/// <c>.gz</c>, <c>access.log,v</c> is an RCS check-in of <c>access.log</c>,
/// <c>file.log.1700000000</c> carries an epoch rotation suffix, <c>messages-20050528</c> carries
/// a logrotate suffix -- and wrappers stack, as in <c>file.log.1700000000.gz</c>. This only
/// splits names, and keeps working on paths that no longer exist.
/// </summary>
public static class LogFileNameRecognizer
{
    /// <summary>
    /// Dash suffixes shorter than six or longer than fourteen digits are left alone, so a short
    /// numeric name tail such as "app-42" stays part of the name.
    /// </summary>
    private const int MinDashDateDigits = 6;
    private const int MaxDashDateDigits = 14;
    /// <summary>
    /// Bounds the peel loop; file.log.1700000000.gz needs two layers, and a name with more stacked
    /// wrappers keeps its outermost leftovers.
    /// </summary>
    private const int MaxSuffixLayers = 3;

    /// <summary>
    /// The logical name <paramref name="path"/> is recorded under: compression-extension resolution
    /// plus any trailing epoch suffix and <c>-YYYYMMDD</c> logrotate suffix, peeled per layer.
    /// </summary>
    public static string GetLogicalPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var current = path;
        for (var layer = 0; layer < MaxSuffixLayers; layer++)
        {
            var peeled = StripOneSuffixLayer(current);
            // No layer matched, so nothing further can be peeled; stopping here also keeps a fixed
            // point from spinning the loop.
            if (peeled.Length == current.Length)
                break;
            current = peeled;
        }

        return current;
    }

    /// <summary>
    /// One layer of recognition. Order matters: a compression extension wins outright; after it
    /// come an RCS <c>,v</c> suffix, <c>.old</c>/<c>.sav</c>, bare numeric extensions and a
    /// logrotate dash-date suffix.
    /// </summary>
    private static string StripOneSuffixLayer(string path)
    {
        var stripped = DecompressionHelper.StripCompressionExtension(path);
        // A compression strip that would leave an empty file name (a bare ".gz") is refused, and
        // recognition falls through to the other suffix forms.
        if (stripped.Length != path.Length && Path.GetFileName(stripped).Length > 0)
            return stripped;

        var name = Path.GetFileName(path);

        // RCS check-in. Strip it unless the remaining name is itself a compressed name.
        if (name.Length > 2 && name.EndsWith(",v", StringComparison.Ordinal))
        {
            var candidate = name[..^2];
            // When the name under ",v" is still compressed, the RCS suffix is kept, so a
            // compressed name is never exposed from beneath a revision wrapper in this layer.
            if (!DecompressionHelper.IsCompressed(candidate))
                return path[..^2];
        }

        var extension = Path.GetExtension(name);
        // The length check stops a dotfile such as ".old" from being reduced to an empty name.
        if (extension.Length > 0 && name.Length > extension.Length)
        {
            if (string.Equals(extension, ".old", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".sav", StringComparison.OrdinalIgnoreCase))
            {
                var candidate = name[..^extension.Length];
                if (!DecompressionHelper.IsCompressed(candidate))
                    return path[..^extension.Length];
            }
        }

        // Epoch rotation suffix. Only all-digit extensions qualify, so a real log extension cannot
        // be consumed.
        if (extension.Length > 1
            && name.Length > extension.Length
            && IsAllAsciiDigits(extension, 1))
        {
            // Example: file.log.1700000000 becomes file.log; ".log" itself has letters and
            // survives.
            return path[..^extension.Length];
        }

        // logrotate dash-date suffix. Only after the standalone rotation forms are exhausted.
        var dash = name.LastIndexOf('-');
        if (dash > 0)
        {
            var suffixDigits = name.Length - dash - 1;
            if (suffixDigits is >= MinDashDateDigits and <= MaxDashDateDigits
                && IsAllAsciiDigits(name, dash + 1))
            {
                // Example: messages-20050528 has dash at 8 and 8 suffix digits, so 9 characters
                // are cut, leaving messages.
                return path[..^(name.Length - dash)];
            }
        }

        return path;
    }

    /// <summary>
    /// Whether <paramref name="path"/> should get the content-stacked detection treatment when
    /// there is no extension filter to narrow its walk: an allowlisted extension on the path or
    /// on its logical name, or a known bare log filename.
    /// </summary>
    public static bool IsLikelyLogFile(string path, IReadOnlyCollection<string> extensionAllowlist)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(extensionAllowlist);

        // The physical extension is checked first, so an allowlisted ".gz" matches without
        // peeling.
        if (ContainsExtension(extensionAllowlist, Path.GetExtension(path)))
            return true;

        var logical = GetLogicalPath(path);
        // A known name is a bare file (auth.log, dmesg), never a wrapper of something else, so no
        // recursion is needed to reach it.
        if (FormatDetector.KnownLogFileNames.Contains(Path.GetFileName(logical)))
            return true;
        return ContainsExtension(extensionAllowlist, Path.GetExtension(logical));
    }

    private static bool ContainsExtension(IReadOnlyCollection<string> allowlist, string ext)
    {
        if (ext.Length == 0)
            return false;
        foreach (var candidate in allowlist)
        {
            if (string.Equals(candidate, ext, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static bool IsAllAsciiDigits(string s, int start)
    {
        for (var i = start; i < s.Length; i++)
        {
            if (!char.IsAsciiDigit(s[i]))
                return false;
        }
        return true;
    }
}
