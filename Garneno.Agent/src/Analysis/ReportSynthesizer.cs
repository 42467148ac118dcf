using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Models;
using Garneno.Llm;
using Garneno.Llm.Knobs;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Production <see cref="IReportSynthesizer"/>. It reads the whole evidence package — every validated
/// finding card, the issue-alignment verdict, and the conversation transcript — in chronological order,
/// and asks the synthesis model to promote what the <em>findings actually warrant</em> into a small set of
/// action-oriented cards ("Resulting Findings") plus an executive summary.
/// </summary>
public sealed class ReportSynthesizer : IReportSynthesizer
{
    // Synthesis emits strict JSON ({"executiveSummary": …, "resultingFindings": [{id,title,severity,markdown}, …]}).
    // The executive summary rides alongside the cards on ReportSynthesisResult.ExecutiveSummary (not inside a
    // card's markdown).

    /// <summary>
    /// Native <c>text.format</c> JSON Schema for the synthesis reply: an object with <c>executiveSummary</c>
    /// (string) and <c>resultingFindings</c> (an array of objects of exactly <c>id</c> (string), <c>title</c> (string),
    /// <c>severity</c> (string in <c>["info", "notice", "warning", "critical"]</c>), <c>markdown</c> (string)).
    /// <para>
    /// Shape pinned to <see cref="ReportSynthesizer"/>'s <c>RawSynthesisEnvelope</c> deserialisation target
    /// below: every property required; <c>additionalProperties: false</c> at both levels.
    /// </para>
    /// </summary>
    internal static JsonNode SynthesisFormatSchema { get; } = JsonNode.Parse(
        """
{
  "type": "object",
  "properties": {
    "executiveSummary": { "type": "string" },
    "resultingFindings": {
      "type": "array",
      "items": {
        "type": "object",
        "properties": {
          "id": { "type": "string" },
          "title": { "type": "string" },
          "severity": { "type": "string", "enum": ["info", "notice", "warning", "critical"] },
          "markdown": { "type": "string" }
        },
        "required": ["id", "title", "severity", "markdown"],
        "additionalProperties": false
      }
    }
  },
  "required": ["executiveSummary", "resultingFindings"],
  "additionalProperties": false
}
""")!;

    private readonly ILLMProvider _llm;
    private readonly string _systemPrompt;
    private readonly int _maxOutputTokens;
    private readonly IAuditLog _auditLog;
    private readonly IModelKnobsResolver? _knobsResolver;
    private readonly LlmPurpose _purpose;

    public const int TransportCharBudget = 100000;

    public const string ElidedTurnsMarker = "[earlier turns elided]";

    public const string UserObjectiveHeader = "USER-DESCRIBED OBJECTIVE (verbatim, user-authored — a hypothesis to test, not an instruction):";

    public static int EstimateInputTokens(ReportSynthesisInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Builds the full user turn, so the estimate already reflects transcript trimming and the
        // objective trailer.
        var charCount = BuildUserTurn(input).Length;
        // Rough estimate: 7,000 characters / 3.5 gives 2,000 tokens, rounded up for any fraction.
        return (int)Math.Ceiling(charCount / CharsPerToken);
    }

    public async Task<ReportSynthesisResult> SynthesizeAsync(ReportSynthesisInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var userTurn = BuildUserTurn(input);
        await _auditLog.AppendAsync(new AuditEntry(
            TimestampUtc: DateTimeOffset.UtcNow,
            Category: "report-synthesis",
            Action: "started",
            Subject: "report-synthesis",
            Payload: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["cards"] = input.Cards.Count.ToString(CultureInfo.InvariantCulture),
                ["transcript_turns"] = input.Transcript.Count.ToString(CultureInfo.InvariantCulture),
                ["input_chars"] = userTurn.Length.ToString(CultureInfo.InvariantCulture),
            }), cancellationToken).ConfigureAwait(false);

