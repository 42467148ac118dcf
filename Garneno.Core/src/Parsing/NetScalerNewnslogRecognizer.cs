using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Garneno.Core.Parsing;

/// <summary>
/// Qualifies a NetScaler <c>newnslog</c> performance-history file by its file name alone,
/// through up to two capture or compression wrapper extensions — <c>.cap</c>, <c>.gz</c>,
/// <c>.zst</c>, <c>.bz2</c>, <c>.pcap</c>, <c>.pcapng</c>. Archive containers (<c>.tar</c>,
/// <c>.tgz</c>) are not peeled.
/// </summary>
public static partial class NetScalerNewnslogRecognizer
{
    // Wrappers peeled before matching; archive containers such as `.tar`/`.tgz` are not.
    private static readonly HashSet<string> WrapperExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cap", ".pcap", ".pcapng", ".gz", ".bz2", ".zst",
    };

    /// <summary>
    /// Both separators are searched directly, so a Windows path is split the same way on any
    /// platform.
    /// </summary>
    private static readonly char[] SeparatorChars = ['/', '\\'];

    /// <summary>
    /// True when the path's final component is a performance-history name, either as it stands
    /// or after up to two wrapper extensions are peeled.
    /// </summary>
    public static bool IsPerformanceHistoryPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var separator = path.LastIndexOfAny(SeparatorChars);
        var name = separator >= 0 ? path[(separator + 1)..] : path;

        // Only two wrapper layers are tried, so capture.cap.gz.zst around a history name returns
        // false.
        for (var layer = 0; layer < 2; layer++)
        {
            if (PerformanceHistoryFileNameRegex().IsMatch(name))
                return true;
            var extension = Path.GetExtension(name);
            // Anything other than a listed wrapper, including .tar or .tgz, ends the search as a
            // non-match.
            if (extension.Length == 0 || !WrapperExtensions.Contains(extension))
                return false;
            name = name[..^extension.Length];
        }
        // The check after the second peel; the loop itself returns only from the first two names.
        return PerformanceHistoryFileNameRegex().IsMatch(name);
    }

    /// <summary>
    /// A <c>newnslog</c> file name ending in <c>.ppe.</c> and digits, in any letter case.
    /// </summary>
    [GeneratedRegex(
        @"^newnslog.*\.ppe\.\d+$",
        RegexOptions.CultureInvariant
            | RegexOptions.IgnoreCase
            | RegexOptions.ExplicitCapture
            | RegexOptions.NonBacktracking)]
    private static partial Regex PerformanceHistoryFileNameRegex();
}
