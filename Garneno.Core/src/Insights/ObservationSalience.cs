namespace Garneno.Core.Insights;

/// <summary>
/// The shared,TESTABLE scoring shape for numeric observations (FLA §5.3, FR-013). v1 is behind-baseline
/// only and values open by comparison against a named reference — never against an admin threshold.
///
/// The weight convention: each observation computes its own three factor signals, all on [0,1] —
/// <c>deviation</c>, <c>magnitude</c>, <c>coverage</c>. v1.50.0 shipped factors of differing kinds
/// and token counts; v1.51.0's <c>TcpFlagBalanceObservationComputer</c> extends the convention with
/// additional signals such as <c>volume</c> when a second behind-baseline factor is warranted.
/// Factor construction is local to each computer because factors are local to each fact; the combiner is
/// shared so every observation ranks on the same scale.
///
/// Tune these constants against real captures, not drawing lists (FR-013) — they are the knobs.
/// </summary>
public static class ObservationSalience
{
    /// <summary>Weight on the deviation factor: how far outside the expected range (or how unusually
    /// present the reference expects zero) the window is.</summary>
    public const double DeviationWeight = 0.50;

    /// <summary>Weight on the magnitude factor: how big the effect actually is (a huge skew of one
    /// frame is noise; a smaller skew across 40 frames is evidence).</summary>
    public const double MagnitudeWeight = 0.30;

    /// <summary>Weight on the coverage factor: how much of the capture was decodable (unreadable or
    /// capped traffic weakens section-scoped observations — FLA §5.3).</summary>
    public const double CoverageWeight = 0.20;

    /// <summary>The frame count that saturates <see cref="LogMagnitude"/> at 1.0 — a computer
    /// passes counts through <see cref="LogMagnitude"/>, keeping the convention uniform across absolute
    /// counts and ratios.</summary>
    public const double LogMagnitudeSaturationCount = 1_000_000;

    /// <summary>
    /// Combine the three factors into the integer <c>Salience</c> in [0, 100]
    /// (<see cref="CaptureObservation.Salience"/>): a weighted sum, clamped and rounded (round-half-away,
    /// per house conventions). The combiner is shared; only the factor choice is per observation.
    /// </summary>
    public static int Score(double deviation, double magnitude, double coverage)
    {
        // Each factor is clamped on its own before weighting, so one out-of-range factor cannot
        // push its weight past its share. The weights sum to 1.0, so the weighted value stays
        // within [0,1].
        double weighted = DeviationWeight * Clamp01(deviation)
                        + MagnitudeWeight * Clamp01(magnitude)
                        + CoverageWeight * Clamp01(coverage);
        // For example, factors 0.5, 0.3 and 1.0 give 0.25 + 0.09 + 0.20 = 0.54, which scores 54. A
        // half such as 24.5 rounds away from zero to 25, which reaches the Unusual floor.
        return (int)Math.Clamp(
            Math.Round(weighted * 100, MidpointRounding.AwayFromZero), 0, 100);
    }

    /// <summary>
    /// A raw ratio — <paramref name="measured"/> over the named baseline <paramref name="reference"/>
    /// (max-ack versus total frames, unreadable versus decoded frames) — clamped to [0,1] (invalid
    /// ratios, i.e. a non-positive reference, score 0).
    /// </summary>
    public static double Ratio(double measured, double reference)
    {
        // A zero or negative reference, or a NaN measure, scores 0 instead of producing infinity
        // or NaN.
        if (reference <= 0 || double.IsNaN(measured))
        {
            return 0;
        }

        return Clamp01(measured / reference);
    }

    /// <summary>
    /// A log-scaled magnitude of an absolute count, clamped to [0,1] (on the magnitude factor, an
    /// absolute count is saturating: infinitely many frames do not make a <em>share</em> more noteworthy).
    /// Computed from base-10 logs (<c>log10(1+n) / log10(1+1e6)</c>) — the convention chosen so a
    /// million frames scores 1.0 and one frame a small positive value.
    /// </summary>
    public static double LogMagnitude(long count)
    {
        // A zero or negative count scores 0 before any log is taken.
        if (count <= 0)
        {
            return 0;
        }

        // One frame scores log10(2)/log10(1000001), which is about 0.05. A thousand frames score
        // about 0.5. A million or more frames clamp to 1.0.
        return Clamp01(Math.Log10(1 + count) / Math.Log10(1 + LogMagnitudeSaturationCount));
    }

    /// <summary>
    /// Confidence from overflow: <c>1 - overflow / total</c>, clamped to [0,1] (a larger <c>overflow</c>
    /// weakens a section-scoped observation's coverage factor).
    /// </summary>
    public static double CoverageFromOverflow(long overflow, long total)
    {
        // A zero total gives coverage 0 rather than full confidence. An overflow larger than the
        // total clamps to 0.
        return total > 0 ? Clamp01(1.0 - (double)overflow / total) : 0;
    }

    /// <summary>
    /// NaN maps to 0 because Math.Clamp would otherwise pass NaN through into the score.
    /// </summary>
    private static double Clamp01(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
}