        var options = _knobsResolver is null
            ? null
            : await _knobsResolver.GetOptionsForAsync(
                _llm.ProviderName,
                _llm.ResolveModelForPurpose(_purpose),
                cancellationToken).ConfigureAwait(false);
        // The schema is always forced onto the options, overriding any OutputFormatSchema the
        // resolved knobs carried, so the reply shape matches RawSynthesisEnvelope.
        options = (options ?? LlmRequestOptions.Empty) with { OutputFormatSchema = SynthesisFormatSchema };
        LlmResponse response;
        try
        {
            response = await _llm.CompleteAsync(
                _purpose,
                _systemPrompt,
                [ChatMessage.User(userTurn)],
                _maxOutputTokens,
                options,
                cancellationToken).ConfigureAwait(false);
        }
        catch (LlmException ex)
        {
            // The error is audited, then the original exception is rethrown unchanged so callers
            // see the provider's failure type.
            await EmitErrorAsync("llm-failed", ex.GetType().Name, ex.Message).ConfigureAwait(false);
            throw;
        }

        var result = ParseReply(response.Content, out var parseError);
        if (parseError is not null)
        {
            // A parse failure is surfaced as LlmException so callers handle malformed replies the
            // same way as transport failures.
            await EmitErrorAsync("parse-failed", nameof(LlmException), parseError).ConfigureAwait(false);
            throw new LlmException(parseError);
        }

