using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Garneno.Core.Analysis;
using Garneno.Core.Investigation;
using Garneno.Llm;
using Garneno.Privacy;
using Microsoft.Extensions.Logging;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Production <see cref="IPlaybookSynthesizer"/> — ADR-0061 follow-up implementing
/// investigation 17's Tier 1 (synthesized specialization) on the ADR-0063 detector seam.
/// One purpose-bound inference call per previously-unseen detector label produces a
/// validated <see cref="AnalysisPlaybook"/>; the agent caches it per
/// <c>(tenant, detector label, playbook version)</c> so the model runs once per log type
/// ever and analyses for that type run byte-identically afterward.
/// </summary>
/// <remarks>
/// <para><b>Evidence posture (ADR-0014).</b> The inputs are detection badges over
/// <b>already-redacted</b> derived views — the session's identified regions, distinct
/// <c>{context, pattern}</c> templates, and sample lines — never raw lines and never
/// tenant tokens. <see cref="SynthesizedPlaybookGuard"/> re-checks the single value-bearing
/// field (the prompt addendum) at output time before any cache write.</para>
/// <para><b>Failure posture.</b>
/// Every failure mode — LLM error, an unparseable reply, a guard
/// rejection — degrades to "no synthesized playbook", and
/// <c>SynthesizedPlaybookAgent</c> then produces a result byte-identical to a configuration
/// with this feature off, through the existing unknown-key fallback. The
/// <c>insufficient</c> reply is negatively cached one level up (ADR-0061 amendment,
/// investigation 30); guard rejections are never cached.</para>
/// <para><b>Prompt-size policy.</b> The corpus
/// arrives already bounded — templates and example lines were
/// collected under fixed per-line caps at analysis time. This seam imposes its own,
/// smaller caps because synthesis is a one-shot, amortized inference, not a per-window
/// verdict: at most <see cref="MaxTemplates"/> templates and <see cref="MaxExampleLines"/>
/// example lines, each clipped to <see cref="MaxEvidenceItemChars"/> characters. Excess is
/// dropped (the list is already most-frequent-first), never spilled into additional calls.</para>
/// </remarks>
public sealed partial class PlaybookSynthesizer : IPlaybookSynthesizer
{
    /// <summary>Playbook schema version stamped onto every synthesized playbook (ADR-0061 Section 1).</summary>
    private const int SynthesizedPlaybookVersion = 1;

    /// <summary>
    /// Output budget for one synthesis call — sized for a conforming reply at ADR-0061's
    /// maximum bounds. Per ADR-0056 a clear `MaxTokens` breach is
    /// a prompt-side concern, not a retry trigger.
    /// </summary>
    private const int MaxOutputTokens = 4096;

    /// <summary>Maximum distinct templates embedded per request (most-frequent first).</summary>
    private const int MaxTemplates = 60;

    /// <summary>Maximum example lines embedded per request.</summary>
    private const int MaxExampleLines = 40;

    /// <summary>
    /// Per-item display cap, in characters. The evidence is already collector-bounded
    /// (ADR-0042 / ADR-0043 / ADR-0048), but nothing upstream bounds label <i>description</i>
    /// strings or template length in characters, so this seam applies its own cap.
    /// </summary>
    public const int MaxEvidenceItemChars = 1_536;

    /// <summary>Terminal marker appended when an item is clipped.</summary>
    private const string TruncationMarker = "…";

    /// <summary>
    /// Lowest index <see cref="BoundEvidenceItem"/> searches for whitespace (the last tenth
    /// of the cap), preferring the last space inside that window as the cut point. When the
    /// window holds no whitespace the item gets a token-safe hard cut instead.
    /// </summary>
    private const int WhitespaceSearchFloor = MaxEvidenceItemChars - (MaxEvidenceItemChars / 10);

