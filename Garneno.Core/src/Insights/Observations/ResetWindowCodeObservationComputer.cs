/*
 * Reports on TCP resets and the values found in their window field, matching each value against
 * the reset-code reference table. Compute needs at least one RST segment and at least one listed
 * window row. It sums the listed rows and records which of them the table can describe. It then
 * works out the top value's share of all resets, the reset share of TCP segments, and how many
 * resets sit in no listed row. Scoring uses the reset share against 5%, a log magnitude of the
 * reset count, and coverage from histogram overflow. The top value's description is placed ahead
 * of the per-row evidence.
 */
using System.Globalization;

namespace Garneno.Core.Insights.Observations;

/// <summary>
/// Teardown resets, and the vendor code the appliance packs into the TCP window field of those segments — a kernel
/// TCP stack sets an ordinary receive window on an RST and NetScaler uses the field to record why the reset was sent.
/// </summary>
public sealed class ResetWindowCodeObservationComputer : IObservationComputer
{
    /// <summary>
    /// Compared with resets as a fraction of all IPv4 TCP segments, not with the top value's share.
    /// </summary>
    public const double ReferenceResetShare = 0.05;

    public string Id => "rst-window-codes";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);

        CaptureProtocolStatistics statistics = insights.ProtocolStatistics;
        // Both checks are needed: the second makes RstWindowValues[0] readable below.
        if (statistics.RstSegments == 0L || statistics.RstWindowValues.Count == 0)
        {
            return [];
        }

        long listedResets = 0L;
        long referencedResets = 0L;
        int referencedValues = 0;
        // listedResets covers only the listed rows, so it can fall short of RstSegments.
        // referencedValues counts rows, while referencedResets counts segments.
        foreach (RstWindowCount entry in statistics.RstWindowValues)
        {
            listedResets += entry.Resets;
            if (NetScalerResetCodes.TryDescribe(entry.Window, out _))
            {
                referencedValues++;
                referencedResets += entry.Resets;
            }
        }

        RstWindowCount top = statistics.RstWindowValues[0];
        // Divided by every reset, including those on unlisted values or past the histogram cap,
        // not just the listed ones.
        double topShare = (double)top.Resets / statistics.RstSegments;
        // Falls back to 0.0 when there are no TCP segments, to avoid dividing by zero.
        double resetShare = statistics.TcpSegments > 0L ? (double)statistics.RstSegments / statistics.TcpSegments : 0.0;
        // The code string is only used when the lookup succeeds; otherwise the fixed fallback text
        // stands in its place.
        string topDescription = NetScalerResetCodes.TryDescribe(top.Window, out string topCode)
            ? topCode
            : "no entry in the built-in CTX200852 reference table";

        // Named only when the histogram holds more distinct values than are listed — otherwise the listed rows
        // already carry every reset and the phrase would say nothing.
        int distinctValues = Math.Max(statistics.DistinctRstWindowValues, statistics.RstWindowValues.Count);
        // Resets that fall in no listed row: those on values ranked below the list plus those
        // whose value arrived after the histogram cap.
        long unattributedResets = statistics.RstWindowUnlistedSegments + statistics.RstWindowOverflowSegments;
        // Example: with 12 listed rows and distinctValues at 20, the note is added; when
        // distinctValues equals 12 it stays empty.
        string listNote = distinctValues > statistics.RstWindowValues.Count
            ? " The " + statistics.RstWindowValues.Count.ToString(CultureInfo.InvariantCulture)
              + " most frequent values are listed here and hold " + listedResets.ToString("N0", CultureInfo.InvariantCulture)
              + " of the resets; " + statistics.RstWindowUnlistedSegments.ToString("N0", CultureInfo.InvariantCulture)
              + " sit on values ranked below them."
            : string.Empty;
        // The coverage percentage is measured against listed resets, with Math.Max(1, …) guarding
        // against zero. Example: 450 referenced out of 900 listed gives 50.0%.
        string narrative = $"{statistics.RstSegments.ToString("N0", CultureInfo.InvariantCulture)} TCP resets carry {distinctValues} distinct window values; "
            + $"the most frequent is {top.Window} on {top.Resets.ToString("N0", CultureInfo.InvariantCulture)} resets ({topShare.ToString("P1", CultureInfo.InvariantCulture)}), "
            + $"and {referencedValues} of the {statistics.RstWindowValues.Count} listed values match the built-in CTX200852 reference table "
            + $"(covering {((double)referencedResets / Math.Max(1L, listedResets)).ToString("P1", CultureInfo.InvariantCulture)} of the reset segments listed)." + listNote;

        string basis =
            $"Read from every RST segment's TCP window field on IPv4 TCP. The histogram counts up to {512} distinct values and held "
            + $"{distinctValues} here; the {statistics.RstWindowValues.Count} most frequent are listed (the row list is capped at {12}). "
            + $"{unattributedResets.ToString("N0", CultureInfo.InvariantCulture)} resets are in the total but in no row here: "
            + $"{statistics.RstWindowUnlistedSegments.ToString("N0", CultureInfo.InvariantCulture)} on values the histogram counted but the list does not show, and "
            + $"{statistics.RstWindowOverflowSegments.ToString("N0", CultureInfo.InvariantCulture)} whose value arrived past the histogram cap. Window values are a NetScaler "
            + "convention — on a capture from another vendor these are ordinary receive windows, and the row-by-row evidence says which values the reference table has "
            + "no entry for.";

        // Adds one line per listed row, and each row's share is computed against the full
        // RstSegments total.
        var evidence = new List<string>();
        foreach (var entry in statistics.RstWindowValues)
        {
            evidence.Add(NetScalerResetCodes.Describe(entry, statistics.RstSegments));
        }

        var metrics = new ObservationMetric[]
        {
            new("resetSegments", statistics.RstSegments, "count"),
            new("resetShareOfTcpSegments", resetShare, "share"),
            new("distinctWindowValues", distinctValues, "count"),
            new("listedWindowValues", statistics.RstWindowValues.Count, "count"),
            new("topWindowValue", top.Window, "count"),
            new("topWindowResets", top.Resets, "count"),
            new("topWindowShare", topShare, "share"),
            new("valuesInReferenceTable", referencedValues, "count"),
            new("resetsAttributedToNoListedRow", unattributedResets, "count"),
            new("resetsPastHistogramCap", statistics.RstWindowOverflowSegments, "count"),
        };

        // Unlike the other computers, the magnitude here is LogMagnitude of the reset count rather
        // than a share. The top value therefore appears twice: once in the leading line and again
        // among the per-row evidence.
        return [new CaptureObservation(
            Id,
            ObservationSalience.Score(ObservationSalience.Ratio(resetShare, ReferenceResetShare), ObservationSalience.LogMagnitude(statistics.RstSegments), ObservationSalience.CoverageFromOverflow(statistics.RstWindowOverflowSegments, statistics.RstSegments)),
            narrative,
            metrics,
            basis,
            [string.Create(CultureInfo.InvariantCulture, $"top window {top.Window} ×{top.Resets.ToString("N0", CultureInfo.InvariantCulture)} — {topDescription}"), ..evidence])];
    }
}
