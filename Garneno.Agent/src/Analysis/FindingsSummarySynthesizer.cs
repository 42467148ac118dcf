using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Models;
using Garneno.Llm;
using Garneno.Llm.Knobs;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Synthesizes the end-of-pass findings summary. One bounded one-shot model call per pass
/// that turns the digest plus the citation-backed card shortlist into a short narrative and a few
/// prioritized highlights. The model narrates; it does not discover - <see cref="ParseReply"/> drops
/// any finding id that is not in the assembled input.
/// </summary>
public sealed class FindingsSummarySynthesizer : IFindingsSummarySynthesizer
{
    /// <summary>The chars-per-token proxy the input estimate is computed with.</summary>
    private const double CharsPerToken = 3.5;

    /// <summary>Reads only the <c>narrative</c> / <c>highlights</c> / <c>coverageNote</c> envelope.</summary>
    private static readonly JsonSerializerOptions JsonReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Mirrors the schema's scope enum. A value outside it is not rejected but replaced by
    /// InferScope.
    /// </summary>
    private static readonly HashSet<string> KnownScopes = new(StringComparer.Ordinal)
    {
        "one-source", "multi-source", "cross-source", "session",
    };

    /// <summary>Mirrors the schema's <c>category</c> enum. An unknown value is clamped to <c>""</c> rather than rejecting the highlight.</summary>
    private static readonly HashSet<string> KnownCategories = new(StringComparer.Ordinal)
    {
        "upstream", "widespread", "unexpected", "actionable", "blocker",
    };

    /// <summary>The summary's fixed JSON output schema, pinned on the request.</summary>
    internal static JsonNode SummaryFormatSchema { get; } = JsonNode.Parse("""
        {
          "type": "object",
          "properties": {
            "narrative": { "type": "array", "items": { "type": "string" } },
            "highlights": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "findingIds": { "type": "array", "items": { "type": "string" } },
                  "scope": { "type": "string", "enum": ["one-source", "multi-source", "cross-source", "session"] },
                  "what": { "type": "string" },
                  "whyInteresting": { "type": "string" },
                  "category": { "type": "string", "enum": ["upstream", "widespread", "unexpected", "actionable", "blocker"] }
                },
                "required": ["findingIds", "scope", "what", "whyInteresting", "category"],
                "additionalProperties": false
              }
            },
            "coverageNote": { "type": "string" }
          },
          "required": ["narrative", "highlights", "coverageNote"],
          "additionalProperties": false
        }
        """)!;

    private readonly ILLMProvider _llm;
    private readonly string _systemPrompt;
    private readonly int _maxOutputTokens;
    private readonly IAuditLog _auditLog;
    private readonly IModelKnobsResolver? _knobsResolver;
    private readonly TimeProvider _timeProvider;
    private readonly LlmPurpose _purpose;

    /// <param name="purpose">
    /// Routing identity: <see cref="LlmPurpose.AnalysisNarrative"/> by default - the
    /// summary is a narrative read over finished results.
    /// </param>
    public FindingsSummarySynthesizer(
        ILLMProvider llm,
        string? systemPrompt = null,
        int maxOutputTokens = 2048,
        IAuditLog? auditLog = null,
        IModelKnobsResolver? knobsResolver = null,
        TimeProvider? timeProvider = null,
        LlmPurpose purpose = LlmPurpose.AnalysisNarrative)
    {
        ArgumentNullException.ThrowIfNull(llm);
        _llm = llm;
        // The prompt file is read once at construction, not per call.
        _systemPrompt = systemPrompt ?? PromptLoader.Load("findings-summary.md");
        _maxOutputTokens = maxOutputTokens;
        _auditLog = auditLog ?? NoOpAuditLog.Instance;
        _knobsResolver = knobsResolver;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _purpose = purpose;
    }

    /// <summary>The prompt's token estimate before any model work.</summary>
    public static int EstimateInputTokens(FindingsSummaryInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // 7,000 characters / 3.5 gives 2,000 tokens, and 7,001 rounds up to 2,001. SynthesizeAsync
        // repeats this formula for its started entry, so the two must change together.
        return (int)Math.Ceiling(FindingsSummaryComposer.Compose(input).UserTurn.Length / CharsPerToken);
    }

