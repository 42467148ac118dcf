/*
 * Renders a SessionReport as one Markdown document, using a single StringBuilder and a fixed
 * section order. Most sections appear only when the report holds data for them, but the title
 * block and the closing footer are always written. Render is pure string building and is also
 * called by the zip bundle exporter. ExportAsync encodes the result as UTF-8, writes it, and
 * flushes it without closing the stream. Citation links in the findings sections point to anchors
 * emitted in the Evidence Appendix, so both places must build the anchor text the same way.
 */
using System.Globalization;
using System.Text;
using Garneno.Core.Models;

namespace Garneno.Export;

/// <summary>
/// Exports a <see cref="SessionReport"/> to Markdown format.
/// </summary>
public sealed class MarkdownExporter : IExporter
{
    public string FormatToken => "markdown";
    public string FileExtension => ".md";

    public async Task ExportAsync(
        SessionReport report,
        Stream destination,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(destination);

        var md = Render(report);
        // GetBytes adds no byte order mark, unlike the entries the bundle exporter writes through
        // a StreamWriter.
        var bytes = Encoding.UTF8.GetBytes(md);
        await destination.WriteAsync(bytes, ct).ConfigureAwait(false);
        await destination.FlushAsync(ct).ConfigureAwait(false);
    }

    internal static string Render(SessionReport report)
    {
        var sb = new StringBuilder();
        // The header lines below end in two spaces, which is a Markdown hard line break, so each
        // one renders on its own line instead of merging into a paragraph.
        sb.AppendLine($"# {ReportSectionText.EffectiveTitle(report)}");
        sb.AppendLine();
        sb.AppendLine($"**Generated:** {GenerationStamp.Format(report.GeneratedAt)}  ");
        sb.AppendLine($"**Session:** {report.SessionId}  ");
        sb.AppendLine($"**Template:** {report.Template}  ");
        // The prepared-by and prepared-for lines are written only when their helper returns a
        // non-empty string.
        var preparedBy = ReportSectionText.PreparedBy(report.Identity);
        if (preparedBy.Length > 0)
        {
            sb.AppendLine($"**Prepared by:** {preparedBy}  ");
        }

        var preparedFor = ReportSectionText.PreparedFor(report.Engagement);
        if (preparedFor.Length > 0)
        {
            sb.AppendLine($"**Prepared for:** {preparedFor}  ");
        }

        sb.AppendLine();

        if (!string.IsNullOrWhiteSpace(report.ExecutiveSummary))
        {
            sb.AppendLine("## Executive Summary");
            sb.AppendLine();
            sb.AppendLine(report.ExecutiveSummary);
            sb.AppendLine();
        }

        AppendSessionSummary(sb, report);
        AppendAlignment(sb, report);

        if (report.ResultingCards is { Count: > 0 })
        {
            AppendFindingsSection(sb, report, "Resulting Findings", report.ResultingCards);
        }

        // The heading for the selected cards depends on whether initial cards exist. With two
        // initial cards they become "Expanded Findings". With InitialCards null or empty they take
        // the "Initial Findings" heading themselves.
        var hasInitialCards = report.InitialCards is { Count: > 0 };
        if (hasInitialCards)
        {
            AppendFindingsSection(sb, report, "Initial Findings", report.InitialCards!);
        }

        if (report.SelectedCards.Count > 0)
        {
            var heading = hasInitialCards ? "Expanded Findings" : "Initial Findings";
            AppendFindingsSection(sb, report, heading, report.SelectedCards);
        }

        if (report.Issues.Count > 0)
        {
            sb.AppendLine("## Issues");
            sb.AppendLine();
            sb.AppendLine("| # | Title | When (UTC) | Source |");
            sb.AppendLine("|---|---|---|---|");
            // Rows are numbered from 1 in report order, and the post-increment in the row text
            // advances the counter.
            var i = 1;
            foreach (var issue in report.Issues)
            {
                // Looks up the source by id to get its display name. If no source matches, the id
                // itself is shown in hyphenated form.
                var source = report.Sources.FirstOrDefault(s => s.Id == issue.Source.SourceId)?.DisplayName
                             ?? issue.Source.SourceId.ToString("D");
                // The invariant culture keeps the timestamp digits and separators the same
                // whatever the machine's locale is.
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"| {i++} | {issue.Title} | {issue.WhenUtc:yyyy-MM-dd HH:mm:ss} | {source}:L{issue.Source.LineNumber} |"));
            }

