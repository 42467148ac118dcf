using System.Globalization;
using Garneno.Core.Investigation;

namespace Garneno.Core.Insights;

/// <summary>
/// The fixed wording behind a capture-observation → investigation handoff:
/// the origin id, the provenance line and the measured-not-diagnosed question
/// are built here once instead of per caller.
/// </summary>
/// <remarks>
/// Every string here is composed with
/// <see cref="CultureInfo.InvariantCulture"/> so an origin id or evidence line
/// cannot change shape under a non-Invariant host culture.
/// </remarks>
public static class CaptureObservationHandoff
{
    /// <summary>
    /// The <see cref="InvestigationOriginKind.Observation"/> origin-id
    /// convention: <c>observation:&lt;capture source name&gt;:&lt;key&gt;</c>.
    /// </summary>
    public const string OriginIdPrefix = "observation:";

    /// <summary>
    /// The fixed Provenance line of every observation handoff.
    /// </summary>
    public const string Provenance = "Capture observations · measured, not diagnosed";

    /// <summary>
    /// Compose the capture's observation origin id; throws on an empty/blank
    /// name or key.
    /// </summary>
    public static string BuildOriginId(string sourceName, string key)
    {
        // Blank parts are rejected so an id never reads "observation::key" or ends in a bare
        // colon.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceName);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{OriginIdPrefix}{sourceName}:{key}");
    }

    /// <summary>
    /// Build the investigation handoff for an observation. The line set is
    /// Measured → Coverage → Numbers → Evidence, and the question falls back
    /// to one measured-not-diagnosed framing when none is given.
    /// </summary>
    public static InvestigationHandoff Create(
        CaptureObservation observation,
        string sourceName,
        IReadOnlyList<string> sessionSourceNames,
        DateTimeOffset? windowStartUtc,
        DateTimeOffset? windowEndUtc,
        string? question = null)
    {
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceName);
        ArgumentNullException.ThrowIfNull(sessionSourceNames);

        // Measured and Coverage lines are always present and come first, even when Metrics and
        // Evidence are empty, so every handoff opens with the statement and its scope.
        var lines = new InvestigationEvidenceLine[]
        {
            new(sourceName, 0, $"MEASURED: {observation.Statement}"),
            new(sourceName, 0, $"COVERAGE: {observation.Coverage}")
        };

        var evidence = lines.ToList();
        // With no metrics the Numbers line is skipped rather than emitted empty; e.g. two metrics
        // give "rate=12 pps; ratio=0.333333 %".
        if (observation.Metrics.Count > 0)
        {
            var numbers = string.Join(
                "; ",
                observation.Metrics.Select(
                    m => string.Create(
                        CultureInfo.InvariantCulture,
                        $"{m.Name}={FormatValue(m)} {m.Unit}")));

            evidence.Add(new InvestigationEvidenceLine(sourceName, 0, $"NUMBERS: {numbers}"));
        }

        // Evidence lines keep their given order and each gets its own tagged line after Numbers.
        foreach (var line in observation.Evidence)
        {
            evidence.Add(new InvestigationEvidenceLine(sourceName, 0, $"EVIDENCE: {line}"));
        }

        // An explicit question, even an empty string, is kept; only null falls back to the default
        // wording.
        question ??= string.Create(
            CultureInfo.InvariantCulture,
            $"This is a MEASUREMENT from the capture \"{sourceName}\", not a diagnosis — Garneno's observations tier states what it counted and deliberately stops there. Given the numbers and the coverage note in the handed-over context, what could produce this shape, what else in the session would confirm or rule each possibility out, and what would you check next? Say plainly where the evidence runs out.");

        // The origin id is rebuilt through BuildOriginId, so the same source name and key always
        // yield the same id and the prefix convention stays in one place.
        return InvestigationHandoff.Create(
            InvestigationOriginKind.Observation,
            BuildOriginId(sourceName, observation.Key),
            string.Create(CultureInfo.InvariantCulture, $"Observation: {observation.Key} ({sourceName})"),
            string.Create(CultureInfo.InvariantCulture, $"observation · salience {observation.Salience}"),
            evidence,
            Provenance,
            sessionSourceNames,
            windowStartUtc,
            windowEndUtc,
            question);
    }

    // Whole values render without decimals; anything else renders with up to
    // six significant digits.
    private static string FormatValue(ObservationMetric metric)
    {
        // F0 on a value flagged whole drops decimals, so 12 renders as "12"; G6 renders 1/3 as
        // "0.333333".
        return metric.IsWholeNumberForDisplay
            ? metric.Value.ToString("F0", CultureInfo.InvariantCulture)
            : metric.Value.ToString("G6", CultureInfo.InvariantCulture);
    }
}
