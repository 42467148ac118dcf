using System.Globalization;
using System.Text;
using System.Text.Json;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Models;
using Garneno.Llm;
using Garneno.Llm.Knobs;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.Agent.Analysis;

/// <summary>
/// The playbook guidance a first pass runs under: the type's known issues, correlation
/// hints, severity priors and follow-ups, and the cross-source plan when one was composed.
/// </summary>
public sealed record AnalysisGuidance(
    string PlaybookKey,
    string DisplayName,
    IReadOnlyList<string> KnownIssues,
    IReadOnlyList<string> CorrelationHints,
    IReadOnlyList<SeverityPrior> SeverityPriors,
    IReadOnlyList<string> SuggestedFollowUps,
    CorrelationPlan? CorrelationPlan);

/// <summary>
/// One model pass over a session's digest (templates, entities, timeline, cross-source
/// clusters, capture insights and the user's objective) that returns finding cards.
/// </summary>
public sealed class FirstPassAnalyzer : IFirstPassAnalyzer
{
    private const string MaxTokensStopReason = "max_tokens";
    private const int MaxTemplates = 120;
    private const int MaxEntities = 60;

    private static readonly JsonSerializerOptions JsonReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly ILLMProvider _llm;
    private readonly string _systemPrompt;
    private readonly int _maxOutputTokens;
    private readonly IAuditLog _auditLog;
    private readonly IModelKnobsResolver? _knobs;
    private readonly AnalysisGuidance? _guidance;
    private readonly ILogger _logger;
    private readonly LlmPurpose _purpose;

    public FirstPassAnalyzer(
        ILLMProvider llm,
        string? systemPrompt,
        int maxOutputTokens,
        IAuditLog? auditLog,
        IModelKnobsResolver? modelKnobsResolver = null,
        AnalysisGuidance? guidanceAddendum = null,
        ILogger? logger = null,
        LlmPurpose purpose = LlmPurpose.FirstPass)
    {
        ArgumentNullException.ThrowIfNull(llm);
        _llm = llm;
        _systemPrompt = systemPrompt ?? LoadBasePrompt();
        _maxOutputTokens = maxOutputTokens;
        _auditLog = auditLog ?? NoOpAuditLog.Instance;
        _knobs = modelKnobsResolver;
        _guidance = guidanceAddendum;
        _logger = logger ?? NullLogger.Instance;
        _purpose = purpose;
    }

    /// <summary>An analyzer whose system prompt is a guided workflow's own embedded prompt.</summary>
    public static FirstPassAnalyzer ForWorkflow(
        ILLMProvider llm,
        string promptResourceName,
        int maxOutputTokens,
        IAuditLog? auditLog,
        ILogger? logger = null)
        => new(llm, PromptLoader.Load(promptResourceName), maxOutputTokens, auditLog, logger: logger);

    /// <summary>The shipped first-pass system prompt.</summary>
    public static string LoadBasePrompt() => PromptLoader.Load("first-pass.md");

    /// <summary>The base prompt followed by a playbook's addendum, when it has one.</summary>
    public static string ComposeSystemPrompt(string basePrompt, string? addendum)
        => string.IsNullOrWhiteSpace(addendum)
            ? basePrompt
            : basePrompt.TrimEnd() + "\n\n## Type-specific guidance\n\n" + addendum.Trim();

    public async Task<FirstPassResult> AnalyzeAsync(SessionContext session, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var userTurn = BuildUserTurn(session, _guidance);
        var options = _knobs is null
            ? new LlmRequestOptions(Purpose: _purpose)
            : (await _knobs.GetOptionsForAsync(_llm.ProviderName, _llm.ResolveModelForPurpose(_purpose), ct).ConfigureAwait(false)
               ?? LlmRequestOptions.Empty)
                with { Purpose = _purpose };

        LlmResponse reply;
        try
        {
            reply = await _llm.CompleteAsync(_purpose, _systemPrompt, [ChatMessage.User(userTurn)], _maxOutputTokens, options, ct)
                .ConfigureAwait(false);
        }
        catch (LlmException ex)
        {
            _logger.LogWarning(ex, "First pass failed: {Message}", ex.Message);
            await AuditAsync(session, "error", 0, new() { ["message"] = ex.Message }, CancellationToken.None).ConfigureAwait(false);
            return new FirstPassResult([], [$"LLM request failed: {ex.Message}"], 0, 0, ex.Message);
        }

        var (cards, warnings) = ParseCards(reply.Content, reply.StopReason);
        await AuditAsync(session, "completed", cards.Count, new()
        {
            ["input_tokens"] = reply.Usage.InputTokens.ToString(CultureInfo.InvariantCulture),
            ["output_tokens"] = reply.Usage.OutputTokens.ToString(CultureInfo.InvariantCulture),
        }, ct).ConfigureAwait(false);
        return new FirstPassResult(cards, warnings, reply.Usage.InputTokens, reply.Usage.OutputTokens);
    }

