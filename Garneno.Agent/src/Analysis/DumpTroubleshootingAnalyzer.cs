/*
 * Turns one parsed crash-dump input into finding cards through a single LLM call. The constructor
 * fixes the system prompt once. AnalyzeAsync builds a plain-text user turn from the dump's fields,
 * stack, hang summary, parser warnings and a length-capped transcript, then sends it. The reply is
 * parsed starting at its first '[' and built into cards, with output-budget truncation reported as
 * a leading warning. After a reply arrives, a "completed" audit row is written; when the provider
 * throws LlmException, an "error" row is written on an uncancellable token and a skip result is
 * returned instead.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Investigation;
using Garneno.Core.Models;
using Garneno.Llm;
using Microsoft.Extensions.Logging;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Deep-Forensics first pass for a Windows crash dump (.dmp). Parses the
/// debugger's findings and asks the LLM — under the <c>windows-crash-dump</c>
/// playbook — to turn them into one specific, attributed <c>dump</c> finding.
/// Valid cards are salvaged from a truncated reply.
///
/// <para>A capped raw <c>!analyze -v</c> transcript rides along as supporting
/// evidence next to the recognised fields.</para>
/// </summary>
public sealed class DumpTroubleshootingAnalyzer : IDumpTroubleshootingAnalyzer
{
    /// <summary>Stable playbook key the deep-forensics pass scopes by.</summary>
    internal const string PlaybookKey = "windows-crash-dump";

    /// <summary>Soft cap on the raw debugger transcript sent to the model.</summary>
    internal const int MaxRawTranscriptChars = 16_000;

    /// <summary>
    /// <c>LlmResponse.StopReason</c> value meaning the reply was truncated at
    /// the model's <c>max_tokens</c> budget.
    /// </summary>
    private const string MaxTokensStopReason = "max_tokens";

    private readonly ILLMProvider _llm;
    /// <summary>
    /// Resolved once in the constructor and reused unchanged for every AnalyzeAsync call.
    /// </summary>
    private readonly string _systemPrompt;
    private readonly int _maxOutputTokens;
    private readonly IAuditLog _auditLog;

    /// <summary>
    /// <paramref name="llm"/> must be non-null. <paramref name="playbooks"/>
    /// contributes the active <see cref="PlaybookKey"/> addendum;
    /// <paramref name="systemPrompt"/> overrides the composed prompt outright.
    /// </summary>
    public DumpTroubleshootingAnalyzer(
        ILLMProvider llm,
        IAnalysisPlaybookRegistry? playbooks = null,
        string? systemPrompt = null,
        int maxOutputTokens = 4096,
        IAuditLog? auditLog = null)
    {
        ArgumentNullException.ThrowIfNull(llm);
        _llm = llm;
        // An explicit systemPrompt wins outright, so the playbooks registry is not consulted at
        // all in that case.
        _systemPrompt = systemPrompt ?? ComposePrompt(playbooks);
        _maxOutputTokens = maxOutputTokens;
        // Substituting the no-op log lets every audit call below run without null checks.
        _auditLog = auditLog ?? NoOpAuditLog.Instance;
    }

    /// <inheritdoc />
    public async Task<FirstPassResult> AnalyzeAsync(DumpTroubleshootingInput dump, CancellationToken ct)
    {
        var userTurn = BuildUserTurn(dump);
        LlmResponse reply;
        try
        {
            // Each call is a single user message with no prior history, so every analysis stands
            // alone; ct reaches the provider call.
            reply = await _llm.CompleteAsync(_systemPrompt, [ChatMessage.User(userTurn)], maxTokens: _maxOutputTokens, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (LlmException ex)
        {
            // Only LlmException is turned into a skip result; any other exception from the
            // provider propagates out of AnalyzeAsync.
            return await BuildSkipResultAsync(dump, ex).ConfigureAwait(false);
        }

        // Cards are parsed before the audit row is written so the row can record how many
        // survived.
        var (cards, warnings) = ParseCards(reply.Content, reply.StopReason);
        await EmitCompletedAsync(dump, cards.Count, reply.Usage.InputTokens, reply.Usage.OutputTokens, ct).ConfigureAwait(false);
        return new FirstPassResult(cards, warnings, reply.Usage.InputTokens, reply.Usage.OutputTokens);
    }

    // ------- prompt composition -----------------------------------------

    private static string ComposePrompt(IAnalysisPlaybookRegistry? playbooks)
    {
        var baseText = PromptLoader.Load("dump-analysis.md");
        // Null when no registry was given or it has no entry for the key, in which case no
        // addendum text is passed on.
        var active = playbooks?.GetByKey(PlaybookKey);
        return FirstPassAnalyzer.ComposeSystemPrompt(baseText, active?.PromptAddendum);
    }

    /// <summary>
    /// Sections come in a fixed order: header, kind, recognised fields, stack, hang summary, parser
    /// warnings, transcript. Blank sections are left out, except the transcript section.
    /// </summary>
    private static string BuildUserTurn(DumpTroubleshootingInput dump)
    {
        var sb = new StringBuilder();
        sb.Append("DUMP ANALYSIS\n");
        sb.Append(CultureInfo.InvariantCulture, $"Kind: {dump.KindLabel}\n");
        // Each field line is written only for a non-blank value and is trimmed, so ProcessName "
        // app.exe " becomes "ProcessName: app.exe" and a blank FaultingModule adds no line.
        AppendField(sb, "BugCheckCode", dump.BugCheckCode);
        AppendField(sb, "FaultingModule", dump.FaultingModule);
        AppendField(sb, "ProbablyCausedBy", dump.ProbablyCausedBy);
        AppendField(sb, "ExceptionCode", dump.ExceptionCode);
        AppendField(sb, "ExceptionName", dump.ExceptionName);
        AppendField(sb, "ProcessName", dump.ProcessName);
        AppendField(sb, "FaultingThreadId", dump.FaultingThreadId);
        AppendField(sb, "SymbolName", dump.SymbolName);
        AppendField(sb, "FailureBucketId", dump.FailureBucketId);

        // The pattern needs a non-null list with at least one element, so an empty list adds no
        // heading.
        if (dump.StackFrames is { Count: > 0 })
        {
            sb.Append("\nFaulting thread stack (top frames):\n");
            foreach (var frame in dump.StackFrames)
                sb.Append(CultureInfo.InvariantCulture, $"  {frame}\n");
        }

        if (!string.IsNullOrWhiteSpace(dump.HangSummary))
        {
            // Present for a hang dump: the blocked thread, its wait chain and
            // thread stacks.
            sb.Append("\nHang summary (blocked thread + wait chain + thread stacks):\n");
            sb.Append(dump.HangSummary.Trim());
            sb.Append('\n');
        }

        if (dump.Warnings is { Count: > 0 })
        {
            sb.Append("\nParser warnings:\n");
            foreach (var w in dump.Warnings)
                sb.Append(CultureInfo.InvariantCulture, $"  - {w}\n");
        }

        // This heading is always written; BoundTranscript supplies a placeholder when nothing was
        // captured, so the model sees the absence explicitly.
        sb.Append("\nRaw debugger transcript (!analyze -v):\n");
        var (rawText, truncated) = BoundTranscript(dump.RawAnalyzeText);
        sb.Append(rawText);
        if (truncated)
            sb.Append(CultureInfo.InvariantCulture, $"\n[transcript truncated to {MaxRawTranscriptChars} chars — the structured fields above carry the headline attribution]");

        return sb.ToString();
    }

    private static void AppendField(StringBuilder sb, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            sb.Append(CultureInfo.InvariantCulture, $"{label}: {value.Trim()}\n");
    }

    /// <summary>
    /// Null or empty text gives a placeholder and no truncation; text up to MaxRawTranscriptChars
    /// passes unchanged. Longer text is cut at the index TokenizerSafeCut.FindCut returns for that
    /// limit. A 20,000-char transcript is therefore shortened and flagged truncated, and a cut of 0
    /// replaces the whole text with a marker.
    /// </summary>
    private static (string text, bool truncated) BoundTranscript(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return ("(no transcript captured)", false);
        if (raw.Length <= MaxRawTranscriptChars)
            return (raw, false);
        var cut = TokenizerSafeCut.FindCut(raw, MaxRawTranscriptChars);
        return cut == 0
            ? ("[long token elided]", true)
            : (raw[..cut], true);
    }

    // ------- response parsing -------------------------------------------

    private static readonly JsonSerializerOptions JsonReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Every property is nullable so a card missing keys still binds and BuildCard can decide what
    /// to keep. BuildCard takes the icon from the parsed severity, not from the Icon field.
    /// </summary>
    private sealed record RawCard(
        string? Id,
        string? Title,
        string? Severity,
        string? Icon,
        string? Markdown,
        IReadOnlyList<string>? SuggestedQuestions,
        string? Scope);

    /// <summary>
    /// Returns cards plus warnings, never throwing on malformed output. Example:
    /// "```json\n[{...}]\n```" has its fences stripped, and the array from the first '[' goes to
    /// CardArraySalvage, which yields the raw cards and a truncated flag.
    /// </summary>
    private static (IReadOnlyList<FindingCard> cards, IReadOnlyList<string> warnings) ParseCards(
        string modelOutput,
        string? stopReason)
    {
        var trimmed = StripJsonFences(modelOutput);

        var firstBracket = trimmed.IndexOf('[', StringComparison.Ordinal);
        // With no '[' there is nothing to salvage; the single warning blames the output budget
        // when the stop reason was max_tokens, otherwise the reply format.
        if (firstBracket < 0)
        {
            var budgetStarved = string.Equals(stopReason, MaxTokensStopReason, StringComparison.Ordinal);
            var preamble = budgetStarved
                ? OutputBudgetWarning(salvagedCount: 0)
                : "LLM reply did not contain a JSON array.";
            return (Array.Empty<FindingCard>(), new[] { preamble });
        }

        // JsonReadOptions binds property names case-insensitively, so "title" and "Title" both
        // fill RawCard.Title.
        var (rawCards, truncated) = CardArraySalvage.Salvage<RawCard>(
            trimmed.AsSpan(firstBracket), JsonReadOptions);

        var cards = new List<FindingCard>();
        var warnings = new List<string>();
        foreach (var raw in rawCards)
        {
            var (card, warning) = BuildCard(raw);
            if (card is not null) cards.Add(card);
            else if (warning is not null) warnings.Add(warning);
        }

        // Either signal counts as budget truncation; inserting at index 0 puts the banner text
        // ahead of any per-card drop warnings, with the count of cards actually kept.
        if (truncated || string.Equals(stopReason, MaxTokensStopReason, StringComparison.Ordinal))
            warnings.Insert(0, OutputBudgetWarning(cards.Count));

        return (cards, warnings);
    }

    /// <summary>
    /// A card is dropped only when title, id and body are all blank; any one of them keeps it.
    /// </summary>
    private static (FindingCard? card, string? warning) BuildCard(RawCard raw)
    {
        if (string.IsNullOrWhiteSpace(raw.Title)
            && string.IsNullOrWhiteSpace(raw.Id)
            && string.IsNullOrWhiteSpace(raw.Markdown))
        {
            return (null, "Card dropped: no content (missing title, id, and body).");
        }

        // Only "CrossSource" in any letter case selects CrossSource; null, blank or any other
        // value falls back to ThisDump.
        var resolvedScope = string.Equals(raw.Scope, nameof(CardScope.CrossSource), StringComparison.OrdinalIgnoreCase)
            ? CardScope.CrossSource
            : CardScope.ThisDump;
        var severity = FindingSeverityDisplay.ParseOrDefault(raw.Severity);
        // A blank id is replaced by the first 8 characters of a fresh GUID in "N" format (32 hex
        // digits, no hyphens), so each kept card still has an id.
        var card = new FindingCard(
            Id: string.IsNullOrWhiteSpace(raw.Id)
                ? Guid.NewGuid().ToString("N")[..8]
                : raw.Id.Trim(),
            Title: FindingTitleHygiene.Repair(raw.Title, raw.Id, raw.Markdown),
            Icon: FindingSeverityDisplay.GlyphFor(severity),
            MarkdownBody: raw.Markdown ?? string.Empty,
            Citations: Array.Empty<LineRef>(),
            SuggestedQuestions: raw.SuggestedQuestions ?? Array.Empty<string>(),
            InlineChart: null,
            Scope: resolvedScope,
            Severity: severity);
        return (card, null);
    }

    /// <summary>
    /// Trims first, then removes an opening fence through its first newline, which also drops a
    /// language tag such as "json". If no newline follows, the opening fence stays. A trailing
    /// fence loses its three backticks, so "```json\n[1]\n```" becomes "[1]\n".
    /// </summary>
    private static string StripJsonFences(string text)
    {
        var span = text.AsSpan().Trim();
        if (span.StartsWith("```".AsSpan(), StringComparison.Ordinal))
        {
            var firstNewline = span.IndexOf('\n');
            if (firstNewline >= 0) span = span[(firstNewline + 1)..];
        }
        if (span.EndsWith("```".AsSpan(), StringComparison.Ordinal))
        {
            span = span[..^3];
        }
        return span.ToString();
    }

    /// <summary>
    /// Plain-English remediation the analysis-output-budget-hit banner points
    /// at, tuned to the deep-forensics dump pass.
    /// </summary>
    private static string OutputBudgetWarning(int salvagedCount) =>
        string.Create(CultureInfo.InvariantCulture, $"Dump troubleshooting was truncated at the model's output limit — showing the {salvagedCount} finding(s) that completed. Increase the analysis output-token budget in Settings to get the rest.");

    /// <summary>
    /// The audit row is written with CancellationToken.None so the failure is recorded even if the
    /// caller has cancelled. The status code reads "?" when the exception carries none.
    /// </summary>
    private async Task<FirstPassResult> BuildSkipResultAsync(
        DumpTroubleshootingInput dump,
        LlmException ex)
    {
        var skipReason = ClassifySkipReason(ex);
        await _auditLog.AppendAsync(
            new AuditEntry(
                TimestampUtc: DateTimeOffset.UtcNow,
                Category: "first-pass",
                Action: "error",
                Subject: BuildAuditSubject(dump),
                Payload: new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["status_code"] = ex.StatusCode?.ToString(CultureInfo.InvariantCulture) ?? "?",
                    ["message"] = ex.Message,
                    ["skip_reason"] = skipReason,
                    ["exception_type"] = ex.GetType().Name,
                }),
            CancellationToken.None).ConfigureAwait(false);

        // The HTTP code appears in the user-facing warning only when present; token counts are
        // zero because no reply was received.
        var warning = ex.StatusCode is { } code
            ? string.Format(CultureInfo.InvariantCulture, "LLM request failed (HTTP {0}): {1}", code, ex.Message)
            : $"LLM request failed: {ex.Message}";
        return new FirstPassResult(
            Cards: Array.Empty<FindingCard>(),
            Warnings: new[] { warning },
            InputTokens: 0,
            OutputTokens: 0,
            SkipReason: skipReason);
    }

    private async Task EmitCompletedAsync(
        DumpTroubleshootingInput dump,
        int cardCount,
        int inputTokens,
        int outputTokens,
        CancellationToken ct)
    {
        // Unlike the error path, this write honours ct, so a cancellation here surfaces to the
        // caller after the reply was already parsed.
        await _auditLog.AppendAsync(
            new AuditEntry(
                TimestampUtc: DateTimeOffset.UtcNow,
                Category: "first-pass",
                Action: "completed",
                Subject: BuildAuditSubject(dump),
                Payload: new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["cards"] = cardCount.ToString(CultureInfo.InvariantCulture),
                    ["input_tokens"] = inputTokens.ToString(CultureInfo.InvariantCulture),
                    ["output_tokens"] = outputTokens.ToString(CultureInfo.InvariantCulture),
                }),
            ct).ConfigureAwait(false);
    }

    private async Task EmitErrorAsync(DumpTroubleshootingInput dump, string skipReason, string exceptionType)
    {
        // Uncancellable: an error row on the user-cancel path is the entire
        // diagnostic value.
        await _auditLog.AppendAsync(
            new AuditEntry(
                TimestampUtc: DateTimeOffset.UtcNow,
                Category: "first-pass",
                Action: "error",
                Subject: BuildAuditSubject(dump),
                Payload: new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["skip_reason"] = skipReason,
                    ["exception_type"] = exceptionType,
                }),
            CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Plain-English skip reason for the transcript card when the deep-forensics
    /// pass can't reach the model.
    /// </summary>
    private static string ClassifySkipReason(LlmException ex) => ex switch
    {
        LlmTransportException => "LLM unreachable",
        LlmAuthException => "LLM authentication failed",
        LlmRateLimitedException rl => rl.RetryAfter is { } delay
            ? string.Format(CultureInfo.InvariantCulture, "Rate-limited (retry in {0}s)", (int)delay.TotalSeconds)
            : "Rate-limited",
        LlmCreditsExhaustedException => "LLM credits exhausted",
        LlmServerException => "LLM server error",
        LlmContextOverflowException => "Dump too large for model context",
        LlmContentPolicyException cp => string.IsNullOrEmpty(cp.RefusalCategory)
            ? "Provider refused (content policy)"
            : string.Format(CultureInfo.InvariantCulture, "Provider refused (content policy — {0})", cp.RefusalCategory),
        _ => "LLM unavailable",
    };

    /// <summary>
    /// Prefers the trimmed process name, then the bug-check code, and falls back to a fixed label,
    /// so every audit row has a non-empty subject.
    /// </summary>
    private static string BuildAuditSubject(DumpTroubleshootingInput dump)
    {
        if (!string.IsNullOrWhiteSpace(dump.ProcessName))
            return string.Format(CultureInfo.InvariantCulture, "Dump troubleshooting: {0}", dump.ProcessName.Trim());
        if (!string.IsNullOrEmpty(dump.BugCheckCode))
            return string.Format(CultureInfo.InvariantCulture, "Dump troubleshooting: {0}", dump.BugCheckCode);
        return "Dump troubleshooting";
    }
}