    /// <summary>
    /// Case-insensitive matching plus the explicit JsonPropertyName attributes means "DisplayName"
    /// or "displayname" from the model still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonReadOptions = new()
    {
        // The prompt's contract is camelCase; deserialization honors that explicit policy
        // rather than whatever DTOs a caller happens to ship.
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly ILLMProvider _llm;
    private readonly ILogger<PlaybookSynthesizer> _logger;
    private readonly string _systemPrompt;
    private readonly TimeProvider _clock;

    public PlaybookSynthesizer(
        ILLMProvider llm,
        ILogger<PlaybookSynthesizer> logger,
        string? systemPrompt = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(llm);
        ArgumentNullException.ThrowIfNull(logger);

        _llm = llm;
        _logger = logger;

        // Tests inject a prompt directly; production embeds the shipped resource. The
        // raw resource is parsed for its version marker, which is then stripped so the
        // otherwise-unused marker line never reaches the model.
        string rawPrompt = systemPrompt ?? PromptLoader.LoadRaw("playbook-synthesis.md");
        // An injected prompt is used verbatim, with no stripping, while the version is still
        // parsed from it; a test prompt without a marker therefore reports version 1 and logs the
        // missing-marker warning.
        _systemPrompt = systemPrompt ?? PromptLoader.StripVersionComment(rawPrompt);
        _clock = timeProvider ?? TimeProvider.System;
        // PromptVersion is read from the raw text, before stripping, because the stripped prompt
        // no longer holds the marker.
        PromptVersion = ParsePromptVersion(rawPrompt);
    }

    /// <inheritdoc />
    public int PromptVersion { get; }

    /// <inheritdoc />
    public async Task<SynthesisAttempt> SynthesizeAsync(
        PlaybookSynthesisRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        string userTurn = BuildUserTurn(request);
        // The timestamp is taken after building the user turn, so prompt construction is not
        // counted in elapsed time.
        long startTimestamp = _clock.GetTimestamp();

        // Minted unconditionally so every attempt, failures included, carries its own call id.
        Guid synthesisCallId = Guid.NewGuid();

        LlmResponse response;
        try
        {
            // Deliberately no re-redaction pass: the shipped inputs are already-redacted
            // derived views and carry no tenant tokens by construction.
            response = await _llm.CompleteAsync(
                LlmPurpose.PlaybookSynthesis,
                _systemPrompt,
                [ChatMessage.User(userTurn)],
                maxTokens: MaxOutputTokens,
                // Per-request detector label, so the call is recorded under this label.
                options: new LlmRequestOptions(DetectorLabel: request.DetectorLabel),
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A synthesis failure must cost the analyst nothing but a shot at Tier 1 on
            // this request. Cancellation propagates; every other failure degrades.
            LogSynthesisCallFailed(request.DetectorLabel, ex);
            // Failed attempts still report elapsed time, the prompt length and the call id, with
            // no usage, since there was no response.
            return new SynthesisAttempt(null, SynthesisDisposition.Failed, null, _clock.GetElapsedTime(startTimestamp), userTurn.Length, synthesisCallId);
        }

        // Usage may be absent; then only the completed log line is skipped, and interpretation
        // still goes ahead.
        if (response.Usage is not null)
        {
            LogSynthesisCompleted(request.DetectorLabel, response.Usage.InputTokens, response.Usage.OutputTokens, response.StopReason);
        }

        // Only the label and token counts above are logged; the reply content is never logged verbatim.
        var (playbook, disposition) = Interpret(request, response.Content);
        // Elapsed time is measured after interpretation, so it covers parsing and the guard as
        // well as the call.
        return new SynthesisAttempt(playbook, disposition, response.Usage, _clock.GetElapsedTime(startTimestamp), userTurn.Length, synthesisCallId);
    }

    /// <summary>
    /// Interprets the model's reply into a disposition. Internal for unit testing —
    /// every branch here is reachable without an endpoint or credentials.
    /// </summary>
    internal (AnalysisPlaybook? Playbook, SynthesisDisposition Disposition) Interpret(
        PlaybookSynthesisRequest request,
        string rawReply)
    {
        string json = ExtractJsonObject(rawReply);
        // An empty result means the reply was blank or held no '{'; a truncated object still comes
        // back non-empty and fails in the deserializer below.
        if (json.Length == 0)
        {
            LogSynthesisUnparseable(request.DetectorLabel, "reply contained no JSON object");
            return (null, SynthesisDisposition.Unparseable);
        }

        SynthesisReply? reply;
        try
        {
            reply = JsonSerializer.Deserialize<SynthesisReply>(json, JsonReadOptions);
        }
        catch (JsonException ex)
        {
            LogSynthesisUnparseable(request.DetectorLabel, ex.Message);
            return (null, SynthesisDisposition.Unparseable);
        }

        // The literal JSON null cannot reach here, because extraction always returns text starting
        // with '{'; this check only guards the deserializer's nullable result.
        if (reply is null)
        {
            LogSynthesisUnparseable(request.DetectorLabel, "reply deserialized to null");
            return (null, SynthesisDisposition.Unparseable);
        }

        // Insufficient is checked before any field, so a reply with "insufficient": true is never
        // mapped even if it also carries playbook fields.
        if (reply.Insufficient)
        {
            LogSynthesisInsufficient(request.DetectorLabel);
            // Only the label is logged.
            return (null, SynthesisDisposition.Insufficient);
        }

        // A bare {} deserializes with Insufficient false and no fields, so it ends here as
        // Unparseable.
        AnalysisPlaybook? playbook = TryMap(request, reply);
        if (playbook is null)
        {
            LogSynthesisUnparseable(request.DetectorLabel, "reply was missing the required displayName / promptAddendum");
            // A reply that parsed as JSON but broke the core contract reads as a
            // structural violation, exactly like any other Unparseable shape above.
            return (null, SynthesisDisposition.Unparseable);
        }

        // The guard runs only on a fully mapped playbook, so a guard rejection means the reply was
        // structurally valid.
        if (!SynthesizedPlaybookGuard.IsClean(playbook, out string? rejection))
        {
            // A null rejection reason is logged as "unspecified" so the log template always has a
            // value.
            LogSynthesisRejectedByGuard(request.DetectorLabel, rejection ?? "unspecified");
            return (null, SynthesisDisposition.GuardRejected);
        }

        return (playbook, SynthesisDisposition.Succeeded);
    }

    private static AnalysisPlaybook? TryMap(PlaybookSynthesisRequest request, SynthesisReply reply)
    {
        // DisplayName and PromptAddendum are the contract's only required fields; the rest
        // degrade to empty rather than failing the whole synthesis.
        string displayName = (reply.DisplayName ?? string.Empty).Trim();
        string promptAddendum = (reply.PromptAddendum ?? string.Empty).Trim();
        // A whitespace-only name or addendum counts as missing, since both are trimmed before the
        // length check.
        if (displayName.Length == 0 || promptAddendum.Length == 0)
        {
            // Structural contract failure — keeps IsClean able
            // to assume a non-empty addendum below.
            return null;
        }

        // The key is always derived from the label, never taken from the model's own
        // "key" field: two labels could otherwise collide onto one key, and the key must
        // read as an alias of this label (operator-pinned derivation).
        string key = DeriveKey(request.DetectorLabel);

        // Priors missing a pattern or severity are dropped one by one rather than failing the
        // playbook; the rest are kept in reply order.
        var severityPriors = (reply.SeverityPriors ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p.Pattern) && !string.IsNullOrWhiteSpace(p.Severity))
            .Select(p => new Garneno.Core.Analysis.SeverityPrior(
                p.Pattern!.Trim(),
                NormalizeSeverity(p.Severity!),
                p.SuppressAsNoise))
            .ToArray();

        return new AnalysisPlaybook(
            Key: key,
            DisplayName: displayName,
            Aliases: CleanList(reply.Aliases),
            PromptAddendum: promptAddendum,
            KnownIssues: CleanList(reply.KnownIssues),
            CorrelationHints: CleanList(reply.CorrelationHints),
            SeverityPriors: severityPriors,
            SuggestedFollowUps: CleanList(reply.SuggestedFollowUps),
            Version: SynthesizedPlaybookVersion);
    }

    /// <summary>
    /// Derives the playbook key from the detector label as the operator pinned:
    /// <c>synthesized-</c> plus the normalized label with spaces turned into hyphens
    /// (the <c>invoke test</c> → <c>invoke-test</c> example).
    /// </summary>
    private static string DeriveKey(string detectorLabel)
    {
        string normalizedLabel = EmbeddedAnalysisPlaybookRegistry.Normalize(detectorLabel);
        // A label that normalizes to empty still yields a key, the bare "synthesized", so every
        // such label shares that one key.
        return normalizedLabel.Length == 0
            ? "synthesized"
            : "synthesized-" + normalizedLabel.Replace(' ', '-');
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace; any severity not listed, e.g. "debug" or
    /// "fatal", maps to "Info", so the result is always one of four values.
    /// </summary>
    private static string NormalizeSeverity(string severity) => severity.Trim().ToLowerInvariant() switch
    {
        "critical" => "Critical",
        "error" => "Error",
        "warning" or "warn" => "Warning",
        "info" or "information" or "informational" => "Info",
        _ => "Info",
    };

    private static string[] CleanList(IReadOnlyList<string>? items)
    {
        // Blank entries are dropped and the rest trimmed; null and empty both give an empty array,
        // never null.
        return items is null || items.Count == 0
            ? []
            : items.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();
    }

    /// <summary>
    /// Renders the evidence corpus as the single user turn. The corpus is detection
    /// badges over already-redacted views (templates, regions, examples) plus the
    /// session's aggregate shape (sizes, time span, severity/entity distributions) —
    /// never raw lines and never tenant tokens. Internal for unit testing.
    /// </summary>
    internal static string BuildUserTurn(PlaybookSynthesisRequest request)
    {
        var sb = new StringBuilder(capacity: 1_024);
        // The label is trimmed but not bounded; only the description and the evidence lists go
        // through BoundEvidenceItem.
        sb.Append("DETECTED LOG TYPE LABEL: ").Append(request.DetectorLabel.Trim()).Append('\n');

        if (!string.IsNullOrWhiteSpace(request.DetectorDescription))
        {
            sb.Append("DETECTOR DESCRIPTION: ").Append(BoundEvidenceItem(request.DetectorDescription)).Append('\n');
        }

        // Session stats come after the identity fields and before the evidence lists:
        // they establish file scope, scale, and time for the whole corpus without
        // claiming any single list's derivation below.
        AppendSessionStats(sb, request);

        // TEMPLATES and EXAMPLES arrive already masked; every item is bounded by
        // BoundEvidenceItem before it is embedded.
        sb.Append('\n').Append("REPRESENTATIVE TEMPLATES (tokenized, identity-free; ×N = occurrence count):\n");
        AppendBoundedList(sb, request.TemplateSamples, MaxTemplates, request.TemplateOccurrences);

        sb.Append('\n').Append("EXAMPLE LINES (tokenized, identity-free):\n");
        AppendBoundedList(sb, request.ExampleLines, MaxExampleLines);

        sb.Append('\n').Append("Produce the strict JSON playbook for this type, or {\"insufficient\": true} ")
          .Append("if the evidence is too thin to specialize. Output JSON only.");

        return sb.ToString();
    }

    /// <summary>
    /// Emits the optional SESSION STATS block: aggregate, evidence-free shape of the
    /// corpus (sizes, time span, severity and entity distributions). Every value is
    /// already safe to embed by the time it arrives here, so nothing is re-shifted or
    /// re-masked. The block is omitted entirely when the caller supplied no stats
    /// (a synthesis path without scan context stays byte-unchanged).
    /// </summary>
    private static void AppendSessionStats(StringBuilder sb, PlaybookSynthesisRequest request)
    {
        // The block is shown if any one stat is present; an empty file list or distribution does
        // not count, so such input leaves the turn byte-unchanged.
        bool any = request.TotalLineCount.HasValue
            || request.SessionStartUtc.HasValue
            || request.SessionEndUtc.HasValue
            || request.SourceFileNames is { Count: > 0 }
            || request.SeverityDistribution is { Count: > 0 }
            || request.EntityTypeCounts is { Count: > 0 };
        if (!any)
        {
            return;
        }

        sb.Append('\n').Append("SESSION STATS (aggregate shape of the evidence corpus):\n");

        if (request.SourceFileNames is { Count: > 0 } files)
        {
            // All file names are joined first and bounded as one item, so a long list is clipped
            // as a whole rather than per name.
            sb.Append("- source files: ").Append(BoundEvidenceItem(string.Join(", ", files))).Append('\n');
        }

        if (request.TotalLineCount is { } totalLines)
        {
            sb.Append("- total parsed lines: ")
              .Append(totalLines.ToString("N0", CultureInfo.InvariantCulture))
              .Append('\n');
        }

        // The span is written only when both ends are present; a lone start or end counts toward
        // showing the block but prints no span line.
        if (request.SessionStartUtc is { } start && request.SessionEndUtc is { } end)
        {
            sb.Append("- UTC time span: ")
              .Append(start.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
              .Append(" → ")
              .Append(end.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
              .Append('\n');
        }

        if (request.SeverityDistribution is { Count: > 0 } severities)
        {
            sb.Append("- severity distribution (template-matched lines): ")
              .Append(BoundEvidenceItem(FormatCounts(severities)))
              .Append('\n');
        }

        if (request.EntityTypeCounts is { Count: > 0 } entities)
        {
            sb.Append("- distinct entities by type: ")
              .Append(BoundEvidenceItem(FormatCounts(entities)))
              .Append('\n');
        }
    }

    /// <summary>
    /// Renders a count map highest-first with a stable key tiebreak, so an identical
    /// corpus always produces byte-identical badge text (the synthesis input hash
    /// depends on it).
    /// </summary>
    private static string FormatCounts(IReadOnlyDictionary<string, long> counts) => string.Join(", ",
        counts.OrderByDescending(kv => kv.Value)
              .ThenBy(kv => kv.Key, StringComparer.Ordinal)
              .Select(kv => $"{kv.Key}={kv.Value.ToString("N0", CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// Appends up to <paramref name="max"/> non-empty items, each clipped to
    /// <see cref="MaxEvidenceItemChars"/> characters.
    /// </summary>
    /// <param name="occurrences">
    /// Optional <b>index-aligned</b> occurrence counts ("×N" prefix per item). Entries
    /// that are zero, or an index beyond the count list, emit no prefix.
    /// </param>
    private static void AppendBoundedList(StringBuilder sb, IReadOnlyList<string> items, int max, IReadOnlyList<long>? occurrences = null)
    {
        // An empty list still prints its header with "(none provided)" so the user turn always
        // keeps the same section layout.
        if (items.Count == 0)
        {
            sb.Append("(none provided)\n");
            return;
        }

        int emitted = 0;
        for (int i = 0; i < items.Count; i++)
        {
            string item = items[i];
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }

            // The count prefix is written outside BoundEvidenceItem, so clipping a long
            // item never eats it.
            sb.Append("- ");
            // Counts are matched to items by original index, not by emitted position, so a skipped
            // blank item also skips its count and the alignment holds.
            if (occurrences is not null && i < occurrences.Count && occurrences[i] > 0)
            {
                sb.Append("(×").Append(occurrences[i].ToString("N0", CultureInfo.InvariantCulture)).Append(") ");
            }
            sb.Append(BoundEvidenceItem(item)).Append('\n');
            // Only non-blank items count toward max, so blanks never use up the 60-template or
            // 40-line budget; reaching max stops the loop at once.
            if (++emitted >= max)
            {
                break;
            }
        }

        // A list holding only blank entries reads the same as an empty list, so the model never
        // sees a header with nothing under it.
        if (emitted == 0)
        {
            sb.Append("(none provided)\n");
        }
    }

    /// <summary>
    /// Bounds <paramref name="item"/> to <see cref="MaxEvidenceItemChars"/> characters,
    /// cutting at whitespace where one exists within a search window (long templates are
    /// whitespace-dense; a whitespace-free blob gets a token-safe hard cut).
    /// </summary>
    public static string BoundEvidenceItem(string item)
    {
        ArgumentNullException.ThrowIfNull(item);
        string trimmed = item.Trim();
        // Items at or under the cap, after trimming, pass through unchanged and get no marker, so
        // a 1536-character item is returned as is.
        if (trimmed.Length <= MaxEvidenceItemChars)
        {
            return trimmed;
        }

        // With a one-character marker, cutLimit is 1535: the clipped text plus the marker never
        // exceeds MaxEvidenceItemChars, e.g. a 2000-character item becomes at most 1535 characters
        // and then the marker.
        int cutLimit = MaxEvidenceItemChars - TruncationMarker.Length;
        int cut = -1;
        // The scan starts one below cutLimit so a whitespace cut leaves room for the marker; it
        // stops at WhitespaceSearchFloor (1536 - 153 = 1383), so at most the last tenth of the cap
        // is searched and at most about 150 characters of content are lost to a soft cut.
        for (int i = cutLimit - 1; i >= WhitespaceSearchFloor; i--)
        {
            if (char.IsWhiteSpace(trimmed[i]))
            {
                cut = i;
                break;
            }
        }

        if (cut < 0)
        {
            // No whitespace inside the search window: fall back to a token-safe cut
            // rather than a mid-token one.
            cut = TokenizerSafeCut.FindCutWithinNames(trimmed, cutLimit);
        }

        // The kept prefix is trimmed at its end so the marker sits directly after the last word; a
        // cut at index i keeps characters 0 through i-1 and drops the whitespace at i.
        return string.Concat(trimmed.AsSpan(0, cut).TrimEnd(), TruncationMarker);
    }

    private int ParsePromptVersion(string systemPrompt)
    {
        Match match = PromptVersionMarker().Match(systemPrompt);
        // NumberStyles.None accepts digits only, and the regex limits them to nine, so the value
        // always fits in an int; zero is rejected by the version >= 1 test.
        if (match.Success
            && int.TryParse(match.Groups["version"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int version)
            && version >= 1)
        {
            return version;
        }

        // Degraded, not fatal: a missing marker must not break synthesis, but it silently
        // disables the ADR-0061 item-3 prompt-bump expiry of 'insufficient'
        // negatives. A prompt edit that drops the marker would otherwise regress with zero
        // signal — log that loudly rather than swallow it.
        LogPromptVersionMarkerMissing();
        // Falling back to 1 keeps synthesis working but makes every cached negative look current,
        // which is why the warning is logged.
        return 1;
    }

    private static string ExtractJsonObject(string reply)
    {
        if (string.IsNullOrWhiteSpace(reply))
        {
            return string.Empty;
        }

        // The prompt asks for bare JSON, but tolerate prose or a markdown fence around the
        // object: take the balanced {...} span. String-literal aware, so a brace inside a
        // quoted value cannot unbalance the scan.
        ReadOnlySpan<char> text = reply.AsSpan();
        // The scan begins at the first '{' in the reply, so a brace in prose before the real
        // object becomes the start and the extracted span will likely fail to parse.
        int start = text.IndexOf('{');
        if (start < 0)
        {
            return string.Empty;
        }

        int depth = 0;
        bool inString = false;
        bool escaped = false;
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            // Inside a string only the escape and closing-quote states change; braces are skipped
            // so they never alter depth.
            if (inString)
            {
                // A backslash escapes exactly the next character, so an escaped quote such as \"
                // does not end the string.
                if (escaped)
                {
                    escaped = false;
                }
                else if (c == '\\')
                {
                    escaped = true;
                }
                else if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (c == '"')
            {
                inString = true;
            }
            else if (c == '{')
            {
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    // Returns the first balanced object only; any text after its closing brace,
                    // including a second object, is ignored.
                    return text.Slice(start, i - start + 1).ToString();
                }
            }
        }

        // A truncated reply (output budget hit mid-object) never balances — hand back the
        // raw tail so the caller's parse fails visibly rather than silently guessing.
        return text[start..].ToString();
    }

    // --- Logging (LoggerMessage source generators; payloads are never logged) ---

    [LoggerMessage(
        EventId = 6601,
        Level = LogLevel.Debug,
        Message = "Playbook synthesis completed for '{Label}': {InputTokens} in / {OutputTokens} out (stop={StopReason}).")]
    private partial void LogSynthesisCompleted(string label, int inputTokens, int outputTokens, string? stopReason);

    /// <summary>
    /// This message says a negative is cached, but the caching itself happens in the caller.
    /// </summary>
    [LoggerMessage(
        EventId = 6602,
        Level = LogLevel.Information,
        Message = "Playbook synthesis returned 'insufficient' for '{Label}'; caching a negative result.")]
    private partial void LogSynthesisInsufficient(string label);

    [LoggerMessage(
        EventId = 6603,
        Level = LogLevel.Warning,
        Message = "Playbook synthesis reply for '{Label}' was unusable ({Detail}); falling back to the generic path.")]
    private partial void LogSynthesisUnparseable(string label, string detail);

    [LoggerMessage(
        EventId = 6604,
        Level = LogLevel.Warning,
        Message = "Playbook synthesis for '{Label}' was rejected by the identity guard ({Reason}); discarding the result.")]
    private partial void LogSynthesisRejectedByGuard(string label, string reason);

    [LoggerMessage(
        EventId = 6605,
        Level = LogLevel.Warning,
        Message = "Playbook synthesis LLM call failed for '{Label}'; falling back to the generic path.")]
    private partial void LogSynthesisCallFailed(string label, Exception exception);

    [LoggerMessage(
        EventId = 6606,
        Level = LogLevel.Warning,
        Message = "The synthesis system prompt carries no parseable '<!-- version: N -->' marker; assuming prompt version 1. Prompt-bump expiry of cached negatives will not fire until the marker is restored.")]
    private partial void LogPromptVersionMarkerMissing();

    /// <summary>
    /// NonBacktracking gives linear-time matching on the prompt text; the optional whitespace lets
    /// "&lt;!--version:3--&gt;" and "&lt;!-- version: 3 --&gt;" both match.
    /// </summary>
    [GeneratedRegex(@"<!--\s*version:\s*(?<version>\d{1,9})\s*-->", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex PromptVersionMarker();

    /// <summary>
    /// The model's strict JSON contract: <c>insufficient</c> (or <c>{}</c> from a
    /// degraded reply) means no specialization this time; otherwise the playbook
    /// fields, mapped onto <see cref="AnalysisPlaybook"/> with the derived key.
    /// </summary>
    /// <param name="Insufficient">True when the model judged the evidence too thin to specialize.</param>
    /// <param name="Key">Optional; the agent always re-derives the key from the detector label.</param>
    private sealed record SynthesisReply(
        [property: JsonPropertyName("insufficient")] bool Insufficient,
        [property: JsonPropertyName("key")] string? Key,
        [property: JsonPropertyName("displayName")] string? DisplayName,
        [property: JsonPropertyName("aliases")] IReadOnlyList<string>? Aliases,
        [property: JsonPropertyName("promptAddendum")] string? PromptAddendum,
        [property: JsonPropertyName("knownIssues")] IReadOnlyList<string>? KnownIssues,
        [property: JsonPropertyName("correlationHints")] IReadOnlyList<string>? CorrelationHints,
        [property: JsonPropertyName("severityPriors")] IReadOnlyList<RawSeverityPrior>? SeverityPriors,
        [property: JsonPropertyName("suggestedFollowUps")] IReadOnlyList<string>? SuggestedFollowUps);

    /// <summary>
    /// SuppressAsNoise defaults to false when the model omits it.
    /// </summary>
    private sealed record RawSeverityPrior(
        [property: JsonPropertyName("pattern")] string? Pattern,
        [property: JsonPropertyName("severity")] string? Severity,
        [property: JsonPropertyName("suppressAsNoise")] bool SuppressAsNoise);
}
