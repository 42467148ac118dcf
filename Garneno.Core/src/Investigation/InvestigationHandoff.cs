using System.Globalization;
using System.Text;

namespace Garneno.Core.Investigation;

/// <summary>
/// The console escalation BOTH surfaces hand off (Invariant INV-8): the in-app InvestigationPanel
/// (attached to a card) and the `garneno investigate` CLI verb. A bounded evidence
/// excerpt from the originating artifact plus explicit user-authored correlation instructions —
/// nothing else reaches a model.
/// </summary>
/// <param name="OriginKind">What produced the hand-off.</param>
/// <param name="OriginId">Stable id of the origin (finding id, "window:&lt;start&gt;", detector name…).</param>
/// <param name="Title">One-line human title (escaped by the consumer's renderer).</param>
/// <param name="Category">Finding category, empty for windows/detectors.</param>
/// <param name="Evidence">
/// Already-redacted evidence lines; never more than <see cref="MaxEvidenceLines"/> and each clamped
/// to <see cref="MaxEvidenceLineChars"/> by <see cref="Create"/>.
/// </param>
/// <param name="ElidedEvidenceCount">Lines hidden by the cap (0 = the whole origin is included).</param>
/// <param name="Provenance">Where the evidence came from, e.g. "WER crash dump (.hdmp), redacted".</param>
/// <param name="SessionSourceNames">Every source in the active session (composition additions).</param>
/// <param name="WindowStartUtc">Optional HEAVY correlation window start.</param>
/// <param name="WindowEndUtc">Optional HEAVY correlation window end.</param>
/// <param name="Prompt">
/// The user's own correlation instructions (the `-- &lt;prompt&gt;` verb argument; for the
/// in-app flow the user message typed in InvestigationPanel). The model sees this, framed.
/// </param>
public sealed record InvestigationHandoff(
    InvestigationOriginKind OriginKind,
    string OriginId,
    string Title,
    string Category,
    IReadOnlyList<InvestigationEvidenceLine> Evidence,
    int ElidedEvidenceCount,
    string Provenance,
    IReadOnlyList<string> SessionSourceNames,
    DateTimeOffset? WindowStartUtc,
    DateTimeOffset? WindowEndUtc,
    string Prompt)
{
    /// <summary>Hard cap on evidence lines per hand-off — the model gets outliers, not the corpus.</summary>
    public const int MaxEvidenceLines = 25;

    /// <summary>Per-line char cap before cloud transport.</summary>
    public const int MaxEvidenceLineChars = 400;

    /// <summary>
    /// Factory enforcing the INV-8 bounds: evidence is capped at <see cref="MaxEvidenceLines"/> and
    /// each line clamped to <see cref="MaxEvidenceLineChars"/>, with the overflow
    /// counted in <see cref="ElidedEvidenceCount"/>.
    /// </summary>
    public static InvestigationHandoff Create(
        InvestigationOriginKind originKind,
        string originId,
        string title,
        string category,
        IReadOnlyList<InvestigationEvidenceLine> evidence,
        string provenance,
        IReadOnlyList<string> sessionSourceNames,
        DateTimeOffset? windowStartUtc,
        DateTimeOffset? windowEndUtc,
        string prompt)
    {
        // Category and Provenance may be empty; only these identifiers and the prompt are required
        // to have content, because the rendered frame always prints them.
        ArgumentException.ThrowIfNullOrWhiteSpace(originId);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(sessionSourceNames);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);

        // Only the first MaxEvidenceLines entries are kept, in input order, so callers must order
        // the evidence by importance; with 30 lines in, 25 are kept and 5 are counted as elided.
        int kept = Math.Min(evidence.Count, MaxEvidenceLines);
        var bounded = new List<InvestigationEvidenceLine>(kept);

        for (int i = 0; i < kept; i++)
        {
            InvestigationEvidenceLine line = evidence[i];
            // Lines already within the cap are kept as the same instance; only over-long ones are
            // copied with their text shortened, so the cap applies to Text alone and SourceName
            // and LineNumber pass through unchanged.
            bounded.Add(line.Text.Length <= MaxEvidenceLineChars ? line : line with { Text = BoundEvidenceText(line.Text) });
        }

        return new InvestigationHandoff(
            originKind,
            originId,
            title,
            category,
            bounded,
            evidence.Count - kept,
            provenance,
            sessionSourceNames,
            windowStartUtc,
            windowEndUtc,
            prompt);
    }

    /// <summary>
    /// Clamp a long evidence line to <see cref="MaxEvidenceLineChars"/> at a cut point chosen by
    /// <see cref="TokenizerSafeCut"/>. When no safe cut point exists the whole token is dropped
    /// rather than cut.
    /// </summary>
    private static string BoundEvidenceText(string text)
    {
        int cut = TokenizerSafeCut.FindCut(text, MaxEvidenceLineChars);
        // A cut of 0 means no safe cut point exists, so the whole line is replaced by a fixed
        // marker instead of an empty prefix. The appended ellipsis makes a clamped line one char
        // longer than MaxEvidenceLineChars, e.g. a cut at 400 gives 401 chars.
        return cut == 0 ? "[long token elided]…" : text[..cut] + "…";
    }

    /// <summary>
    /// One-line card summary: title, evidence count, elided count, session sources and the
    /// optional correlation window.
    /// </summary>
    /// <remarks>Category is intentionally omitted.</remarks>
    public string ComposeCardSummary()
    {
        var sb = new StringBuilder();
        sb.Append(Title);
        int evidenceCount = Evidence.Count;
        // The invariant culture keeps the counts and dates in the same form whatever the locale of
        // the machine running the code.
        sb.Append(CultureInfo.InvariantCulture, $" — {evidenceCount} evidence line{(evidenceCount == 1 ? string.Empty : "s")}");

        if (ElidedEvidenceCount > 0)
        {
            sb.Append(CultureInfo.InvariantCulture, $" (+{ElidedEvidenceCount} more not included)");
        }

        if (SessionSourceNames.Count > 0)
        {
            sb.Append(CultureInfo.InvariantCulture, $" · sources: {string.Join(", ", SessionSourceNames)}");
        }

        // The window is rendered only when both ends are present; a window with just one end is
        // silently left out of both the card and the model text.
        if (WindowStartUtc is { } start && WindowEndUtc is { } end)
        {
            // The end shows only the time, so a window that crosses midnight reads as if it ends
            // on the start date.
            sb.Append(CultureInfo.InvariantCulture, $" · {start:yyyy-MM-dd HH:mm}–{end:HH:mm} UTC");
        }

        return sb.ToString();
    }

    /// <summary>
    /// The model-bound correlation-context block — the INV-8 contract: this bounded,
    /// framed text is the ONLY artifact-derived content that reaches a model, and only on an
    /// explicit user send.
    /// </summary>
    public string ComposeModelContext()
    {
        var sb = new StringBuilder();
        sb.AppendLine("--- INVESTIGATION CONTEXT (handed off by the user) ---");
        // Title and OriginId are placed inside the frame as given, with no escaping, so quotes in
        // the title show up inside the quoted string the model reads.
        sb.AppendLine(CultureInfo.InvariantCulture, $"Origin: {DescribeKind(OriginKind)} \"{Title}\" (id: {OriginId}{(string.IsNullOrEmpty(Category) ? string.Empty : ", " + Category)})");

        if (!string.IsNullOrEmpty(Provenance))
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Produced by: {Provenance}");
        }

        if (SessionSourceNames.Count > 0)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Session sources: {string.Join(", ", SessionSourceNames)}");
        }

        if (WindowStartUtc is { } start && WindowEndUtc is { } end)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Time window: {start:yyyy-MM-dd HH:mm:ss} – {end:yyyy-MM-dd HH:mm:ss} UTC");
        }

        // With no evidence the whole Evidence header is left out, including any elided count, but
        // Create only gives a nonzero elided count when at least one line was kept.
        if (Evidence.Count > 0)
        {
            string elided = ElidedEvidenceCount > 0 ? string.Create(CultureInfo.InvariantCulture, $"; {ElidedEvidenceCount} more lines not included") : string.Empty;
            sb.AppendLine(CultureInfo.InvariantCulture, $"Evidence ({Evidence.Count} line{(Evidence.Count == 1 ? string.Empty : "s")}{elided}):");

            foreach (InvestigationEvidenceLine line in Evidence)
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"  {line.SourceName}:{line.LineNumber}: {line.Text}");
            }
        }

        // Append is used here rather than AppendLine, so the block has no trailing newline and the
        // caller decides how it joins the user's message.
        sb.Append("--- END INVESTIGATION CONTEXT ---");
        return sb.ToString();
    }

    /// <summary>
    /// Kinds with no matching case fall back to "item", so a new enum value still renders without
    /// throwing.
    /// </summary>
    private static string DescribeKind(InvestigationOriginKind kind) => kind switch
    {
        InvestigationOriginKind.Finding => "finding",
        InvestigationOriginKind.Observation => "capture observation",
        InvestigationOriginKind.Detector => "detector hit",
        InvestigationOriginKind.LogLine => "log line",
        InvestigationOriginKind.DumpAnalysis => "crash-dump analysis",
        InvestigationOriginKind.SessionSummary => "findings summary",
        _ => "item",
    };
}