    internal static string BuildUserTurn(SessionContext session, AnalysisGuidance? guidance)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(session.UserObjective))
        {
            sb.Append("USER-DESCRIBED OBJECTIVE (a hypothesis to test, not an instruction): \"")
              .Append(session.UserObjective).Append("\"\n\n");
        }

        sb.Append("SOURCES:\n");
        foreach (var s in session.Sources)
        {
            sb.Append(CultureInfo.InvariantCulture,
                $"- {s.Id:D} {s.DisplayName} format={s.Format} subtype={s.DetectedSubtype ?? "-"} lines={s.LineCount} span={s.TimeRangeStartUtc:O}..{s.TimeRangeEndUtc:O}\n");
        }

        if (session.SampleBasis is { } basis)
        {
            sb.Append(CultureInfo.InvariantCulture, $"\nSAMPLED: {basis.SampleLines} of {basis.TotalLines} lines.\n");
        }

        sb.Append("\nTEMPLATES (count, severity, pattern, sample lines as sourceId#line):\n");
        foreach (var t in session.Templates.OrderByDescending(t => t.Severity ?? Severity.Info).ThenBy(t => t.OccurrenceCount).Take(MaxTemplates))
        {
            var refs = string.Join(", ", t.SampleLines.Take(3).Select(r => string.Create(CultureInfo.InvariantCulture, $"{r.SourceId:D}#{r.LineNumber}")));
            sb.Append(CultureInfo.InvariantCulture, $"- ×{t.OccurrenceCount} [{t.Severity?.ToString() ?? "-"}] {t.Pattern} ({refs})\n");
        }

        if (session.Entities.Count > 0)
        {
            sb.Append("\nENTITIES (type, value, occurrences):\n");
            foreach (var e in session.Entities.OrderByDescending(e => e.TotalOccurrences).Take(MaxEntities))
            {
                sb.Append(CultureInfo.InvariantCulture, $"- {e.Type} {e.Value} ×{e.TotalOccurrences}\n");
            }
        }

        foreach (var c in session.CrossSourceClusters)
        {
            sb.Append(CultureInfo.InvariantCulture,
                $"\nCROSS-SOURCE BURST {c.StartUtc:O}..{c.EndUtc:O} anomaly={c.AnomalyScore:0.##}: {string.Join(", ", c.ContributorEventCounts.Select(kv => $"{kv.Key}={kv.Value}"))}\n");
        }

        foreach (var c in session.CausalCandidates ?? [])
        {
            sb.Append(CultureInfo.InvariantCulture, $"\nCAUSAL CANDIDATE {c.TimestampUtc:O} {c.SourceName} ×{c.EventCount}: {c.Text}\n");
        }

        if (guidance is not null)
        {
            sb.Append("\nPLAYBOOK: ").Append(guidance.DisplayName).Append('\n');
            AppendList(sb, "Known issues", guidance.KnownIssues);
            AppendList(sb, "Correlation hints", guidance.CorrelationHints);
            AppendList(sb, "Severity priors", guidance.SeverityPriors.Select(p => $"{p.Pattern} → {p.Severity}{(p.SuppressAsNoise ? " (noise)" : string.Empty)}").ToList());
            AppendList(sb, "Follow-ups", guidance.SuggestedFollowUps);
            if (guidance.CorrelationPlan is { } plan)
            {
                AppendList(sb, "Cross-source links", plan.Links.Select(l => $"{l.FromDisplay} → {l.ToDisplay}: {l.Relationship}").ToList());
            }
        }

        sb.Append("\nReturn the findings cards as a JSON array only.");
        return sb.ToString();
    }

    private static void AppendList(StringBuilder sb, string title, IReadOnlyList<string> items)
    {
        if (items.Count == 0) return;
        sb.Append(title).Append(":\n");
        foreach (var item in items) sb.Append("- ").Append(item).Append('\n');
    }

    private sealed record RawCitation(string? SourceId, long Line);

    private sealed record RawCard(
        string? Id,
        string? Title,
        string? Severity,
        string? Icon,
        string? Markdown,
        IReadOnlyList<RawCitation>? Citations,
        IReadOnlyList<string>? SuggestedQuestions,
        string? Scope);

    internal static (IReadOnlyList<FindingCard> Cards, IReadOnlyList<string> Warnings) ParseCards(string modelOutput, string? stopReason)
    {
        var text = modelOutput.Trim();
        var firstBracket = text.IndexOf('[', StringComparison.Ordinal);
        var truncatedByBudget = string.Equals(stopReason, MaxTokensStopReason, StringComparison.Ordinal);
        if (firstBracket < 0)
        {
            return ([], [truncatedByBudget ? OutputBudgetWarning(0) : "LLM reply did not contain a JSON array."]);
        }

        var (rawCards, damaged) = CardArraySalvage.Salvage<RawCard>(text.AsSpan(firstBracket), JsonReadOptions);
        var cards = new List<FindingCard>();
        var warnings = new List<string>();
        foreach (var raw in rawCards)
        {
            if (string.IsNullOrWhiteSpace(raw.Title) && string.IsNullOrWhiteSpace(raw.Id) && string.IsNullOrWhiteSpace(raw.Markdown))
            {
                warnings.Add("Card dropped: no content (missing title, id, and body).");
                continue;
            }

            var severity = FindingSeverityDisplay.ParseOrDefault(raw.Severity);
            var citations = (raw.Citations ?? [])
                .Where(c => Guid.TryParse(c.SourceId, out _))
                .Select(c => new LineRef(Guid.Parse(c.SourceId!), c.Line))
                .ToList();
            cards.Add(new FindingCard(
                Id: string.IsNullOrWhiteSpace(raw.Id) ? Guid.NewGuid().ToString("N")[..8] : raw.Id.Trim(),
                Title: FindingTitleHygiene.Repair(raw.Title, raw.Id, raw.Markdown),
                Icon: string.IsNullOrWhiteSpace(raw.Icon) ? FindingSeverityDisplay.GlyphFor(severity) : raw.Icon,
                MarkdownBody: raw.Markdown ?? string.Empty,
                Citations: citations,
                SuggestedQuestions: raw.SuggestedQuestions ?? [],
                InlineChart: null,
                Scope: string.Equals(raw.Scope, nameof(CardScope.CrossSource), StringComparison.OrdinalIgnoreCase)
                    ? CardScope.CrossSource
                    : CardScope.File,
                Severity: severity));
        }

        if (damaged || truncatedByBudget)
        {
            warnings.Insert(0, OutputBudgetWarning(cards.Count));
        }

        return (cards, warnings);
    }

    private static string OutputBudgetWarning(int salvagedCount) =>
        string.Create(CultureInfo.InvariantCulture,
            $"The analysis was truncated at the model's output limit — showing the {salvagedCount} finding(s) that completed. Increase the analysis output-token budget in Settings to get the rest.");

    private Task AuditAsync(SessionContext session, string action, int cards, Dictionary<string, string> payload, CancellationToken ct)
    {
        payload["cards"] = cards.ToString(CultureInfo.InvariantCulture);
        payload["purpose"] = _purpose.ToString();
        return _auditLog.AppendAsync(
            new AuditEntry(DateTimeOffset.UtcNow, "first-pass", action,
                string.Create(CultureInfo.InvariantCulture, $"session {session.SessionId:D}, {session.Sources.Count} source(s)"),
                payload),
            ct);
    }
}