    /// <inheritdoc />
    public async Task<FindingsSummaryOutcome> SynthesizeAsync(FindingsSummaryInput input, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(input);

        var composed = FindingsSummaryComposer.Compose(input);
        // The started entry honours ct, so a pass cancelled at this point never reaches the model.
        await _auditLog.AppendAsync(new AuditEntry(
            _timeProvider.GetUtcNow(),
            "findings-summary",
            "started",
            "findings-summary",
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["trigger"] = input.TriggerPass,
                ["cards"] = input.Cards.Count.ToString(CultureInfo.InvariantCulture),
                ["estimated_input_tokens"] = ((int)Math.Ceiling(composed.UserTurn.Length / CharsPerToken))
                    .ToString(CultureInfo.InvariantCulture),
            }), ct).ConfigureAwait(false);

        // Per-provider/model decoding knobs, then the pinned summary-format schema.
        var baseOptions = _knobsResolver is null ? null : await _knobsResolver.GetOptionsForAsync(
            _llm.ProviderName, _llm.ResolveModelForPurpose(_purpose), ct).ConfigureAwait(false);
        // The schema, purpose and tag in this block always replace whatever the resolved knobs
        // carried. The knobs can tune decoding but can never change the output format.
        var options = (baseOptions ?? LlmRequestOptions.Empty) with
        {
            OutputFormatSchema = SummaryFormatSchema,
            Purpose = _purpose, // attribution fallback.
            FeatureTag = "findings-summary", // usage-row label.
        };

        LlmResponse response;
        try
        {
            response = await _llm.CompleteAsync(
                _purpose,
                _systemPrompt,
                [ChatMessage.User(composed.UserTurn)],
                _maxOutputTokens,
                options,
                ct).ConfigureAwait(false);
        }
        catch (LlmException ex)
        {
            // Only LlmException is turned into an outcome. Cancellation and any other exception
            // propagate to the caller. The error entry is written with CancellationToken.None so
            // it survives a cancelled pass.
            await EmitErrorAsync("llm-failed", ex.GetType().Name).ConfigureAwait(false);
            // No response exists here, so zero tokens are reported rather than any estimate.
            return new FindingsSummaryOutcome(null, ex.Message, InputTokens: 0, OutputTokens: 0);
        }

        // Built from every supplied card. This is the sole gate on which finding ids may appear in
        // the summary.
        var validIds = new HashSet<string>(input.Cards.Select(c => c.Id), StringComparer.Ordinal);
        var parsed = ParseReply(response.Content, validIds, input.Cards, composed.WasCompacted);
        if (parsed is null)
        {
            await EmitErrorAsync("parse-failed", "ParseFailure").ConfigureAwait(false);
            return new FindingsSummaryOutcome(
                null,
                "The summary reply contained neither a narrative nor any highlights.",
                response.Usage.InputTokens,
                response.Usage.OutputTokens);
        }

        // The fingerprint covers both the cards and the digest's blockers. A change to either
        // yields a different fingerprint.
        var summary = new FindingsSummary(
            parsed.Narrative,
            parsed.Highlights,
            parsed.CoverageNote,
            _timeProvider.GetUtcNow(),
            input.TriggerPass,
            response.ModelId ?? _llm.ResolveModelForPurpose(_purpose),
            FindingsFingerprint.Compute(input.Cards, input.Digest.Blockers),
            input.Cards.Count);

