using Garneno.Core.Insights.Observations;

namespace Garneno.Core.Insights;

/// <summary>
/// Composes every <see cref="IObservationComputer"/> into one ranked list. Adding a computer is registering
/// an instance here — the ranking, the "did the app observe something nobody configured" reading, and the
/// UI rendering need no change (spec 020 SC-005; FLA §5.1/§5.5). Null-safety and severity-floor
/// short-circuits live in each computer; the registry only combines and orders.
/// </summary>
public sealed class ObservationComputerRegistry
{
    /// <summary>How many ranked observations the analysis-readout group feeds the analysis context
    /// (FLA §5.5) — six, matching the app's other top-N feeds (frame-repetition patterns,
    /// high-volume talkers).</summary>
    public const int AnalysisContextTopN = 6;

    /// <summary>The severity floor for the analysis-readout feed (FLA §5.5): an observation must be
    /// worth noting (<c>CaptureObservation.Severity &gt; Unremarkable</c>, spec 020 FR-009), which in
    /// score terms is a <c>Salience</c> of at least 25 — the lowest score that maps to
    /// <c>Unusual</c>.</summary>
    public const int AnalysisContextSalienceFloor = 25;

    /// <param name="computers">The computers, in registration order.</param>
    public ObservationComputerRegistry(IReadOnlyList<IObservationComputer> computers)
    {
        // Null is rejected at construction, so Compute can iterate Computers without a guard. The
        // list is held as passed, not copied.
        ArgumentNullException.ThrowIfNull(computers);
        Computers = computers;
    }

    /// <summary>The composed computers, in registration order.</summary>
    public IReadOnlyList<IObservationComputer> Computers { get; }

    /// <summary>
    /// Run every computer against <paramref name="insights"/> and rank the concatenation.
    /// </summary>
    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);
        // Every computer's output is concatenated before ranking, so no computer sees or filters
        // another's observations. Duplicate keys from different computers are kept and then
        // ordered side by side.
        var collected = new List<CaptureObservation>();
        foreach (var computer in Computers)
        {
            collected.AddRange(computer.Compute(insights));
        }

        // Ranking happens once over the whole concatenation, so registration order never affects
        // the returned order.
        return Rank(collected);
    }

    /// <summary>
    /// The deterministic total order (FR-009): <see cref="CaptureObservation.Salience"/> descending, then
    /// <see cref="CaptureObservation.Key"/> ordinally, so equal-salience observations always render in the
    /// same order.
    /// </summary>
    public static IReadOnlyList<CaptureObservation> Rank(IEnumerable<CaptureObservation> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);
        // The ordinal key tiebreak makes the order total and independent of culture. Without it,
        // equal-salience observations could swap between runs or machines.
        return [.. observations
            .OrderByDescending(o => o.Salience)
            .ThenBy(o => o.Key, StringComparer.Ordinal)];
    }

    /// <summary>
    /// The analysis-readout feed (FLA §5.5): the ranked collection filtered to observations worth
    /// noting (<c>Salience &gt;= AnalysisContextSalienceFloor</c> — <c>Severity &gt; Unremarkable</c>,
    /// spec 020 FR-009), then cut to <c>AnalysisContextTopN</c> by the rank's own ordering.
    /// <paramref name="ranked"/> is <see cref="Rank"/>'s output, unchanged by this filter — the
    /// integrity surfaces keep the full ranked collection.
    /// </summary>
    public static IReadOnlyList<CaptureObservation> SelectForAnalysisContext(
        IReadOnlyList<CaptureObservation> ranked)
    {
        ArgumentNullException.ThrowIfNull(ranked);
        // The filter comes before Take, so low-salience items never use up top-N slots. The result
        // holds at most 6 items and can be empty. It relies on the input already being ranked and
        // does not sort.
        return [.. ranked
            .Where(o => o.Salience >= AnalysisContextSalienceFloor)
            .Take(AnalysisContextTopN)];
    }

    /// <summary>The composed v1.50.0 registry (spec 020): all eleven shipped computers — the nine from
    /// FR-011 plus <see cref="ResetWindowCodeObservationComputer"/> (field-grounded, spec 021 FR-013)
    /// and <see cref="FrameRepetitionObservationComputer"/> (stacked-ack loss signature). Registration order sets
    /// only the <c>Compute</c> collection order; <see cref="Rank"/>'s ordering makes rendering
    /// independent of registration order.</summary>
    public static ObservationComputerRegistry Default { get; } = new([
        new ForeignAddressedTrafficObservationComputer(),
        new ResetWindowCodeObservationComputer(),
        new TcpFlagBalanceObservationComputer(),
        new UnidirectionalFlowObservationComputer(),
        new SequenceRepeatObservationComputer(),
        new TopTalkerConcentrationObservationComputer(),
        new BroadcastMulticastObservationComputer(),
        new FrameRepetitionObservationComputer(),
        new PortConcentrationObservationComputer(),
        new ThroughputChangePointObservationComputer(),
        new ProtocolMixObservationComputer(),
    ]);
}
