using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// The synthesized cache layer. Serves validated synthesized playbooks by
/// exact normalized label only: the canonical key or a declared alias.
/// Any other label resolves to no match.
/// </summary>
public sealed class SynthesizedPlaybookLayer : IPlaybookLayer
{
    private readonly Dictionary<string, AnalysisPlaybook> _byKey;
    private readonly Dictionary<string, AnalysisPlaybook> _byNormalizedLabel;

    public SynthesizedPlaybookLayer(IEnumerable<AnalysisPlaybook> synthesizedPlaybooks)
    {
        ArgumentNullException.ThrowIfNull(synthesizedPlaybooks);
        _byKey = new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal);
        _byNormalizedLabel = new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal);
        foreach (var playbook in synthesizedPlaybooks)
        {
            // A later playbook with the same Key replaces the earlier one in both maps. Labels
            // only the earlier playbook registered still point to the earlier object.
            _byKey[playbook.Key] = playbook;
            // Exact-label only: the canonical key and each declared alias
            // are registered under their normalized form.
            Register(EmbeddedAnalysisPlaybookRegistry.Normalize(playbook.Key), playbook);
            foreach (var alias in playbook.Aliases)
            {
                Register(EmbeddedAnalysisPlaybookRegistry.Normalize(alias), playbook);
            }
        }
    }

    public PlaybookLayerKind Kind => PlaybookLayerKind.Synthesized;

    /// <summary>
    /// Confidence and threshold are ignored. This layer answers from the exact label alone.
    /// </summary>
    public PlaybookResolution Resolve(string normalizedLabel, double confidence, double confidenceThreshold)
    {
        ArgumentNullException.ThrowIfNull(normalizedLabel);
        var normalized = EmbeddedAnalysisPlaybookRegistry.Normalize(normalizedLabel);
        if (normalized.Length == 0)
        {
            return new PlaybookResolution(null, "synthesized: empty label");
        }

        // Normalize runs again here, even though the parameter name suggests normalized input.
        // Callers may pass a raw label and still get the same key the constructor registered.
        if (_byNormalizedLabel.TryGetValue(normalized, out var match))
        {
            return new PlaybookResolution(match, "synthesized: exact label match");
        }

        return new PlaybookResolution(null, "synthesized: no match");
    }

    /// <summary>Direct key lookup.</summary>
    public AnalysisPlaybook? GetByKey(string key)
    {
        // Key lookup is ordinal on the raw key, not normalized. It is case-sensitive, unlike
        // Resolve.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return _byKey.GetValueOrDefault(key);
    }

    private void Register(string normalizedLabel, AnalysisPlaybook playbook)
    {
        // Labels that normalize to empty are never registered, so the empty-label answer from
        // Resolve cannot be bypassed.
        if (normalizedLabel.Length == 0)
        {
            return;
        }

        // Last synthesized wins on a label collision.
        _byNormalizedLabel[normalizedLabel] = playbook;
    }
}

