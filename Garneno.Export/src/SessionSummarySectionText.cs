using System.Globalization;
using System.Text.RegularExpressions;
using Garneno.Core.Analysis;
using Garneno.Core.Models;

namespace Garneno.Export;

/// <summary>
/// Pure text shaping for the Session Summary report surfaces — HTML, Markdown,
/// and DOCX all render through these helpers, so the count phrasing, the
/// staleness signal, the ref resolution, and the highlight label are decided in
/// one place. No IO, no UI — just projection of the validated
/// <see cref="Garneno.Core.Analysis.SessionDigest"/> and
/// <see cref="Garneno.Core.Analysis.SummaryHighlight"/> against the report's cards.
/// </summary>
internal static partial class SessionSummarySectionText
{
    /// <summary>
    /// Renderer-agnostic fallback sentence shown in place of any chip whose
    /// ref could not be projected onto a finding card — never a raw id.
    /// </summary>
    internal const string UnresolvableRef = "finding not included in this report";

    /// <summary>
    /// Small all-caps label shown above the LILA prose block.
    /// </summary>
    internal const string NarrativeLabel = "LILA's read";

    /// <summary>
    /// Attribution line rendered under the narrative. When a digest is also
    /// present, it adds the disclaimer that the two blocks are computed
    /// differently.
    /// </summary>
    /// <param name="hasDigest">True when the report also carries a deterministic digest.</param>
    public static string NarrativeAttribution(bool hasDigest)
        => hasDigest
            ? "Written by LILA, the Garneno AI assistant, from the findings in this session — unlike the session digest above, which is computed from the findings without AI."
            : "Written by LILA, the Garneno AI assistant, from the findings in this session.";

    /// <summary>
    /// One-line counts string under the "Session Digest" heading, e.g.
    /// <c>5 findings · 2 critical · 3 notice · 4 of 127 files · 3 cross-source
    /// · 1 blocker</c>. Counts only — no per-file breakdown.
    /// </summary>
    public static string DigestLine(SessionDigest digest)
    {
        var parts = new List<string>
        {
            Count(digest.TotalFindings, "finding", "findings")
        };
        // A severity entry is listed even when its count is zero; labels are never pluralised ("2
        // critical").
        foreach (var sc in digest.SeverityCounts)
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{sc.Count} {SeverityLabel(sc.Severity)}"));
        // The file noun follows TotalFiles rather than FilesWithFindings, e.g. "1 of 1 file" but
        // "0 of 2 files".
        parts.Add(string.Create(CultureInfo.InvariantCulture, $"{digest.FilesWithFindings} of {digest.TotalFiles} {(digest.TotalFiles == 1 ? "file" : "files")}"));
        parts.Add(string.Create(CultureInfo.InvariantCulture, $"{digest.CrossSourceFindings} cross-source"));
        // The blocker segment appears only when at least one blocker exists, whereas the
        // cross-source count is always shown.
        if (digest.Blockers.Count > 0)
            parts.Add(Count(digest.Blockers.Count, "blocker", "blockers"));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// One "Blockers" bullet per blocker, with a partial one marked rather
    /// than hidden — e.g.
    /// <c>IPv4 Detector — includes IPv6 Detector (partial)</c>.
    /// </summary>
    public static IReadOnlyList<string> BlockerLines(SessionDigest digest)
    {
        var lines = new List<string>();
        lines.AddRange(digest.Blockers.Select(b => b.Partial
            ? $"{b.DisplayName} — {b.Reason} (partial)"
            : $"{b.DisplayName} — {b.Reason}"));
        return lines.AsReadOnly();
    }

    /// <summary>
    /// The staleness signal — a neutral fact line, never a warning. Returns the
    /// one-finding singular form when exactly one finding post-dates the
    /// narrative.
    /// </summary>
    public static string StalenessLine(FindingsSummary summary, SessionDigest? digest)
    {
        var generatedAt = string.Create(CultureInfo.InvariantCulture, $"{summary.GeneratedAtUtc.UtcDateTime:yyyy-MM-dd HH:mm} UTC");
        // With no digest, or when the finding count is unchanged or lower, the line falls back to
        // the generic "changed" wording. Example: 9 findings now against 7 at generation gives "2
        // findings were added".
        var postDates = digest is null
            ? 0
            : digest.TotalFindings - summary.FindingsCountAtGeneration;
        return postDates <= 0
            ? $"Narrative generated at {generatedAt}; findings changed after this summary was generated."
            : $"Narrative generated at {generatedAt}; {Count(postDates, "finding was", "findings were")} added by later passes.";
    }

    /// <summary>
    /// One highlight's sentence-friendly text — <c>[Category · Scope] What — Why</c> —
    /// using the validated field <see cref="SummaryHighlight.WhyInteresting"/>.
    /// </summary>
    public static string HighlightText(SummaryHighlight highlight)
    {
        // An empty category drops only the category segment; the scope always appears.
        var meta = highlight.Category.Length > 0
            ? $"[{highlight.Category} · {ScopeDisplay(highlight)}]"
            : $"[{ScopeDisplay(highlight)}]";
        var why = highlight.WhyInteresting.Length > 0 ? $" — {highlight.WhyInteresting}" : string.Empty;
        return $"{meta} {highlight.What}{why}";
    }

    /// <summary>
    /// The highlight's scope, glossed for readers: multi-source is phrased as
    /// plural files in sentence text ("8 files", "multiple files"); unknown
    /// scopes are returned as-is.
    /// </summary>
    public static string ScopeDisplay(SummaryHighlight highlight) =>
        highlight.Scope switch
        {
            "one-source" => "one file",
            "multi-source" when highlight.FindingIds.Count > 1 => string.Create(CultureInfo.InvariantCulture, $"{highlight.FindingIds.Count} files"),
            "multi-source" => "multiple files",
            "cross-source" => "cross-source",
            "session" => "session",
            _ => highlight.Scope,
        };

    /// <summary>
    /// Projects a highlight's <c>FindingIds</c>, in order and without duplicates,
    /// onto the report's cards. Every resolved <see cref="SummaryCardRef"/> points
    /// at a card the report already renders; when any ref is dangling, one
    /// trailing ref with no card and an empty id is appended instead of a raw id.
    /// </summary>
    public static IReadOnlyList<SummaryCardRef> ResolveRefs(
        Garneno.Core.Models.SessionReport report,
        SummaryHighlight highlight)
    {
        var refs = new List<SummaryCardRef>();
        var anyUnresolved = false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in highlight.FindingIds)
        {
            // The first occurrence of an id fixes its position; later duplicates are ignored.
            if (!seen.Add(id)) continue;
            if (TryResolveCard(report, id, out var card, out var title))
                refs.Add(new SummaryCardRef(id, card, title));
            else
                anyUnresolved = true;
        }

        // At most one fallback ref is appended, however many ids failed to resolve. An empty id
        // and a null card mark it for rendering as UnresolvableRef.
        if (anyUnresolved)
            refs.Add(new SummaryCardRef(string.Empty, null, string.Empty));

        return refs;
    }