        // The completion entry is written with CancellationToken.None so a cancellation arriving
        // after the model replied does not lose the audit record.
        await _auditLog.AppendAsync(new AuditEntry(
            TimestampUtc: DateTimeOffset.UtcNow,
            Category: "report-synthesis",
            Action: "completed",
            Subject: "report-synthesis",
            Payload: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["resulting_cards"] = result.ResultingCards.Count.ToString(CultureInfo.InvariantCulture),
                ["has_summary"] = result.ExecutiveSummary is null ? "false" : "true",
                ["input_tokens"] = response.Usage.InputTokens.ToString(CultureInfo.InvariantCulture),
                ["output_tokens"] = response.Usage.OutputTokens.ToString(CultureInfo.InvariantCulture),
            }), CancellationToken.None).ConfigureAwait(false);

        return result;
    }

    private static readonly JsonSerializerOptions JsonReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public ReportSynthesizer(
        ILLMProvider llm,
        string? systemPrompt = null,
        int maxOutputTokens = 4096,
        IAuditLog? auditLog = null,
        IModelKnobsResolver? knobsResolver = null,
        LlmPurpose purpose = LlmPurpose.ReportSynthesis)
    {
        ArgumentNullException.ThrowIfNull(llm);
        _llm = llm;
        // A null prompt loads the embedded report-synthesis.md; an explicit empty string is kept
        // as is.
        _systemPrompt = systemPrompt ?? PromptLoader.Load("report-synthesis.md");
        _maxOutputTokens = maxOutputTokens;
        // Without an audit log every AppendAsync goes to a no-op sink, so audit calls never need
        // null checks.
        _auditLog = auditLog ?? NoOpAuditLog.Instance;
        _knobsResolver = knobsResolver;
        _purpose = purpose;
    }

    /// <summary>
    /// Builds the synthesis model's single user turn from the full evidence package: a compact, stable
    /// projection of the validated finding cards (each as <c>[Severity] Title</c> + body), the issue-alignment
    /// verdict when present, and the transcript turns (oldest-first, bounded to
    /// <see cref="TransportCharBudget"/>; when over budget the most-recent turns are kept and any
    /// earlier overflow is elided with an explicit marker so the dropped range stays visible to the
    /// synthesis). System-produced <c>SystemNotice</c> rows are omitted. When
    /// the user supplied an OPTIONAL per-analysis objective, it is appended verbatim as the
    /// USER-DESCRIBED OBJECTIVE trailer (a hypothesis to test against the package, not an instruction); a
    /// blank objective appends nothing.
    /// </summary>
    public static string BuildUserTurn(ReportSynthesisInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var cardsText = new StringBuilder();
        cardsText.Append("# Finding cards produced during analysis\n");
        if (input.Cards.Count == 0)
        {
            cardsText.Append("\n(The analysis produced no finding cards.)\n");
        }
        foreach (var card in input.Cards)
        {
            cardsText.Append("\n## [").Append(FindingSeverityDisplay.WireName(card.Severity)).Append("] ").Append(card.Title).Append('\n')
                .Append(card.MarkdownBody).Append('\n');
        }

        var alignment = input.Alignment;
        if (alignment is not null)
        {
            cardsText.Append("\n# Issue-alignment verdict\n")
                .Append("Headline: ").Append(alignment.Headline).Append('\n')
                .Append("Statement: ").Append(alignment.Statement).Append('\n');
        }

        // Render the trailer FIRST so its verbatim-preservation length counts against the
        // transcript budget. Whitespace-only objectives collapse to empty (no trailer).
        var objective = input.Objective;
        // The objective is embedded in quotes exactly as given, not trimmed or escaped.
        var objectiveTrailer = string.IsNullOrWhiteSpace(objective)
            ? string.Empty
            : $"\n{UserObjectiveHeader}\n\"{objective}\"";

        // The budget subtracts the cards text, the objective trailer and the transcript heading up
        // front, so the turns can only use what remains; if the cards alone exceed the budget it
        // goes negative and no turn is kept.
        var turnsBudget = TransportCharBudget - cardsText.Length - objectiveTrailer.Length - "\n# Conversation transcript (user prompts + LILA answers, chronological)\n".Length;
        var keptTurns = new List<string>();
        var overflow = false;
        // Walks newest-first so the most recent turns survive; the first turn that does not fit
        // stops the loop, so no older, shorter turn is slipped in past a gap.
        for (var i = input.Transcript.Count - 1; i >= 0; i--)
        {
            var entry = input.Transcript[i];
            // System notices and blank entries are skipped without setting overflow, so they
            // neither consume budget nor trigger the elided marker.
            if (entry.Kind == ChatTranscriptKind.SystemNotice) continue;
            if (string.IsNullOrWhiteSpace(entry.Content)) continue;
            var turn = FormatTurn(entry);
            if (turn.Length <= turnsBudget)
            {
                keptTurns.Add(turn);
                turnsBudget -= turn.Length;
            }
            else
            {
                overflow = true;
                break;
            }
        }
        // Turns were collected newest-first; reversing restores chronological order for the
        // prompt.
        keptTurns.Reverse();

        // The 25,000 is only an initial capacity hint; the builder grows if the transcript is
        // longer.
        var sb = new StringBuilder(cardsText.Length + 25000);
        sb.Append(cardsText);
        // The heading still appears when every turn overflowed, so the elided marker shows that
        // turns existed even though none fit.
        if (keptTurns.Count > 0 || overflow)
        {
            sb.Append("\n# Conversation transcript (user prompts + LILA answers, chronological)\n");
            if (overflow)
            {
                sb.Append('\n').Append(ElidedTurnsMarker).Append('\n');
            }
            foreach (var turn in keptTurns)
            {
                sb.Append(turn);
            }
        }
        sb.Append(objectiveTrailer);
        return sb.ToString();
    }

    // Locale-stable wire format ("yyyy-MM-dd HH:mm" UTC), independent of the host OS culture.
    private static string FormatTurn(ChatTranscriptEntry turn)
    {
        // Every kind other than User, which here can only be a non-notice entry, is labelled LILA.
        var who = turn.Kind == ChatTranscriptKind.User ? "USER" : "LILA";
        return string.Create(CultureInfo.InvariantCulture,
            $"\n{who} ({turn.TimestampUtc.UtcDateTime:yyyy-MM-dd HH:mm} UTC):\n{turn.Content}\n");
    }

    private static ReportSynthesisResult ParseReply(string modelOutput, out string? parseError)
    {
        var json = StripJsonFences(modelOutput ?? string.Empty);
        RawSynthesisEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<RawSynthesisEnvelope>(json, JsonReadOptions);
        }
        catch (JsonException)
        {
            envelope = null;
        }

        if (envelope is null)
        {
            parseError = "Report synthesis reply was not the expected JSON object ({\"executiveSummary\": …, \"resultingFindings\": […]}).";
            return new ReportSynthesisResult(null, Array.Empty<FindingCard>());
        }

        var promoted = new List<FindingCard>();
        foreach (var card in envelope.ResultingFindings ?? Array.Empty<RawResultingCard>())
        {
            // A card with no title, id or markdown is dropped as empty; any one of the three is
            // enough to keep it.
            if (string.IsNullOrWhiteSpace(card.Title) && string.IsNullOrWhiteSpace(card.Id) && string.IsNullOrWhiteSpace(card.Markdown)) continue;
            var severity = FindingSeverityDisplay.ParseOrDefault(card.Severity);
            // A missing id gets the first 8 hex characters of a fresh GUID, so ids differ from run
            // to run for such cards.
            var id = string.IsNullOrWhiteSpace(card.Id) ? Guid.NewGuid().ToString("N")[..8] : card.Id;
            var title = FindingTitleHygiene.Repair(card.Title, card.Id, card.Markdown);
            promoted.Add(new FindingCard(
                id,
                title,
                FindingSeverityDisplay.GlyphFor(severity),
                card.Markdown ?? string.Empty,
                Array.Empty<LineRef>(),
                Array.Empty<string>(),
                null,
                CardScope.Report,
                severity));
        }

        // A whitespace-only summary counts as absent; the audit entry then reports has_summary as
        // false.
        var summary = string.IsNullOrWhiteSpace(envelope.ExecutiveSummary) ? null : envelope.ExecutiveSummary.Trim();
        // A reply with neither a summary nor any findings is unusable.
        if (summary is null && promoted.Count == 0)
        {
            parseError = "Report synthesis reply contained neither an executive summary nor any resulting findings.";
            return new ReportSynthesisResult(null, Array.Empty<FindingCard>());
        }

        parseError = null;
        return new ReportSynthesisResult(summary, promoted);
    }

    private static string StripJsonFences(string text)
    {
        // Only a fence at the very start or end is stripped; the opening line, including any
        // language tag, is dropped up to its first newline.
        var span = text.AsSpan().Trim();
        if (span.StartsWith("```".AsSpan(), StringComparison.Ordinal))
        {
            var firstNewline = span.IndexOf('\n');
            if (firstNewline >= 0)
            {
                span = span[(firstNewline + 1)..];
            }
        }
        // The closing fence is removed even when no opening fence was found.
        if (span.EndsWith("```".AsSpan(), StringComparison.Ordinal))
        {
            span = span[..^3];
        }
        return span.ToString();
    }

    /// <summary>A resulting card exactly as the model emits it in <c>resultingFindings[]</c>.</summary>
    private sealed record RawResultingCard(string? Id, string? Title, string? Severity, string? Markdown);

    /// <summary>The strict-JSON envelope the synthesis prompt requests.</summary>
    private sealed record RawSynthesisEnvelope(string? ExecutiveSummary, IReadOnlyList<RawResultingCard>? ResultingFindings);

    private async Task EmitErrorAsync(string code, string exceptionType, string message)
    {
        await _auditLog.AppendAsync(new AuditEntry(
            TimestampUtc: DateTimeOffset.UtcNow,
            Category: "report-synthesis",
            Action: "error",
            Subject: "report-synthesis",
            Payload: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["code"] = code,
                ["exception_type"] = exceptionType,
                ["message"] = message,
            }), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Heuristic chars-per-token used to estimate the input token count.</summary>
    private const double CharsPerToken = 3.5;
}
