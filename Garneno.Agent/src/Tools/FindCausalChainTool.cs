/*
 * Turns every timestamped line in the agent context into an event, asks the correlation service
 * for causal candidates in a lookback window before the symptom time, and re-ranks them with
 * dependency patterns. A candidate gains confidence when its own text matches a pattern's trigger
 * and some line in the minute before the symptom matches that pattern's effect. Twice the
 * requested number of candidates is fetched so re-ranking can promote ones the service placed
 * lower. Only the top maxResults are returned, with source names looked up in the context.
 */
using System.Globalization;
using System.Text.Json;
using Garneno.Core.Time;
using Garneno.Correlation;

namespace Garneno.Agent.Tools;

/// <summary>
/// Most-likely causal candidates within a UTC lookback window before a
/// symptom time. Wraps <see cref="ICorrelationService.FindCausalCandidates"/>
/// and adds dependency-pattern matching so the agent can reason off
/// well-known operational causal chains directly.
/// </summary>
public sealed class FindCausalChainTool : IAgentTool
{
    private readonly ICorrelationService _correlation;
    /// <summary>
    /// Stays null when built through the public constructor, and InvokeAsync then uses
    /// DependencyPatterns.All; the internal constructor supplies a fixed set instead.
    /// </summary>
    private readonly IReadOnlyList<Garneno.Correlation.DependencyPattern> _patterns;

    public FindCausalChainTool(ICorrelationService correlation)
    {
        ArgumentNullException.ThrowIfNull(correlation);
        _correlation = correlation;
    }

    internal FindCausalChainTool(ICorrelationService correlation, IReadOnlyList<Garneno.Correlation.DependencyPattern> patterns)
        : this(correlation)
    {
        ArgumentNullException.ThrowIfNull(patterns);
        _patterns = patterns;
    }

    public string Name => "find_causal_chain";
    public string Description =>
        "Find the most likely root-cause events that preceded a symptom "
        + "at a given UTC timestamp. Combines template-precedence analysis, "
        + "cross-source correlation, and dependency-pattern matching.";

    public string ArgumentsSchema => """
    {
      "type": "object",
      "properties": {
        "symptom_utc": {
          "type": "string",
          "format": "date-time",
          "description": "UTC timestamp of the symptom to explain (ISO 8601)."
        },
        "lookback_minutes": {
          "type": "integer",
          "description": "How many minutes before symptom_utc to search for causes (default 5). Range 1-60."
        },
        "max_results": {
          "type": "integer",
          "description": "Maximum causal candidates to return (default 10). Range 1-25."
        }
      },
      "required": [
        "symptom_utc"
      ],
      "additionalProperties": false
    }
    """;

