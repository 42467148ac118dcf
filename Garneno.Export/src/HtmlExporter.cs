/*
 * Turns a session report into one self-contained HTML page and writes it to a caller-supplied
 * stream as UTF-8. ExportAsync calls the static Render method, which builds the header and then
 * calls the section helpers in a fixed order on a single StringBuilder. Most helpers return early
 * and write nothing when their data is absent or empty. Plain text goes through H before it enters
 * markup, while markdown fields go through MarkdownHtmlRenderer. Evidence anchors built from a
 * source id and line number link the Issues table and card citations to the Evidence Appendix. A
 * shared anchor map and a set of already-anchored card ids connect Session Summary highlight links
 * to finding headings.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Garneno.Core.Audit;
using Garneno.Core.Models;

namespace Garneno.Export;

/// <summary>
/// Renders a <see cref="SessionReport"/> as self-contained HTML: single file, no external CSS/JS.
/// Sections run top-down from the Executive Summary through findings, issues, evidence, sources,
/// timeline, analysis lens, usage and the appendices, closed by the Garneno footer.
/// </summary>
public sealed class HtmlExporter(IChartRenderer? chartRenderer = null) : IExporter
{
    /// <summary>
    /// Optional. When it is null, the timeline section and all inline card charts are left out, and
    /// every other section renders unchanged.
    /// </summary>
    private readonly IChartRenderer? _chartRenderer = chartRenderer;

    public string FormatToken => "html";

    public string FileExtension => ".html";

    /// <summary>
    /// The whole page is built in memory before any byte is written, so an exception during
    /// rendering leaves the destination untouched. The stream is flushed but not closed or
    /// disposed, so the caller keeps ownership of it.
    /// </summary>
    public async Task ExportAsync(SessionReport report, Stream destination, CancellationToken ct = default)
    {
        // A null report or destination throws ArgumentNullException before any rendering work
        // starts.
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(destination);

        // Encoding.UTF8.GetBytes emits no byte order mark, so the meta charset tag written in the
        // head is what declares the encoding to a browser.
        var bytes = Encoding.UTF8.GetBytes(Render(report, _chartRenderer));
        // The token is only checked by the write and the flush. Rendering itself cannot be
        // cancelled once it has started.
        await destination.WriteAsync(bytes, ct).ConfigureAwait(false);
        await destination.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Renders the full page.</summary>
    internal static string Render(SessionReport report, IChartRenderer? chartRenderer = null)
    {
        // One builder collects the whole document. Every section helper below appends to it in
        // call order, so the order of calls here is the order of sections on the page.
        var sb = new StringBuilder();
        // With no usable title the date is formatted with the invariant culture, so the tab title
        // reads the same on every machine, e.g. "Garneno Report — 2024-03-05".
        var title = string.IsNullOrWhiteSpace(report.Title)
            ? string.Create(CultureInfo.InvariantCulture, $"<title>Garneno Report — {report.GeneratedAt:yyyy-MM-dd}</title>")
            : $"<title>{H(report.Title)}</title>";

        // The head holds only the inline stylesheet from Css(), so the page loads no external
        // resources. The h1 uses EffectiveTitle while the tab title uses report.Title directly, so
        // the two can differ when the title is blank.
        sb.AppendLine("<!DOCTYPE html>")
          .AppendLine("<html lang=\"en\">")
          .AppendLine("<head>")
          .AppendLine("<meta charset=\"utf-8\">")
          .AppendLine("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">")
          .AppendLine(title)
          .AppendLine(Css())
          .AppendLine("</head>")
          .AppendLine("<body>")
          .AppendLine("<header>")
          .AppendLine($"<h1>{H(ReportSectionText.EffectiveTitle(report))}</h1>");

        // The interpolation uses the invariant culture. The session id uses its default ToString
        // form, and formatting of the generation time is left to GenerationStamp.
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"<p class=\"meta\">Generated: {H(GenerationStamp.Format(report.GeneratedAt))} &mdash; Session: {H(report.SessionId.ToString())} &mdash; Template: {H(report.Template)}</p>"));
        // The helper signals "nothing to show" with an empty string, so the Prepared by paragraph
        // is written only for non-empty text. The Prepared for line below follows the same rule.
        var preparedBy = ReportSectionText.PreparedBy(report.Identity);
        if (preparedBy.Length > 0)
        {
            sb.AppendLine($"<p class=\"meta\">Prepared by: {H(preparedBy)}</p>");
        }

        var preparedFor = ReportSectionText.PreparedFor(report.Engagement);
        if (preparedFor.Length > 0)
        {
            sb.AppendLine($"<p class=\"meta\">Prepared for: {H(preparedFor)}</p>");
        }

        sb.AppendLine("</header>");

        // A summary that is null, empty or only whitespace leaves out the whole section. The
        // summary text is rendered as markdown blocks and appended without an extra line break.
        if (!string.IsNullOrWhiteSpace(report.ExecutiveSummary))
        {
            sb.AppendLine("<section id=\"executive-summary\">")
              .AppendLine($"<h2>{H("Executive Summary")}</h2>")
              .Append(MarkdownHtmlRenderer.RenderBlocks(report.ExecutiveSummary))
              .AppendLine("</section>");
        }

        // Anchor map for the session-summary highlight links; the cards seen so far keep
        // their first anchor against duplicate rescan card ids.
        var anchorTokens = SessionSummarySectionText.BuildAnchorTokens(report);
        // Ordinal comparison treats card ids that differ only by letter case as distinct. The set
        // is shared by all three findings sections, so a card that appears in more than one
        // section gets an id attribute only once.
        var anchoredCardIds = new HashSet<string>(StringComparer.Ordinal);

        // Session Summary (embedded pass).
        AppendSessionSummary(sb, report, anchorTokens);

        // Objective & Verdict.
        AppendAlignment(sb, report);

        // Resulting findings first, then the initial ones beneath.
        if (report.ResultingCards?.Count > 0)
        {
            // The resulting and initial sections pass a null chart renderer, so inline card charts
            // only ever appear in the selected-findings section. The null-conditional `?.Count >
            // 0` is false when the list is null, which skips the section.
            AppendFindingsSection(
                sb,
                report,
                "resulting-findings",
                "Resulting Findings",
                report.ResultingCards,
                chartRenderer: null,
                anchorTokens,
                anchoredCardIds);
        }

        // This flag also picks the heading of the selected-cards section below. With initial cards
        // present, the selected cards are labelled "Expanded Findings"; without them, the selected
        // cards themselves take the "Initial Findings" heading.
        var hasInitialSection = report.InitialCards?.Count > 0;
        if (hasInitialSection)
        {
            AppendFindingsSection(
                sb,
                report,
                "initial-findings",
                "Initial Findings",
                report.InitialCards!,
                chartRenderer: null,
                anchorTokens,
                anchoredCardIds);
        }

        // SelectedCards is read without a null check here, unlike ResultingCards and InitialCards
        // above. The section id stays "findings" whichever heading is chosen.
        if (report.SelectedCards.Count > 0)
        {
            AppendFindingsSection(
                sb,
                report,
                "findings",
                hasInitialSection ? "Expanded Findings" : "Initial Findings",
                report.SelectedCards,
                chartRenderer,
                anchorTokens,
                anchoredCardIds);
        }

        // The Issues table and the Evidence Appendix are written together and only when issues
        // exist, so each table link has a matching target element in the same page.
        if (report.Issues.Count > 0)
        {
            sb.AppendLine("<section id=\"issues\">")
              .AppendLine("<h2>Issues</h2>")
              .AppendLine("<table>")
              .AppendLine("<thead><tr><th>#</th><th>Title</th><th>When (UTC)</th><th>Source</th></tr></thead>")
              .AppendLine("<tbody>");

            // Row numbers start at 1 and follow the order of report.Issues. They are display-only
            // and play no part in any anchor.
            var n = 1;
            foreach (var issue in report.Issues)
            {
                // The display name is found by a linear search of the sources. When no source has
                // a matching id, the source GUID in "D" format (hyphenated) is shown instead.
                var src = report.Sources.FirstOrDefault(s => s.Id == issue.Source.SourceId)?.DisplayName
                          ?? issue.Source.SourceId.ToString("D");
                var id = string.Create(CultureInfo.InvariantCulture, $"evidence-{issue.Source.SourceId:N}-{issue.Source.LineNumber}");
                // The timestamp uses an invariant 24-hour format, and the Source column reads as
                // the name followed by ":L" and the line number, for example "app.log:L42".
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"<tr><td>{n++}</td><td><a href=\"#{id}\">{H(issue.Title)}</a></td><td>{H(issue.WhenUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))}</td><td>{H(src)}:L{issue.Source.LineNumber}</td></tr>"));
            }

            sb.AppendLine("</tbody></table>")
              .AppendLine("</section>");

            // Evidence Appendix
            sb.AppendLine("<section id=\"evidence\">")
              .AppendLine("<h2>Evidence Appendix</h2>");

            // This second pass walks the same issues in the same order and recomputes the name and
            // anchor exactly as the table did, so each table row points at its own evidence block.
            foreach (var issue in report.Issues)
            {
                var src = report.Sources.FirstOrDefault(s => s.Id == issue.Source.SourceId)?.DisplayName
                          ?? issue.Source.SourceId.ToString("D");
                var id = string.Create(CultureInfo.InvariantCulture, $"evidence-{issue.Source.SourceId:N}-{issue.Source.LineNumber}");
                sb.AppendLine($"<div class=\"evidence\" id=\"{id}\">")
                  .AppendLine($"<h4>{H(issue.Title)}</h4>");
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"<p><strong>Source:</strong> {H(src)}, line {issue.Source.LineNumber}<br>"));
                // The appendix shows the prepared WhenDisplay string, whereas the table formats
                // WhenUtc itself.
                sb.AppendLine($"<strong>When:</strong> {H(issue.WhenDisplay)}</p>");
                // The excerpt goes inside a pre element after encoding, so raw log text appears
                // literally, with its line breaks kept by the stylesheet's pre-wrap rule.
                sb.AppendLine($"<pre class=\"excerpt\">{H(issue.RawExcerpt)}</pre>");
                sb.AppendLine($"<p class=\"interpretation\">{H(issue.Interpretation)}</p>");
                sb.AppendLine("</div>");
            }

            sb.AppendLine("</section>");
        }

        // Analysis warnings — kept separate from the evidence body.
        AppendAnalysisWarnings(sb, report);

        // Sources Analyzed
        if (report.Sources.Count > 0)
        {
            sb.AppendLine("<section id=\"sources\">")
              .AppendLine($"<h2>{H("Sources Analyzed")}</h2>")
              .AppendLine("<ul>");

            foreach (var source in report.Sources)
            {
                // The range is shown only when both ends are known. The end shows only the hour
                // and minute, so a range that crosses midnight reads like "23:10 – 01:20 UTC",
                // with the date coming from the start only.
                var range = source.TimeRangeStartUtc is not null && source.TimeRangeEndUtc is not null
                    ? string.Create(CultureInfo.InvariantCulture,
                        $" &mdash; {H(source.TimeRangeStartUtc.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))} &ndash; {H(source.TimeRangeEndUtc.Value.ToString("HH:mm", CultureInfo.InvariantCulture))} UTC")
                    : string.Empty;
                // The "N0" format with the invariant culture adds comma group separators and no
                // decimals, so a line count of 12345 shows as "12,345".
                sb.AppendLine($"<li><strong>{H(source.DisplayName)}</strong> ({H(source.Format)}, {source.LineCount.ToString("N0", CultureInfo.InvariantCulture)} lines{range})</li>");
            }

            sb.AppendLine("</ul>")
              .AppendLine("</section>");
        }

        // Timeline (embedded as base64 PNG when available)
        AppendTimeline(sb, report, chartRenderer);

        // Analysis Lens
        AppendAnalysisLens(sb, report);

        // Token Usage
        AppendUsage(sb, report);

        // Appendix: Conversation
        AppendChatTranscript(sb, report);

        // Appendix: Activity Log
        AppendActivityLog(sb, report);

        // Masking disclosure
        if (report.MaskingSummary.Count > 0)
        {
            // The masking labels are joined with ", " and followed by a closing period, inside one
            // italic paragraph placed after the appendices.
            sb.Append("<p class=\"masking\"><em>Masking applied: ")
              .Append(H(string.Join(", ", report.MaskingSummary)))
              .AppendLine(".</em></p>");
        }

        // Footer
        sb.AppendLine("<footer><p>Generated by <a href=\"https://product.example\">Garneno</a> &mdash; &copy; Harborline Software Ltd</p></footer>")
          .AppendLine("</body>")
          .AppendLine("</html>");

        // The string is returned whole. ExportAsync is its only caller in this file.
        return sb.ToString();
    }

    /// <summary>
    /// Writes one findings section. The cards are taken in the sequence FindingCardOrdering
    /// returns, and each card gets a heading, a markdown body, an optional chart and an optional
    /// citation list.
    /// </summary>
    private static void AppendFindingsSection(
        StringBuilder sb,
        SessionReport report,
        string sectionId,
        string heading,
        IReadOnlyList<FindingCard> cards,
        IChartRenderer? chartRenderer,
        IReadOnlyDictionary<string, string> anchorTokens,
        HashSet<string> anchoredCardIds)
    {
        sb.AppendLine($"<section id=\"{sectionId}\">")
          .AppendLine($"<h2>{H(heading)}</h2>");

        foreach (var card in FindingCardOrdering.Order(cards))
        {
            // Because && short-circuits, Add runs only for cards that have an anchor, so cards
            // without one never enter the set. A heading gets its id only the first time its card
            // is rendered, which keeps HTML ids unique. The "finding-" prefix must match the one
            // used in RenderRef.
            var cardAnchor = anchorTokens.TryGetValue(card.Id, out var anchor) && anchoredCardIds.Add(card.Id)
                ? $"<h3 id=\"finding-{anchor}\">{H(card.Icon)} {H(card.Title)}</h3>"
                : $"<h3>{H(card.Icon)} {H(card.Title)}</h3>";

            sb.AppendLine("<article class=\"card\">")
              .AppendLine(cardAnchor)
              .AppendLine($"<div class=\"body\">{MarkdownHtmlRenderer.RenderBlocks(card.MarkdownBody)}</div>");

            // A chart is drawn only when the card has a spec and a renderer was passed in. An
            // empty byte array from the renderer skips the image without any message.
            if (card.InlineChart is { } chartSpec && chartRenderer is not null)
            {
                var pngBytes = chartRenderer.RenderToPng(chartSpec);
                if (pngBytes.Length > 0)
                {
                    // Base64 turns each 3 bytes into 4 characters, so an embedded image adds about
                    // a third more than its PNG size to the page.
                    var base64 = Convert.ToBase64String(pngBytes);
                    sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                        $"<img src=\"data:image/png;base64,{base64}\" alt=\"{H(chartSpec.Title)}\" class=\"inline-chart\">"));
                }
            }

            // Each citation resolves its display name the same way issues do. It links to the
            // evidence anchor built from its own source id and line, in the format used by the
            // Issues table.
            if (card.Citations.Count > 0)
            {
                sb.AppendLine("<p><strong>Citations:</strong></p>")
                  .AppendLine("<ul class=\"citations\">");

                foreach (var cite in card.Citations)
                {
                    var src = report.Sources.FirstOrDefault(s => s.Id == cite.SourceId)?.DisplayName
                              ?? cite.SourceId.ToString("D");
                    var id = string.Create(CultureInfo.InvariantCulture, $"evidence-{cite.SourceId:N}-{cite.LineNumber}");
                    sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                        $"<li><a href=\"#{id}\">{H(src)}:L{cite.LineNumber}</a></li>"));
                }

                sb.AppendLine("</ul>");
            }

            sb.AppendLine("</article>");
        }

        sb.AppendLine("</section>");
    }

    /// <summary>
    /// Writes the section when at least one of the digest and the session summary is present. The
    /// digest lines come first, then the narrative, any staleness and coverage notes, and the
    /// highlights.
    /// </summary>
    private static void AppendSessionSummary(
        StringBuilder sb,
        SessionReport report,
        IReadOnlyDictionary<string, string> anchorTokens)
    {
        if (report.Digest is null && report.SessionSummary is null)
        {
            return;
        }

        sb.AppendLine("<section id=\"session-summary\">")
          .AppendLine($"<h2>{H("Session Summary")}</h2>");

        var digest = report.Digest;
        if (digest is not null)
        {
            // The digest sentence and the blocker lines come from SessionSummarySectionText, and
            // each is encoded as plain text.
            sb.AppendLine($"<p><strong>Session digest:</strong> {H(SessionSummarySectionText.DigestLine(digest))}</p>");
            var blockers = SessionSummarySectionText.BlockerLines(digest);
            if (blockers.Count > 0)
            {
                sb.AppendLine("<p><strong>Analysis blockers:</strong></p>")
                  .AppendLine("<ul>");
                foreach (var line in blockers)
                {
                    sb.AppendLine($"<li>{H(line)}</li>");
                }

                sb.AppendLine("</ul>");
            }
        }

        var summary = report.SessionSummary;
        if (summary is not null)
        {
            if (summary.Summary.NarrativeParagraphs.Count > 0 || summary.Summary.Highlights.Count > 0)
            {
                // The attribution heading is written only when there is narrative or highlight
                // content. Its wording depends on whether a digest was also rendered above.
                sb.AppendLine($"<p><strong>{H("LILA's read")}</strong></p>")
                  .AppendLine($"<p class=\"meta\"><em>{H(SessionSummarySectionText.NarrativeAttribution(digest is not null))}</em></p>");
            }

            foreach (var paragraph in summary.Summary.NarrativeParagraphs)
            {
                sb.AppendLine($"<p>{H(paragraph)}</p>");
            }

            // The staleness line appears only when the Stale flag is set. It receives the digest,
            // which may be null at this point.
            if (summary.Stale)
            {
                sb.AppendLine($"<p class=\"meta\"><em>{H(SessionSummarySectionText.StalenessLine(summary.Summary, digest))}</em></p>");
            }

            var coverageNote = summary.Summary.CoverageNote;
            if (coverageNote is not null)
            {
                sb.AppendLine($"<p class=\"meta\"><em>{H(coverageNote)}</em></p>");
            }

            if (summary.Summary.Highlights.Count > 0)
            {
                sb.AppendLine("<p><strong>Highlights:</strong></p>")
                  .AppendLine("<ul>");
                foreach (var highlight in summary.Summary.Highlights)
                {
                    // Append rather than AppendLine keeps any refs on the same list item, which is
                    // then closed after them.
                    sb.Append($"<li>{H(SessionSummarySectionText.HighlightText(highlight))}");
                    var refs = SessionSummarySectionText.ResolveRefs(report, highlight);
                    if (refs.Count > 0)
                    {
                        // The refs are joined with "; " inside parentheses, giving for example
                        // "(see A — X; see B — Y)".
                        sb.Append(" (")
                          .AppendJoin("; ", refs.Select(r => RenderRef(r, anchorTokens)))
                          .Append(')');
                    }

                    sb.AppendLine("</li>");
                }

                sb.AppendLine("</ul>");
            }
        }

        sb.AppendLine("</section>");
    }

    /// <summary>
    /// One highlight ref for the Session Summary list: linked to the finding's own section when it
    /// was reproduced there, named otherwise; unresolvable ids get a fixed label.
    /// </summary>
    private static string RenderRef(SummaryCardRef cardRef, IReadOnlyDictionary<string, string> anchorTokens)
    {
        // A ref whose card could not be resolved gets a fixed label. A resolved card gets a link
        // only when the anchor map has its finding id; otherwise it is named without a link.
        if (cardRef.Card is not { } card)
        {
            return H("finding not included in this report");
        }

        // The "#finding-" target must match the id format written by AppendFindingsSection, or the
        // link points at nothing.
        return anchorTokens.TryGetValue(cardRef.FindingId, out var anchor)
            ? $"see {H(cardRef.SectionTitle)} — <a href=\"#finding-{anchor}\">{H(card.Title)}</a>"
            : $"see {H(cardRef.SectionTitle)} — {H(card.Title)}";
    }

    /// <summary>
    /// Leaves out the whole section when the report has no alignment. The statement is rendered as
    /// markdown blocks under the icon and headline.
    /// </summary>
    private static void AppendAlignment(StringBuilder sb, SessionReport report)
    {
        if (report.Alignment is not { } alignment)
        {
            return;
        }

        // The "&" in this heading passes through H and is written as "&amp;".
        sb.AppendLine("<section id=\"alignment\">")
          .AppendLine($"<h2>{H("Objective & Verdict")}</h2>")
          .AppendLine($"<p class=\"alignment-headline\"><strong>{H(alignment.Icon)} {H(alignment.Headline)}</strong></p>")
          .AppendLine(MarkdownHtmlRenderer.RenderBlocks(alignment.Statement))
          .AppendLine("</section>");
    }

    /// <summary>
    /// Each warning is rendered with the inline markdown renderer rather than H, so inline
    /// formatting inside warning text is kept.
    /// </summary>
    private static void AppendAnalysisWarnings(StringBuilder sb, SessionReport report)
    {
        if (report.AnalysisWarnings.Count == 0)
        {
            return;
        }

        sb.AppendLine("<section id=\"analysis-warnings\">")
          .AppendLine($"<h2>{H("Issues during analysis")}</h2>")
          .AppendLine("<ul class=\"analysis-warnings\">");
        foreach (var warning in report.AnalysisWarnings)
        {
            sb.AppendLine($"<li>{MarkdownHtmlRenderer.RenderInline(warning)}</li>");
        }

        sb.AppendLine("</ul>")
          .AppendLine("</section>");
    }

    /// <summary>
    /// The section is skipped in three cases: there is no chart spec, there is no renderer, or the
    /// renderer returns empty bytes. The heading is written only after the bytes are known, so an
    /// empty Timeline section never appears.
    /// </summary>
    private static void AppendTimeline(StringBuilder sb, SessionReport report, IChartRenderer? chartRenderer)
    {
        if (report.TimelineChart is not { } chartSpec || chartRenderer is null)
        {
            return;
        }

        var pngBytes = chartRenderer.RenderToPng(chartSpec);
        if (pngBytes.Length == 0)
        {
            return;
        }

        var base64 = Convert.ToBase64String(pngBytes);
        sb.AppendLine("<section id=\"timeline\">")
          .AppendLine($"<h2>{H("Timeline")}</h2>")
          .AppendLine(string.Create(CultureInfo.InvariantCulture,
              $"<img src=\"data:image/png;base64,{base64}\" alt=\"{H(chartSpec.Title)}\" class=\"inline-chart\">"))
          .AppendLine("</section>");
    }

    /// <summary>
    /// Usage rows and cost rows share one list, usage first. The cost note paragraph is added only
    /// when its text is non-empty.
    /// </summary>
    private static void AppendUsage(StringBuilder sb, SessionReport report)
    {
        if (report.Usage is not { } usage)
        {
            return;
        }

        sb.AppendLine("<section id=\"usage\">")
          .AppendLine($"<h2>{H("Token Usage")}</h2>")
          .AppendLine("<ul class=\"usage\">");

        foreach (var (label, value) in ReportSectionText.UsageRows(usage))
        {
            sb.AppendLine($"<li><strong>{H(label)}:</strong> {H(value)}</li>");
        }

        foreach (var (label, value) in ReportSectionText.CostRows(usage))
        {
            sb.AppendLine($"<li><strong>{H(label)}:</strong> {H(value)}</li>");
        }

        sb.AppendLine("</ul>");
        var note = ReportSectionText.CostNote(usage);
        if (note.Length > 0)
        {
            sb.AppendLine($"<p class=\"usage-note\"><em>{H(note)}</em></p>");
        }

        sb.AppendLine("</section>");
    }

    /// <summary>
    /// Written only when provenance exists. The headline is always present, while the
    /// contributing-playbooks line and the chain line are each added only when their text is
    /// non-empty.
    /// </summary>
    private static void AppendAnalysisLens(StringBuilder sb, SessionReport report)
    {
        if (report.Provenance is not { } provenance)
        {
            return;
        }

        sb.AppendLine("<section id=\"analysis-lens\">")
          .AppendLine($"<h2>{H("Analysis Lens")}</h2>")
          .AppendLine($"<p class=\"lens-headline\">{H(AnalysisLensText.Headline(provenance))}</p>");

        var contributing = AnalysisLensText.ContributingList(provenance);
        if (contributing.Length > 0)
        {
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"<p class=\"lens-contributing\">Contributing playbooks: {H(contributing)}.</p>"));
        }

        var chainLine = AnalysisLensText.ChainLine(provenance);
        if (chainLine.Length > 0)
        {
            sb.AppendLine($"<p class=\"lens-chain\">{H(chainLine)}</p>");
        }

        sb.AppendLine("</section>");
    }

    /// <summary>
    /// Each transcript turn is rendered in list order. Notices get a one-line italic block, and
    /// every other turn gets a role and timestamp header followed by its markdown content.
    /// </summary>
    private static void AppendChatTranscript(StringBuilder sb, SessionReport report)
    {
        if (report.ChatTranscript.Count == 0)
        {
            return;
        }

        sb.AppendLine("<section id=\"transcript\">")
          .AppendLine($"<h2>{H("Appendix: Conversation")}</h2>");

        foreach (var turn in report.ChatTranscript)
        {
            // Notices render inline, distinct from the conversation.
            if (turn.Kind == ChatTranscriptKind.Notice)
            {
                // The notice text is rendered inline with a "note — " prefix, and continue skips
                // the role and timestamp header that regular turns receive.
                sb.AppendLine($"<div class=\"chat-turn notice\"><div class=\"content\">note — {MarkdownHtmlRenderer.RenderInline(turn.Content)}</div></div>");
                continue;
            }

            // Only the first character is upper-cased (invariant culture) and the rest is kept, so
            // "assistant" becomes "Assistant". A one-character role works because [1..] is then
            // empty, and a null or empty role shows "(unknown)".
            var role = string.IsNullOrEmpty(turn.Role)
                ? "(unknown)"
                : char.ToUpperInvariant(turn.Role[0]) + turn.Role[1..];
            // Anything not from the user renders as LILA.
            var cssClass = turn.Kind == ChatTranscriptKind.UserMessage || string.Equals(turn.Role, "user", StringComparison.OrdinalIgnoreCase)
                ? "user"
                : "lila";

            // A turn gets the "user" class when its kind is UserMessage or its role equals "user"
            // in any letter case. The timestamp is written in invariant 24-hour form with a UTC
            // suffix.
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"<div class=\"chat-turn {cssClass}\"><div class=\"role\">{H(role)} <span class=\"ts\">{H(turn.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))} UTC</span></div>"))
              .AppendLine($"<div class=\"content\">{MarkdownHtmlRenderer.RenderBlocks(turn.Content)}</div></div>");
        }

        sb.AppendLine("</section>");
    }

    /// <summary>
    /// Writes the activity log as a table, preceded by an entry count and an optional trail note.
    /// It is skipped entirely when there are no entries.
    /// </summary>
    private static void AppendActivityLog(StringBuilder sb, SessionReport report)
    {
        if (report.AuditEntries.Count == 0)
        {
            return;
        }

        sb.AppendLine("<section id=\"activity\">")
          .AppendLine($"<h2>{H("Appendix: Activity Log")}</h2>");

        // The count is raw audit data, not user text, so it is interpolated without H.
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"<p class=\"meta\">{report.AuditEntries.Count} entries captured this session.</p>"));

        if (!string.IsNullOrWhiteSpace(report.AuditTrailNote))
        {
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"<p class=\"meta\">{H(report.AuditTrailNote)}</p>"));
        }

        sb.AppendLine("<table>")
          .AppendLine("<thead><tr><th>UTC time</th><th>Category</th><th>Action</th><th>Subject</th><th>Details</th></tr></thead>")
          .AppendLine("<tbody>");

        foreach (var entry in report.AuditEntries)
        {
            // UtcDateTime converts the offset to UTC before formatting. Only the time of day down
            // to milliseconds is shown, so entries from different days are told apart only by
            // their order.
            var time = entry.TimestampUtc.UtcDateTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // A null or empty payload gives an empty cell. Otherwise the pairs are written as
            // "key=value" joined with ", " in the dictionary's enumeration order, so a single pair
            // of count and 3 reads "count=3". The joined string is encoded once by H.
            var payload = entry.Payload is null or { Count: 0 }
                ? string.Empty
                : string.Join(", ", entry.Payload.Select(kv => string.Create(CultureInfo.InvariantCulture, $"{kv.Key}={kv.Value}")));
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"<tr><td>{H(time)}</td><td>{H(entry.Category)}</td><td>{H(entry.Action)}</td><td>{H(entry.Subject)}</td><td>{H(payload)}</td></tr>"));
        }

        sb.AppendLine("</tbody></table>")
          .AppendLine("</section>");
    }

    /// <summary>
    /// A null value is treated as empty. After ControlCharScrub.Strip, WebUtility.HtmlEncode
    /// escapes &lt;, &gt;, &amp;, and both quote characters. Escaping quotes matters because
    /// encoded values are also placed inside double-quoted alt and id attributes.
    /// </summary>
    private static string H(string? value)
        => WebUtility.HtmlEncode(ControlCharScrub.Strip(value ?? string.Empty));

    /// <summary>
    /// The stylesheet is inline so the single file needs no external CSS. The raw string literal
    /// removes the closing quotes' indentation from every line. The accent colour is repeated
    /// across several rules, so changing it means editing each of them.
    /// </summary>
    private static string Css() => """
        <style>
        body{font-family:system-ui,sans-serif;max-width:900px;margin:2rem auto;padding:0 1rem;color:#1a1a1a}
        header{border-bottom:2px solid #d96f43;padding-bottom:1rem;margin-bottom:2rem}
        h1{color:#d96f43;margin:0 0 .5rem}
        .meta{color:#666;font-size:.875rem;margin:0}
        h2{border-bottom:1px solid #e5e5e5;padding-bottom:.5rem}
        .card{border:1px solid #e5e5e5;border-radius:8px;padding:1.25rem;margin-bottom:1.5rem}
        .card h3{margin-top:0}
        .citations li{font-family:monospace;font-size:.875rem}
        table{width:100%;border-collapse:collapse}
        th,td{text-align:left;padding:.5rem;border-bottom:1px solid #e5e5e5}
        th{background:#f5f5f5;font-weight:600}
        .evidence{background:#f9f9f9;border-left:4px solid #d96f43;padding:1rem;margin-bottom:1.5rem;border-radius:0 4px 4px 0}
        .evidence h4{margin-top:0}
        pre.excerpt{background:#1e1e1e;color:#d4d4d4;padding:1rem;border-radius:4px;overflow-x:auto;font-size:.8125rem;white-space:pre-wrap;word-break:break-all}
        .interpretation{font-style:italic}
        .masking{color:#666;font-size:.875rem}
        footer{border-top:1px solid #e5e5e5;margin-top:3rem;padding-top:1rem;color:#666;font-size:.8125rem}
        a{color:#d96f43}
        .inline-chart{max-width:100%;height:auto;margin:.75rem 0;border-radius:4px;border:1px solid #e5e5e5}
        .chat-turn{border-left:3px solid #d96f43;padding:.5rem .75rem;margin-bottom:.75rem;background:#fafafa;border-radius:0 4px 4px 0}
        .chat-turn.user{border-left-color:#3a7;background:#f4faf6}
        .chat-turn.notice{border-left-color:#bbb;background:#f7f7f7;color:#777;font-style:italic}
        .chat-turn .role{font-weight:600;font-size:.875rem;margin-bottom:.25rem}
        .chat-turn .ts{font-weight:400;color:#666;font-size:.75rem;margin-left:.5rem}
        .chat-turn .content{font-size:.875rem}
        .chat-turn .content p{margin:.25rem 0}
        #activity table{font-size:.8125rem}
        #activity td:first-child{font-family:monospace;white-space:nowrap}
        .lead-in{margin-bottom:.25rem}
        pre.codeblock{background:#f2f2f2;padding:.75rem;border-radius:4px;overflow-x:auto;font-size:.8125rem;white-space:pre-wrap;word-break:break-word}
        code{background:#f2f2f2;padding:.1rem .3rem;border-radius:3px;font-size:.85em}
        .body table{margin:.5rem 0}
        .body th,.body td{border:1px solid #e5e5e5}
        </style>
        """;
}
