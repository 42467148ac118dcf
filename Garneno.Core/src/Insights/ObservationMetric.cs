namespace Garneno.Core.Insights;

/// <summary>
/// One numeric fact behind an observation — the "your receipts" evidence on the readout card, at most
/// two per observation (FR-010; the cap is enforced by the computers' construction, not by this record).
/// Structured, culture-neutral data (<c>Value</c> + <c>Unit</c>): this Core package stays UI-library-free
/// (Constitution §I), so text composition happens server-side. Provenance-only (§5.2) — never an admin
/// threshold or input (FR-014).
/// </summary>
/// <param name="Name">A short noun phrase, e.g. "frames captured", "share of frames", "median chunk".</param>
/// <param name="Value">The measurement; composed with <see cref="Unit"/> by the server (non-events with
/// <c>Unit == "codes"</c> carry the count of decoded distinct values).</param>
/// <param name="Unit">One of <c>"frames"</c>, <c>"percent"</c>, <c>"seconds"</c>, <c>"bytes"</c>,
/// <c>"codes"</c>.</param>
public sealed record ObservationMetric(string Name, double Value, string Unit)
{
    /// <summary>
    /// Whether <see cref="Value"/> is a whole number to display as an exact count rather than as a
    /// fraction — expected counts are "3/5 averaged", not
    /// "3.00/5.00 averaged" (spec 020 Polish, operator review of the v1.50.0 readout): a value that
    /// rounds to itself within <c>1e-9</c> is an integer. Magnitude-guarded first — above ±1e15 the
    /// int64 round-trip <c>(double)(long)value</c> gains its own rounding and a huge non-integer
    /// value would wrongly read as whole, and at that magnitude one-ulp representation noise
    /// (~0.125 at 1e15) would fail a fixed 1e-9 epsilon outright. Pure inspection, no rounding.
    /// </summary>
    public bool IsWholeNumberForDisplay =>
        Math.Abs(Value) < WholeNumberMagnitudeLimit &&
        Math.Abs(Value - Math.Round(Value, MidpointRounding.AwayFromZero)) < WholeNumberTolerance;

    // ±1e15: far above every real fact (a capture's values top out around 10^9 frames), but well
    // inside int64's 9.2e18 so the round trip below is exact.
    private const double WholeNumberMagnitudeLimit = 1e15;

    // Representation/measurement wiggle absorbed as "exact", not "tolerance" (spec 020 Polish,
    // operator review — three reviews deep): serialized 3.0000000001, a floating median landing on
    // 0.98999999999999999, a length mean of 63.999999.... The widest absorber is TimeMetric's
    // whole-second guard, which delegates here with values rounded to integer milliseconds before
    // scaling — the absorber must cover what milliseconds rounding can leave behind. A genuinely
    // fractional value reads as the true fact instead.
    private const double WholeNumberTolerance = 1e-09;
}