    /// <summary>
    /// Builds the anchor token table for the report's cross-reference surfaces:
    /// one unique slug per resolvable finding id referenced by the summary's
    /// highlights, so the summary chips and the report's findings agree.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildAnchorTokens(Garneno.Core.Models.SessionReport report)
    {
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        var summary = report.SessionSummary;
        if (summary is null) return tokens;
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var highlight in summary.Summary.Highlights)
        {
            foreach (var id in highlight.FindingIds)
            {
                // Ids shared by several highlights keep the slug from their first appearance.
                if (tokens.ContainsKey(id)) continue;
                // Unresolvable ids get no anchor, matching the refs that ResolveRefs drops.
                if (!TryResolveCard(report, id, out _, out _)) continue;
                var baseSlug = Sanitize(id);
                var slug = baseSlug;
                var suffix = 2;
                while (!used.Add(slug)) slug = string.Create(CultureInfo.InvariantCulture, $"{baseSlug}-{suffix++}");
                tokens[id] = slug;
            }
        }
        return tokens;
    }

    private static bool TryResolveCard(
        Garneno.Core.Models.SessionReport report,
        string findingId,
        out Garneno.Core.Models.FindingCard? card,
        out string sectionTitle)
    {
        // Resulting cards win when non-empty; otherwise check Initial and
        // Expanded lists.
        if (report.ResultingCards is { Count: > 0 } resulting)
        {
            // When the same id is in several lists, the lookup order decides which card and
            // section title win: resulting, then initial, then selected.
            var hit = resulting.FirstOrDefault(c => string.Equals(c.Id, findingId, StringComparison.Ordinal));
            if (hit is not null)
            {
                card = hit;
                sectionTitle = "Resulting Findings";
                return true;
            }
        }

        var initialPresent = report.InitialCards is { Count: > 0 };
        if (initialPresent)
        {
            var hit = report.InitialCards!.FirstOrDefault(c => string.Equals(c.Id, findingId, StringComparison.Ordinal));
            if (hit is not null)
            {
                card = hit;
                sectionTitle = "Initial Findings";
                return true;
            }
        }

        // SelectedCards is read without a null or empty check, so it must never be null.
        var expandedHit = report.SelectedCards.FirstOrDefault(c => string.Equals(c.Id, findingId, StringComparison.Ordinal));
        if (expandedHit is not null)
        {
            card = expandedHit;
            // When Initial was suppressed (empty), a resolved expanded-set card
            // renders under the "Initial Findings" heading rather than an
            // "Expanded Findings" heading that was never printed.
            sectionTitle = initialPresent ? "Expanded Findings" : "Initial Findings";
            return true;
        }

        card = null;
        sectionTitle = string.Empty;
        return false;
    }

    /// <summary>
    /// Only exactly 1 takes the singular form; 0 and negative values use the plural.
    /// </summary>
    static string Count(int count, string singular, string plural)
        => string.Create(CultureInfo.InvariantCulture, $"{count} {(count == 1 ? singular : plural)}");

    static string SeverityLabel(FindingSeverity severity) => severity switch
    {
        FindingSeverity.Critical => "critical",
        FindingSeverity.Warning => "warning",
        FindingSeverity.Notice => "notice",
        FindingSeverity.Info => "info",
        _ => severity.ToString(),
    };

    /// <summary>
    /// An HTML-id-safe slug of a finding id: lower case, each run of other characters one
    /// hyphen, no hyphen at either end; "finding" when nothing is left.
    /// </summary>
    private static string Sanitize(string id)
    {
        var slug = NonSlugRun().Replace(id.ToLowerInvariant(), "-").Trim('-');
        return slug.Length == 0 ? "finding" : slug;
    }

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NonSlugRun();
}