    public Task<object> InvokeAsync(
        IAgentContext context,
        JsonElement arguments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // symptom stays null unless symptom_utc parses, and that null selects the error result
        // below; lookback defaults to 5 minutes and the result count to 10.
        DateTimeOffset? symptom = null;
        int lookbackMinutes = 5;
        int maxResults = 10;

        if (arguments.ValueKind == JsonValueKind.Object)
        {
            if (arguments.TryGetProperty("symptom_utc", out var s) &&
                s.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(s.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var sym))
            {
                symptom = sym.ToUniversalTime();
            }
            if (arguments.TryGetProperty("lookback_minutes", out var lb) && lb.ValueKind == JsonValueKind.Number)
            {
                // A lookback of 0 becomes 1 minute and 90 becomes 60; max_results is clamped to
                // 1-25 the same way.
                lookbackMinutes = Math.Clamp(lb.GetInt32(), 1, 60);
            }
            if (arguments.TryGetProperty("max_results", out var mr) && mr.ValueKind == JsonValueKind.Number)
            {
                maxResults = Math.Clamp(mr.GetInt32(), 1, 25);
            }
        }

        if (symptom is null)
        {
            // Missing or unparsable input is returned as an Error object in the result instead of
            // being thrown.
            return Task.FromResult<object>(new { Error = "symptom_utc is required and must be a valid ISO 8601 date-time." });
        }

        var symptomUtc = symptom.Value;
        var lookback = TimeSpan.FromMinutes(lookbackMinutes);

        // The symptom window covers the minute before symptom_utc.
        var symptomWindowStart = SaturatingTime.Subtract(symptomUtc, TimeSpan.FromSeconds(60));

        // Index line text and build events from every timestamped line in the context.
        var lineText = new Dictionary<(System.Guid SourceId, long LineNumber), string>();
        var events = new List<UnifiedEvent>();
        // Untimestamped lines are neither indexed nor made into events, so they can never be
        // candidates or effects; a repeated source and line number keeps the later line's text.
        foreach (var l in context.Lines)
        {
            if (l.TimestampUtc is null)
            {
                continue;
            }
            lineText[(l.Ref.SourceId, l.Ref.LineNumber)] = l.Text;
            events.Add(new UnifiedEvent(l.Ref, l.TimestampUtc.Value, l.Severity, l.TemplateId, System.Array.Empty<Garneno.Core.Models.EntityKey>()));
        }

        // Asking for twice maxResults leaves room for re-ranking: with max_results 10, up to 20
        // candidates are scored and the best 10 kept.
        var candidates = _correlation.FindCausalCandidates(events, symptom.Value, lookback, maxResults * 2);

        // Dependency-pattern enrichment: a candidate whose text matches a
        // pattern's trigger gets a confidence bump when the pattern's effect
        // was observed in the symptom window.
        var symptomWindow = events.Where(e => e.TimestampUtc >= symptomWindowStart && e.TimestampUtc <= symptom.Value).ToArray();
        // Entries with no stored text are dropped so effect regexes never run on an empty string.
        var windowTexts = symptomWindow
            .Select(e => lineText.GetValueOrDefault((e.Ref.SourceId, e.Ref.LineNumber), string.Empty))
            .Where(t => t.Length > 0).ToArray();

        var ranked = new List<(float score, CausalCandidate candidate, string text, List<string> reasons)>();
        foreach (var c in candidates)
        {
            var text = lineText.GetValueOrDefault((c.Ref.SourceId, c.Ref.LineNumber), string.Empty);
            var reasons = c.Reasons.ToList();
            float bonus = 0f;
            // Each matching pattern adds 30% of its BaseConfidence and several can stack: a 0.7
            // candidate hit by a pattern with base 0.5 gains 0.15, reaching 0.85.
            foreach (var pattern in _patterns ?? Garneno.Correlation.DependencyPatterns.All)
            {
                if (text.Length == 0) continue;
                if (!pattern.TriggerRegex.IsMatch(text)) continue;
                if (!windowTexts.Any(pattern.EffectRegex.IsMatch)) continue;
                reasons.Add(string.Create(CultureInfo.InvariantCulture, $"pattern: {pattern.Rationale} (confidence +{pattern.BaseConfidence:F2})"));
                bonus += pattern.BaseConfidence * 0.3f;
            }
            // The clamp caps the result, so 0.9 plus a 0.24 bonus reports 1.0.
            var adjusted = Math.Clamp(c.ConfidenceScore + bonus, 0f, 1f);
            ranked.Add((adjusted, c, text, reasons));
        }
        // Highest score first; List.Sort is not stable, so equal scores may come out in any order.
        ranked.Sort((a, b) => b.score.CompareTo(a.score));

        // Count is the size of the whole re-ranked list and can exceed the Candidates shown after
        // Take(maxResults); a source absent from context.Sources is named by the first 8 hex
        // digits of its id.
        return Task.FromResult<object>(new
        {
            SymptomUtc = symptom.Value.ToString("o", CultureInfo.InvariantCulture),
            LookbackMinutes = lookbackMinutes,
            Count = ranked.Count,
            Candidates = ranked.Take(maxResults).Select(e => new
            {
                Confidence = Math.Round(e.score, 3),
                TimestampUtc = e.candidate.TimestampUtc.ToString("o", CultureInfo.InvariantCulture),
                SourceId = e.candidate.Ref.SourceId.ToString("D", CultureInfo.InvariantCulture),
                SourceName = context.Sources.FirstOrDefault(s => s.Id == e.candidate.Ref.SourceId)?.DisplayName
                             ?? e.candidate.Ref.SourceId.ToString("N")[..8],
                LineNumber = e.candidate.Ref.LineNumber,
                Text = e.text,
                TemplateId = e.candidate.TemplateId,
                Reasons = e.reasons
            }).ToArray()
        });
    }
}