/// <summary>
/// Produced-content check for synthesized playbooks: a definition must
/// contain no real-looking public IPv4 address outside the documentation
/// ranges and no real-looking host name outside the reserved example
/// domains. This scans the definition's free-text fields only.
/// </summary>
internal static partial class SynthesizedPlaybookGuard
{
    // File-name final labels: a candidate ending in one of these is a file
    // name (core.dll, app.log), never judged as a host.
    private static readonly HashSet<string> ExemptFinalLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "sys", "dll", "exe", "ko", "dylib", "bin", "conf", "config", "ini", "dat",
        "log", "sql",
    };

    // File types that may trail a real host (host.example.net.txt): the
    // trailing run of file-extension and all-digit labels is crossed to
    // reach the host underneath.
    private static readonly HashSet<string> FileTypeFinalLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        // logs & events
        "txt", "out", "trc", "etl", "evtx", "evt", "blg", "jsonl", "ndjson",
        // packets & traces
        "pcap", "pcapng", "cap",
        // structured / config / data
        "pml", "json", "xml", "yml", "yaml", "toml", "cfg", "reg", "inf", "plist",
        "csv", "tsv", "db", "sqlite", "mdf", "ldf", "bak", "old", "orig", "sav",
        "swp", "tmp", "rpmsave", "rpmnew",
        // archives / binaries / dumps
        "gz", "tgz", "bz2", "xz", "zst", "tar", "7z", "rar",
        "dmp", "mdmp", "hdmp", "pdb", "wer", "vbk", "vib", "vrb", "vbm",
        // web / media / scripts (static-asset references)
        "php", "js", "css", "html", "htm", "ico", "png", "jpg", "jpeg", "gif", "svg",
        "ps1",
    };

    // Every file-extension label the guard may cross to reach a host.
    private static readonly HashSet<string> AllFileExtensionLabels
        = new([.. ExemptFinalLabels, .. FileTypeFinalLabels], StringComparer.OrdinalIgnoreCase);

    // Quartets preceded by a version cue ("v2.5.5.100", "build 2.5.5.137")
    // are build IDs, not network addresses. The cue must be a letter-only
    // token directly before the quartet, separators aside.
    private static readonly HashSet<string> VersionCues
        = new(StringComparer.OrdinalIgnoreCase) { "v", "ver", "version", "build",
            "rev", "revision", "release", "patch", "firmware" };

    // All-digit labels inside a file-extension tail are crossed with it.
    private static bool IsAllDigits(string label) =>
        label.Length > 0 && label.AsSpan().ContainsAnyExceptInRange('0', '9') == false;

    /// <summary>
    /// Every final label the guard treats as a file extension.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlySet<string> FileExtensionFinalLabels
        => AllFileExtensionLabels;

    [GeneratedRegex(@"(?<o1>\d{1,3})\.(?<o2>\d{1,3})\.(?<o3>\d{1,3})\.(?<o4>\d{1,3})",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex IPv4();

    // Host candidates: two or more dot-separated labels ending in an
    // alphabetic final label.
    [GeneratedRegex(@"(?<host>(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]{2,63})",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex Fqdn();

    /// <summary>
    /// True when the playbook's free-text fields contain no real
    /// secrets-shaped value. A non-clean playbook must be discarded,
    /// never cached.
    /// </summary>
    internal static bool IsClean(AnalysisPlaybook playbook, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(playbook);
        foreach (var text in EnumerateText(playbook))
        {
            if (!IsCleanText(text, out reason))
            {
                // The first offending field decides. reason describes only that field, and the
                // remaining fields are not scanned.
                return false;
            }
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// Single-field check of one free-text value.
    /// </summary>
    internal static bool IsCleanText(string text, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(text);
        // An empty field has nothing to scan and is clean.
        if (text.Length > 0)
        {
            foreach (Match m in IPv4().Matches(text))
            {
                if (!HasTokenBoundaries(text, m))
                {
                    // Embedded inside a longer token: not a standalone
                    // address.
                    continue;
                }
                if (IsVersionContext(text, m))
                {
                    continue;
                }
                if (IsRealPublicIPv4(m, out var ip))
                {
                    reason = $"real-looking public IPv4 outside RFC-5737 fiction ranges: '{ip}'";
                    return false;
                }
            }

            foreach (Match m in Fqdn().Matches(text))
            {
                // Stand-alone host candidates only.
                if (!HasWordBoundaries(text, m))
                {
                    continue;
                }
                var host = m.Groups["host"].Value;
                if (IsRealFqdn(host))
                {
                    reason = $"real-looking FQDN outside reserved example domains: '{host}'";
                    return false;
                }
            }
        }

        reason = null;
        return true;
    }

    // The IPv4 match must not be glued to a word character or a dot on
    // either side, so a quartet inside a longer dotted token is skipped.
    // A trailing dot not followed by a word character ends a sentence and
    // still counts as a boundary.
    private static bool HasTokenBoundaries(string field, Match m)
    {
        if (m.Index > 0 && IsWordOrDot(field[m.Index - 1]))
        {
            return false;
        }

        var end = m.Index + m.Length;
        if (end < field.Length && field[end] == '.')
        {
            return end + 1 >= field.Length || !IsWord(field[end + 1]);
        }

        return end >= field.Length || !IsWord(field[end]);
    }

    // A host candidate must not be glued to a word character on either side.
    private static bool HasWordBoundaries(string field, Match m)
    {
        if (m.Index > 0 && IsWord(field[m.Index - 1]))
        {
            return false;
        }

        var end = m.Index + m.Length;
        return end >= field.Length || !IsWord(field[end]);
    }

    private static bool IsWordOrDot(char c) => c == '.' || IsWord(c);

    private static bool IsWord(char c) => c == '_' || char.IsAsciiLetterOrDigit(c);

    /// <summary>
    /// The key, the severity-prior noise flag and the version are not yielded, so they are never
    /// scanned.
    /// </summary>
    private static IEnumerable<string> EnumerateText(AnalysisPlaybook playbook)
    {
        yield return playbook.DisplayName;
        yield return playbook.PromptAddendum;
        foreach (var alias in playbook.Aliases) yield return alias;
        foreach (var issue in playbook.KnownIssues) yield return issue;
        foreach (var hint in playbook.CorrelationHints) yield return hint;
        foreach (var followUp in playbook.SuggestedFollowUps) yield return followUp;
        foreach (var prior in playbook.SeverityPriors)
        {
            yield return prior.Pattern;
            yield return prior.Severity;
        }
    }

    private static bool IsRealPublicIPv4(Match m, out string offending)
    {
        offending = m.Value;
        if (!byte.TryParse(m.Groups["o1"].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var a)
            || !byte.TryParse(m.Groups["o2"].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var b)
            || !byte.TryParse(m.Groups["o3"].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var c)
            || !byte.TryParse(m.Groups["o4"].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            return false;
        }

        // RFC 5737 documentation ranges are safe; anything else that parses
        // as an address is treated as secrets-shaped. Plainly non-routable
        // prefixes are exempt too — letting the model emit 127.0.0.1 as an
        // example is noise, not a leak.
        if (IsDocumentationRange(a, b, c) || IsNonRoutable(a, b))
        {
            return false;
        }

        return true;
    }

    private static bool IsDocumentationRange(byte a, byte b, byte c) =>
        (a == 192 && b == 0 && c == 2) ||
        (a == 198 && b == 51 && c == 100) ||
        (a == 203 && b == 0 && c == 113);

    private static bool IsNonRoutable(byte a, byte b) => a switch
    {
        0 or 10 or 127 => true,
        169 => b == 254,                       // link-local
        172 => b is >= 16 and <= 31,           // RFC1918
        192 => b == 168,                        // RFC1918
        100 => b is >= 64 and <= 127,           // CGNAT
        _ when a >= 224 => true,                // multicast / reserved
        _ => false,
    };

    /// <summary>
    /// Judges a host candidate. File names are skipped; a trailing run of
    /// file-extension and all-digit labels behind a file type is crossed;
    /// the host is clean only when its last two remaining labels are a
    /// reserved example domain.
    /// </summary>
    private static bool IsRealFqdn(string host)
    {
        var labels = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length < 2)
        {
            return false;
        }

        if (ExemptFinalLabels.Contains(labels[^1]))
        {
            return false;
        }

        var end = labels.Length;
        if (FileTypeFinalLabels.Contains(labels[^1]))
        {
            // Walk left over every trailing extension or all-digit label, not only file types:
            // "host.example.net.log.1.txt" drops "txt", "1" and "log" and lands on "example.net".
            // The walk can start only when the final label is a file type, because an exempt final
            // label has already returned.
            while (end > 0 && (AllFileExtensionLabels.Contains(labels[end - 1]) || IsAllDigits(labels[end - 1])))
            {
                end--;
            }

            // Fewer than two labels left means the whole candidate was extensions and digits, such
            // as "data.tar.gz", so it is a file name and no host is judged.
            if (end < 2)
            {
                return false;
            }
        }

        // Only the last two remaining labels are compared, so "a.b.example.com" counts as
        // example.com. A public suffix such as "co.uk" is not taken into account.
        var registrable = string.Create(CultureInfo.InvariantCulture, $"{labels[end - 2]}.{labels[end - 1]}").ToLowerInvariant();
        var isExample = registrable is "example.com" or "example.org" or "example.net";
        return !isExample;
    }

    private static bool IsVersionContext(string field, Match m)
    {
        // A 'v'/'V' directly before the quartet is a cue only when it starts
        // its own token (string start or a non-word, non-dot left neighbour).
        var i = m.Index - 1;
        if (i >= 0 && (field[i] == 'v' || field[i] == 'V') && (i == 0 || !IsWordOrDot(field[i - 1])))
        {
            return true;
        }

        // Otherwise walk left across the separators and accept only a
        // letter-only token that is a known version cue.
        while (i >= 0 && field[i] is ' ' or '\t' or '-' or '_' or '/' or ':')
        {
            i--;
        }

        if (i < 0)
        {
            return false;
        }

        var tokenEnd = i + 1;
        while (i >= 0 && char.IsAsciiLetter(field[i]))
        {
            i--;
        }

        var tokenStart = i + 1;

        return tokenEnd > tokenStart
            && VersionCues.Contains(field[tokenStart..tokenEnd]);
    }
}

/// <summary>
/// Deterministic markdown artifact for a synthesized playbook: invariant
/// formatting and front matter carrying the synthesis provenance.
/// </summary>
internal static class SynthesizedPlaybookMarkdownRenderer
{
    public static string Render(SynthesizedPlaybookEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A negative entry has no playbook and produces no artifact. The caller must skip it
        // instead of calling Render.
        var playbook = entry.Playbook
            ?? throw new ArgumentException("Only a positive entry (with a playbook) renders an artifact.", nameof(entry));

        var sb = new StringBuilder(2048);
        sb.AppendLine("---");
        AppendFrontMatter(sb, "key", playbook.Key);
        AppendFrontMatter(sb, "detectorLabel", entry.DetectorLabel);
        AppendFrontMatter(sb, "cacheKey", entry.CacheKey);
        // The round-trip "O" format keeps the timestamp culture-independent, so the same entry
        // always renders the same text.
        AppendFrontMatter(sb, "synthesizedUtc", entry.SynthesizedUtc.ToString("O", CultureInfo.InvariantCulture));
        AppendFrontMatter(sb, "model", entry.SynthesisModelId);
        // The provenance fields appear only when provenance exists, so the set of front-matter
        // keys varies between artifacts.
        if (entry.Provenance is { } provenance)
        {
            AppendFrontMatter(sb, "trigger", provenance.Trigger);
            AppendFrontMatter(sb, "durationMs", provenance.DurationMs.ToString("F1", CultureInfo.InvariantCulture));
            AppendFrontMatter(sb, "inputTokens", provenance.InputTokens.ToString(CultureInfo.InvariantCulture));
            AppendFrontMatter(sb, "outputTokens", provenance.OutputTokens.ToString(CultureInfo.InvariantCulture));
            AppendFrontMatter(sb, "cachedInputTokens", provenance.CachedInputTokens.ToString(CultureInfo.InvariantCulture));
            AppendFrontMatter(sb, "promptChars", provenance.PromptChars.ToString(CultureInfo.InvariantCulture));
            AppendFrontMatter(sb, "templateCount", provenance.TemplateCount.ToString(CultureInfo.InvariantCulture));
            AppendFrontMatter(sb, "exampleLineCount", provenance.ExampleLineCount.ToString(CultureInfo.InvariantCulture));
            if (provenance.CatalogUpdatedUtc is { } catalogUpdated)
            {
                AppendFrontMatter(sb, "catalogDate", catalogUpdated.ToString("O", CultureInfo.InvariantCulture));
            }
        }
        AppendFrontMatter(sb, "playbookVersion", playbook.Version.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("---");
        sb.AppendLine();
        sb.Append("# ").AppendLine(playbook.DisplayName);
        sb.AppendLine();
        sb.AppendLine("Auto-derived analysis playbook (synthesized once, cached for re-use). Tokens are the recorded cost unit; dollar estimates are computed at export time from the model catalog so they never go stale here.");
        if (playbook.Aliases.Count > 0)
        {
            AppendListSection(sb, "Aliases", playbook.Aliases);
        }

        sb.AppendLine();
        sb.AppendLine("## Analysis guidance");
        sb.AppendLine();
        // The addendum is written verbatim, so any markdown it contains renders as markdown.
        sb.AppendLine(playbook.PromptAddendum);
        if (playbook.KnownIssues.Count > 0)
        {
            AppendListSection(sb, "Known issues", playbook.KnownIssues);
        }

        if (playbook.CorrelationHints.Count > 0)
        {
            AppendListSection(sb, "Correlation hints", playbook.CorrelationHints);
        }

        if (playbook.SeverityPriors.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Severity priors");
            sb.AppendLine();
            sb.AppendLine("| Pattern | Severity | Noise |");
            sb.AppendLine("|---|---|---|");
            foreach (var prior in playbook.SeverityPriors)
            {
                sb.Append("| ").Append(EscapeTableCell(prior.Pattern))
                    .Append(" | ").Append(EscapeTableCell(prior.Severity))
                    .Append(" | ").Append(prior.SuppressAsNoise ? "suppress" : "keep").AppendLine(" |");
            }
        }

        if (playbook.SuggestedFollowUps.Count > 0)
        {
            AppendListSection(sb, "Suggested follow-ups", playbook.SuggestedFollowUps);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Only double quotes are escaped. Backslashes and newlines in the value are written as they
    /// are.
    /// </summary>
    private static void AppendFrontMatter(StringBuilder sb, string key, string value) =>
        sb.Append(key).Append(": \"").Append(value.Replace("\"", "\\\"", StringComparison.Ordinal)).AppendLine("\"");

    private static void AppendListSection(StringBuilder sb, string heading, IReadOnlyList<string> items)
    {
        sb.AppendLine();
        sb.Append("## ").AppendLine(heading);
        sb.AppendLine();
        foreach (var item in items)
        {
            sb.Append("- ").AppendLine(item);
        }
    }

    /// <summary>
    /// The pipe is escaped so that a pattern containing '|' does not split the table row into extra
    /// columns.
    /// </summary>
    private static string EscapeTableCell(string value) =>
        value.Replace("|", "\\|", StringComparison.Ordinal);
}
