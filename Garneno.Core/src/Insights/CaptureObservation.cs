namespace Garneno.Core.Insights;

/// <summary>
/// One thing a network capture shows, reported as a measurement without a
/// conclusion about what produced it: what was counted, the numbers behind
/// it, what the measurement covered and the evidential lines.
/// </summary>
/// <param name="Key">
/// Stable identifier of the observation; part of its origin id.
/// </param>
/// <param name="Salience">How notable the measurement is.</param>
/// <param name="Statement">What was counted, in one measured sentence.</param>
/// <param name="Metrics">
/// The numbers behind the statement, each with its name and unit.
/// </param>
/// <param name="Coverage">
/// What this observation observed under and what it did not.
/// </param>
/// <param name="Evidence">
/// Zero or more evidential lines. May be empty when
/// <see cref="Statement"/> states everything there is to say.
/// </param>
public sealed record CaptureObservation(
    string Key,
    int Salience,
    string Statement,
    IReadOnlyList<ObservationMetric> Metrics,
    string Coverage,
    IReadOnlyList<string> Evidence);