        // Observability only: counts and the model id - never the narrative, highlights or finding content.
        await _auditLog.AppendAsync(new AuditEntry(
            _timeProvider.GetUtcNow(),
            "findings-summary",
            "completed",
            "findings-summary",
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["bullets"] = summary.Highlights.Count.ToString(CultureInfo.InvariantCulture),
                ["input_tokens"] = response.Usage.InputTokens.ToString(CultureInfo.InvariantCulture),
                ["output_tokens"] = response.Usage.OutputTokens.ToString(CultureInfo.InvariantCulture),
                ["model"] = summary.ModelId,
                ["findings"] = input.Digest.TotalFindings.ToString(CultureInfo.InvariantCulture),
                ["files_with_findings"] = input.Digest.FilesWithFindings.ToString(CultureInfo.InvariantCulture),
                ["total_files"] = input.Digest.TotalFiles.ToString(CultureInfo.InvariantCulture),
                ["cross_source"] = input.Digest.CrossSourceFindings.ToString(CultureInfo.InvariantCulture),
                ["blockers"] = input.Digest.Blockers.Count.ToString(CultureInfo.InvariantCulture),
                ["severity_counts"] = string.Join(',', input.Digest.SeverityCounts.Select(s => string.Create(
                    CultureInfo.InvariantCulture,
                    $"{FindingSeverityDisplay.WireName(s.Severity)}:{s.Count}"))),
            }), CancellationToken.None).ConfigureAwait(false);

        // Success carries the provider-reported usage, not the character-based estimate.
        return new FindingsSummaryOutcome(summary, SkipReason: null, response.Usage.InputTokens, response.Usage.OutputTokens);
    }

    /// <summary>
    /// Pure parse/validate seam over the model's JSON reply. Returns null when the payload is
    /// unusable (unparseable, or no surviving narrative and no highlights): never dereferences an
    /// unverified finding id. Validation is silent at this level; the caller owns the audit signal.
    /// </summary>
    internal static ParsedSummaryReply? ParseReply(
        string modelOutput,
        HashSet<string> validIds,
        IReadOnlyList<FindingCard> cards,
        bool wasCompacted)
    {
        // A null reply is treated as empty text. Deserializing empty text throws JsonException, so
        // it ends as a null envelope rather than an exception.
        var payload = StripJsonFences(modelOutput ?? string.Empty);
        var envelope = TryDeserialize(payload);
        if (envelope is null)
        {
            // The model occasionally wraps the JSON in surrounding prose; salvage the outermost object.
            var start = payload.IndexOf('{', StringComparison.Ordinal);
            // The salvage slice runs from the first '{' to the last '}', so a '}' in trailing
            // prose widens it. That slice then fails to parse and the reply is rejected.
            var end = payload.LastIndexOf('}');
            if (start >= 0 && end > start)
            {
                envelope = TryDeserialize(payload[start..(end + 1)]);
            }
        }

        if (envelope is null)
        {
            return null;
        }

        var narrative = new List<string>();
        foreach (var paragraph in envelope.Narrative ?? [])
        {
            if (!string.IsNullOrWhiteSpace(paragraph))
            {
                narrative.Add(paragraph.Trim());
                // Blank paragraphs are skipped before counting, so the cap is two non-empty
                // paragraphs. A third one is discarded.
                if (narrative.Count == 2) // hard cap, whatever the model emitted
                {
                    break;
                }
            }
        }

        // cardsById: first occurrence wins.
        var cardsById = new Dictionary<string, FindingCard>(StringComparer.Ordinal);
        foreach (var card in cards)
        {
            // Cards with a repeated id keep the first one, so scope inference reads that card's
            // citations. validIds still accepts the id either way.
            cardsById.TryAdd(card.Id, card);
        }

        var highlights = new List<SummaryHighlight>();
        foreach (var raw in envelope.Highlights ?? [])
        {
            // The cap of six counts only highlights that survived validation. A reply of eight
            // where two lack valid ids can still yield six.
            if (highlights.Count == 6) // hard cap, whatever the model emitted
            {
                break;
            }

            // Order and duplicates among the surviving ids are kept as the model gave them. Only
            // ids absent from validIds are removed.
            var ids = (raw.FindingIds ?? []).Where(validIds.Contains).ToList();
            // An unknown or missing category becomes "" instead of dropping the highlight. That
            // means a category the model misspells can never qualify for the blocker exemption
            // below.
            var category = raw.Category is not null && KnownCategories.Contains(raw.Category)
                ? raw.Category
                : string.Empty;

            // A highlight needs at least one valid citation, except a blocker, which is kept without one.
            if (ids.Count == 0 && !string.Equals(category, "blocker", StringComparison.Ordinal))
            {
                continue;
            }

            var scope = raw.Scope is not null && KnownScopes.Contains(raw.Scope)
                ? raw.Scope
                : InferScope(ids, cardsById);
            highlights.Add(new SummaryHighlight(
                ids,
                scope,
                raw.What?.Trim() ?? string.Empty,
                raw.WhyInteresting?.Trim() ?? string.Empty,
                category));
        }

        // A reply that parsed but kept neither a paragraph nor a highlight is treated like
        // unparseable output. The caller still reports the tokens it consumed.
        if (narrative.Count == 0 && highlights.Count == 0)
        {
            return null;
        }

        // The model's coverage note is kept only when the summary was computed over a compacted shortlist.
        var coverageNote = wasCompacted && !string.IsNullOrWhiteSpace(envelope.CoverageNote)
            ? envelope.CoverageNote.Trim()
            : null;
        return new ParsedSummaryReply(narrative, highlights, coverageNote);
    }

    /// <summary>Derives a surviving highlight's scope from its cards: more than one distinct source is <c>multi-source</c>, otherwise <c>one-source</c>.</summary>
    private static string InferScope(
        IReadOnlyList<string> ids,
        Dictionary<string, FindingCard> cardsById)
    {
        var sources = new HashSet<Guid>();
        foreach (var id in ids)
        {
            if (cardsById.TryGetValue(id, out var card))
            {
                foreach (var citation in card.Citations)
                {
                    sources.Add(citation.SourceId);
                }
            }
        }

        // A highlight whose ids all miss, or whose cards carry no citations, counts zero sources
        // and lands on "one-source". This includes a blocker kept with no ids. Inference never
        // yields "cross-source" or "session".
        return sources.Count > 1 ? "multi-source" : "one-source";
    }

    private static RawSummaryEnvelope? TryDeserialize(string text)
    {
        try
        {
            return JsonSerializer.Deserialize<RawSummaryEnvelope>(text, JsonReadOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string StripJsonFences(string text)
    {
        var span = text.AsSpan().Trim();
        // A fence carrying a language tag, such as ```json, is dropped up to the end of its first
        // line. If the reply has no newline at all, the opening fence stays and deserialization
        // fails.
        if (span.StartsWith("```", StringComparison.Ordinal))
        {
            var newline = span.IndexOf('\n');
            if (newline >= 0)
            {
                span = span[(newline + 1)..];
            }
        }

        if (span.EndsWith("```", StringComparison.Ordinal))
        {
            // Only the three backticks are cut. Whitespace left before them is harmless to the
            // JSON parser.
            span = span[..^3];
        }

        return span.ToString();
    }

    /// <summary>
    /// Records only a code and a type name, never the exception message or reply text. The message
    /// is returned only in the outcome.
    /// </summary>
    private async Task EmitErrorAsync(string code, string exceptionType)
    {
        await _auditLog.AppendAsync(new AuditEntry(
            _timeProvider.GetUtcNow(),
            "findings-summary",
            "error",
            "findings-summary",
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["code"] = code,
                ["exception_type"] = exceptionType,
            }), CancellationToken.None).ConfigureAwait(false);
    }

#pragma warning disable CA1812 // Deserialized from the model's JSON reply.
    /// <summary>
    /// The parameters are declared non-null, but fields the model omits deserialize as null. That
    /// is why the parser applies ?? [] and null checks throughout.
    /// </summary>
    private sealed record RawSummaryEnvelope(
        IReadOnlyList<string> Narrative,
        IReadOnlyList<RawSummaryHighlight> Highlights,
        string CoverageNote);

    private sealed record RawSummaryHighlight(
        IReadOnlyList<string> FindingIds,
        string Scope,
        string What,
        string WhyInteresting,
        string Category);
#pragma warning restore CA1812

    /// <summary>The parsed, id-validated portion of a reply - what <see cref="ParseReply"/> returns on success.</summary>
    internal sealed record ParsedSummaryReply(
        IReadOnlyList<string> Narrative,
        IReadOnlyList<SummaryHighlight> Highlights,
        string? CoverageNote);
}