            sb.AppendLine();
            sb.AppendLine("## Evidence Appendix");
            sb.AppendLine();
            foreach (var issue in report.Issues)
            {
                var source = report.Sources.FirstOrDefault(s => s.Id == issue.Source.SourceId)?.DisplayName
                             ?? issue.Source.SourceId.ToString("D");
                // This text must match the anchor built for citations in AppendFindingsSection:
                // the source id in N form (32 hex digits, no hyphens), a hyphen, then the line
                // number.
                var anchor = string.Create(CultureInfo.InvariantCulture, $"evidence-{issue.Source.SourceId:N}-{issue.Source.LineNumber}");
                sb.AppendLine($"<a id=\"{anchor}\"></a>");
                sb.AppendLine();
                sb.AppendLine($"#### {issue.Title}");
                sb.AppendLine();
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"**Source:** {source}, line {issue.Source.LineNumber}  "));
                sb.AppendLine($"**When:** {issue.WhenDisplay}  ");
                sb.AppendLine();
                sb.AppendLine("**Raw excerpt:**");
                sb.AppendLine();
                var fence = FenceFor(issue.RawExcerpt);
                sb.AppendLine(fence);
                // The excerpt is placed verbatim inside a fence that is longer than any run of
                // backticks in the excerpt, so the excerpt cannot end the block early.
                sb.AppendLine(issue.RawExcerpt);
                sb.AppendLine(fence);
                sb.AppendLine();
                sb.AppendLine($"**Interpretation:** {issue.Interpretation}");
                sb.AppendLine();
            }
        }

        AppendAnalysisWarnings(sb, report);

        if (report.Sources.Count > 0)
        {
            sb.AppendLine("## Sources Analyzed");
            sb.AppendLine();
            foreach (var source in report.Sources)
            {
                // The time is shown only when both ends of the range are known. The end shows only
                // hours and minutes, without its date.
                var time = source.TimeRangeStartUtc is not null && source.TimeRangeEndUtc is not null
                    ? string.Create(
                        CultureInfo.InvariantCulture,
                        $" | {source.TimeRangeStartUtc:yyyy-MM-dd HH:mm} – {source.TimeRangeEndUtc:HH:mm} UTC")
                    : string.Empty;
                // The N0 format with the invariant culture groups thousands with commas, so a
                // LineCount of 12345 prints as "12,345".
                sb.AppendLine($"- **{source.DisplayName}** ({source.Format}, {source.LineCount.ToString("N0", CultureInfo.InvariantCulture)} lines{time})");
            }

            sb.AppendLine();
        }

        AppendAnalysisLens(sb, report);
        AppendUsage(sb, report);
        AppendChatTranscript(sb, report);
        AppendActivityLog(sb, report);

        if (report.MaskingSummary.Count > 0)
        {
            sb.AppendLine("---");
            sb.AppendLine();
            // The masking summary is joined into one italic sentence, for example "*Masking
            // applied: a, b.*".
            sb.Append("*Masking applied: ").AppendJoin(", ", report.MaskingSummary).AppendLine(".*");
            sb.AppendLine();
        }

        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("*Generated by [Garneno](https://www.vendor.example) — © Example Vendor Ltd*");

        return sb.ToString();
    }

    private static void AppendFindingsSection(
        StringBuilder sb,
        SessionReport report,
        string heading,
        IReadOnlyList<FindingCard> cards)
    {
        sb.AppendLine($"## {heading}");
        sb.AppendLine();

        // Cards are rendered in the order returned by FindingCardOrdering.Order, not in the order
        // of the list passed in.
        foreach (var card in FindingCardOrdering.Order(cards))
        {
            sb.AppendLine($"### {card.Icon} {card.Title}");
            sb.AppendLine();
            sb.AppendLine(card.MarkdownBody);
            sb.AppendLine();

            if (card.Citations.Count > 0)
            {
                sb.AppendLine("**Citations:**");
                foreach (var cite in card.Citations)
                {
                    // A citation whose source id matches no source falls back to the id in
                    // hyphenated form as its link text.
                    var source = report.Sources.FirstOrDefault(s => s.Id == cite.SourceId)?.DisplayName
                                 ?? cite.SourceId.ToString("D");
                    var anchor = string.Create(CultureInfo.InvariantCulture, $"evidence-{cite.SourceId:N}-{cite.LineNumber}");
                    // Produces a bullet such as "[name:L42](#evidence-…-42)" that jumps to the
                    // matching anchor in the Evidence Appendix.
                    sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"- [{source}:L{cite.LineNumber}](#{anchor})"));
                }

                sb.AppendLine();
            }
        }
    }

    private static void AppendSessionSummary(StringBuilder sb, SessionReport report)
    {
        // The section is skipped only when both the digest and the summary are missing. Either one
        // alone is enough to emit the heading.
        if (report.Digest is null && report.SessionSummary is null)
        {
            return;
        }

        sb.AppendLine("## Session Summary");
        sb.AppendLine();

        if (report.Digest is { } digest)
        {
            sb.AppendLine($"**Session digest:** {SessionSummarySectionText.DigestLine(digest)}");
            sb.AppendLine();

            // The blockers list is written only when the digest yields at least one blocker line.
            var blockers = SessionSummarySectionText.BlockerLines(digest);
            if (blockers.Count > 0)
            {
                sb.AppendLine("**Analysis blockers:**");
                sb.AppendLine();
                foreach (var blocker in blockers)
                {
                    sb.AppendLine($"- {blocker}");
                }
                sb.AppendLine();
            }
        }

        if (report.SessionSummary is not { } summary)
        {
            return;
        }

        // The attribution block appears only when there is narrative or highlights to attribute.
        // Its wording changes depending on whether a digest is present.
        if (summary.Summary.NarrativeParagraphs.Count > 0 || summary.Summary.Highlights.Count > 0)
        {
            sb.AppendLine("**LILA's read**");
            sb.AppendLine();
            sb.AppendLine($"*{SessionSummarySectionText.NarrativeAttribution(report.Digest is not null)}*");
            sb.AppendLine();
        }

        foreach (var paragraph in summary.Summary.NarrativeParagraphs)
        {
            sb.AppendLine(paragraph);
            sb.AppendLine();
        }

        // The staleness note is added only when the summary is flagged Stale, and it is built from
        // both the summary and the digest.
        if (summary.Stale)
        {
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"*{SessionSummarySectionText.StalenessLine(summary.Summary, report.Digest)}*"));
            sb.AppendLine();
        }

        if (summary.Summary.CoverageNote is { } coverageNote)
        {
            sb.AppendLine($"*{coverageNote}*");
            sb.AppendLine();
        }

        if (summary.Summary.Highlights.Count > 0)
        {
            sb.AppendLine("**Highlights:**");
            sb.AppendLine();
            foreach (var highlight in summary.Summary.Highlights)
            {
                sb.Append($"- {SessionSummarySectionText.HighlightText(highlight)}");
                // Each resolved reference becomes "see Section — Title", or a placeholder when its
                // card is null. The references are joined with "; " in parentheses on the same
                // bullet, for example " (see A — B; finding not included in this report)".
                var refs = SessionSummarySectionText.ResolveRefs(report, highlight);
                if (refs.Count > 0)
                {
                    sb.Append(" (")
                        .AppendJoin("; ", refs.Select(r => r.Card switch
                        {
                            not null => string.Create(
                                CultureInfo.InvariantCulture,
                                $"see {r.SectionTitle} — {r.Card.Title}"),
                            _ => "finding not included in this report",
                        }))
                        .Append(')');
                }
                // Ends the bullet line. Append was used above so the references could stay on the
                // same line as the highlight text.
                sb.AppendLine();
            }

            sb.AppendLine();
        }
    }

    /// <summary>
    /// Writes the objective and verdict section.
    /// </summary>
    private static void AppendAlignment(StringBuilder sb, SessionReport report)
    {
        if (report.Alignment is not { } alignment)
        {
            return;
        }

        // The section appears only when the report has an alignment. It shows the icon and
        // headline in bold, followed by the statement as its own paragraph.
        sb.AppendLine("## Objective & Verdict");
        sb.AppendLine();
        sb.AppendLine($"**{alignment.Icon} {alignment.Headline}**");
        sb.AppendLine();
        sb.AppendLine(alignment.Statement);
        sb.AppendLine();
    }

    private static void AppendAnalysisWarnings(StringBuilder sb, SessionReport report)
    {
        if (report.AnalysisWarnings.Count == 0)
        {
            return;
        }

        sb.AppendLine("## Issues during analysis");
        sb.AppendLine();
        // Each warning is written verbatim as a bullet, with no escaping.
        foreach (var warning in report.AnalysisWarnings)
        {
            sb.AppendLine($"- {warning}");
        }

        sb.AppendLine();
    }

    private static void AppendUsage(StringBuilder sb, SessionReport report)
    {
        if (report.Usage is not { } usage)
        {
            return;
        }

        sb.AppendLine("## Token Usage");
        sb.AppendLine();
        // Usage rows and cost rows form one bullet list. The cost note follows in italics after a
        // blank line, and only when it is non-empty.
        foreach (var (label, value) in ReportSectionText.UsageRows(usage))
        {
            sb.AppendLine($"- **{label}:** {value}");
        }

        foreach (var (label, value) in ReportSectionText.CostRows(usage))
        {
            sb.AppendLine($"- **{label}:** {value}");
        }

        if (ReportSectionText.CostNote(usage) is { Length: > 0 } note)
        {
            sb.AppendLine();
            sb.AppendLine($"*{note}*");
        }

        sb.AppendLine();
    }

    private static void AppendAnalysisLens(StringBuilder sb, SessionReport report)
    {
        if (report.Provenance is not { } provenance)
        {
            return;
        }

        sb.AppendLine("## Analysis Lens");
        sb.AppendLine();
        sb.AppendLine(AnalysisLensText.Headline(provenance));
        sb.AppendLine();

        // The contributing playbooks and the chain lines are each written only when their helper
        // returns a non-empty string.
        if (AnalysisLensText.ContributingList(provenance) is { Length: > 0 } contributing)
        {
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"Contributing playbooks: {contributing}."));
            sb.AppendLine();
        }

        if (AnalysisLensText.ChainLine(provenance) is { Length: > 0 } chain)
        {
            sb.AppendLine(chain);
            sb.AppendLine();
        }
    }

    private static void AppendChatTranscript(StringBuilder sb, SessionReport report)
    {
        if (report.ChatTranscript.Count == 0)
        {
            return;
        }

        sb.AppendLine("## Appendix: Conversation");
        sb.AppendLine();

        foreach (var entry in report.ChatTranscript)
        {
            // Assistant notes are written inline with an italic prefix and no heading or
            // timestamp. Every other entry gets a heading with its role and UTC time.
            if (entry.Kind == ChatTranscriptKind.AssistantNote)
            {
                sb.AppendLine($"_note —_ {entry.Content}");
                sb.AppendLine();
                continue;
            }

            sb.AppendLine($"### {EscapeRole(entry.Role)} — {entry.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC");
            sb.AppendLine();
            sb.AppendLine(entry.Content);
            sb.AppendLine();
        }
    }

    private static void AppendActivityLog(StringBuilder sb, SessionReport report)
    {
        if (report.AuditEntries.Count == 0)
        {
            return;
        }

        sb.AppendLine("## Appendix: Activity Log")
            .AppendLine();
        // The entry count is written before the optional note. The note is rendered as a
        // blockquote.
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{report.AuditEntries.Count} entries captured this session."));
        if (!string.IsNullOrWhiteSpace(report.AuditTrailNote))
        {
            sb.AppendLine()
                .AppendLine(string.Create(CultureInfo.InvariantCulture, $"> {report.AuditTrailNote}"));
        }

        sb.AppendLine()
            .AppendLine("| UTC time | Category | Action | Subject | Details |")
            .AppendLine("|---|---|---|---|---|");
        foreach (var e in report.AuditEntries)
        {
            // Only the UTC time of day is shown, down to milliseconds, and the date is dropped.
            var ts = e.TimestampUtc.UtcDateTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // The details cell is empty when the payload is null or empty. Otherwise it holds
            // key=value pairs joined with commas, with each value passed through EscapePipe.
            var details = e.Payload is null || e.Payload.Count == 0
                ? string.Empty
                : string.Join(", ", e.Payload.Select(kv => string.Create(CultureInfo.InvariantCulture, $"{kv.Key}={EscapePipe(kv.Value)}")));
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"| {ts} | {e.Category} | {e.Action} | {EscapePipe(e.Subject)} | {details} |"));
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Upper-cases only the first character, so "assistant" becomes "Assistant". A null or empty
    /// role becomes "(unknown)".
    /// </summary>
    private static string EscapeRole(string role)
        => string.IsNullOrEmpty(role) ? "(unknown)" : char.ToUpperInvariant(role[0]) + role[1..];

    /// <summary>
    /// Backslash-escapes pipes so a value cannot open an extra table column, for example "a|b"
    /// becomes "a\|b".
    /// </summary>
    private static string EscapePipe(string s) => s.Replace("|", "\\|", StringComparison.Ordinal);

    /// <summary>
    /// Finds the longest run of consecutive backticks and returns a fence one longer, never shorter
    /// than three. For an excerpt containing "```" the fence is four backticks. For null or
    /// backtick-free text it is three.
    /// </summary>
    private static string FenceFor(string? text)
    {
        var longest = 0;
        var run = 0;
        foreach (var c in text ?? string.Empty)
        {
            // Any character other than a backtick resets the run, so only consecutive backticks
            // count toward the longest run.
            run = c == '`' ? run + 1 : 0;
            longest = Math.Max(longest, run);
        }

        return new string('`', Math.Max(3, longest + 1));
    }
}
