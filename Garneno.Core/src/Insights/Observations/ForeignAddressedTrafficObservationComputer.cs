using System.Globalization;

namespace Garneno.Core.Insights.Observations;

/// <summary>
/// Unicast traffic whose endpoints are both outside the owned-MAC set — the appliance appears nowhere as either
/// hop on that leg of a conversation. Unicast is the set here because flooded or multicast frames carry a non-owned
/// destination MAC by definition, which would make every flood leg read as foreign. Note the direction it cannot
/// fire: a frame whose source MAC is owned is by construction not foreign, so this is a floor on traffic the
/// appliance could only have seen as a passer-by.
/// </summary>
public sealed class ForeignAddressedTrafficObservationComputer : IObservationComputer
{
    /// <summary>
    /// Reference byte share the foreign share is scaled against in the score: a 10% foreign share
    /// gives a ratio of 1, 20% gives 2.
    /// </summary>
    public const double ReferenceForeignByteShare = 0.10;

    /// <summary>
    /// Confidence used when the owned set was inferred rather than read exactly from the trace, so
    /// an inferred basis halves the score.
    /// </summary>
    public const double InferredCoverage = 0.5;

    public string Id => "foreign-addressed-traffic";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);

        // With no ownership basis every unicast frame would count as foreign, and with zero bytes
        // the shares have no denominator, so both yield no observation.
        if (insights.Ownership.Basis is MacOwnershipBasis.None || insights.TotalBytes == 0L)
        {
            return [];
        }

        double foreignByteShare = insights.ForeignByteShare;
        double foreignFrameShare = insights.ForeignFrameShare;

        double confidence = insights.Ownership.Basis is MacOwnershipBasis.ExactFromTrace ? 1.0 : InferredCoverage;
        // Max(1, ...) keeps the overflow ratio defined when the capture holds no unicast bytes at
        // all.
        double coverage = ObservationSalience.CoverageFromOverflow(insights.UnattributedUnicastBytes, Math.Max(1L, insights.Unicast.Bytes));
        // Confidence and coverage multiply, so an inferred basis with half the unicast bytes
        // unattributed scales the score by a quarter.
        int score = ObservationSalience.Score(
            ObservationSalience.Ratio(foreignByteShare, ReferenceForeignByteShare),
            foreignByteShare,
            confidence * coverage);

        string narrative =
            $"{foreignByteShare.ToString("P1", CultureInfo.InvariantCulture)} of capture bytes ({insights.ForeignUnicast.Frames.ToString("N0", CultureInfo.InvariantCulture)} of "
            + $"{insights.TotalFrames.ToString("N0", CultureInfo.InvariantCulture)} frames, {foreignFrameShare.ToString("P1", CultureInfo.InvariantCulture)}) are unicast whose source and destination MACs "
            + $"are both outside the {insights.Ownership.OwnedMacs.Count} MAC(s) recorded as owned by the capturing appliance.";

        // An empty owned set is still possible under a non-None basis, so the text reads "(none
        // listed)" rather than an empty list.
        var ownedList = insights.Ownership.OwnedMacs.Count > 0 ? string.Join(", ", insights.Ownership.OwnedMacs) : "(none listed)";

        string basis =
            $"Owned-MAC basis: {insights.Ownership.Basis} — {insights.Ownership.Description} Owned set: {ownedList}. "
            + $"{insights.UnattributedUnicastBytes.ToString("N0", CultureInfo.InvariantCulture)} unicast bytes sat past the bounded pair table and are in neither share, so both numbers are lower bounds when that count is non-zero.";

        var evidence = new List<string>();
        // One evidence line per foreign destination MAC, in the order the insights list them, with
        // its top senders appended when any were recorded.
        foreach (var destination in insights.TopForeignDestinations)
        {
            string sources = destination.TopSourceIps.Count > 0
                ? $" · top observed senders to it: {string.Join(", ", destination.TopSourceIps.Select(ip => string.Create(CultureInfo.InvariantCulture, $"{ip.Ip} ({ip.Frames.ToString("N0", CultureInfo.InvariantCulture)} frames)")))}"
                : string.Empty;
            evidence.Add(string.Create(CultureInfo.InvariantCulture, $"destination MAC {destination.Mac} — {destination.ForeignBytes.ToString("N0", CultureInfo.InvariantCulture)} bytes{sources}"));
        }

        var metrics = new ObservationMetric[]
        {
            new("foreignByteShare", foreignByteShare, "share"),
            new("foreignFrameShare", foreignFrameShare, "share"),
            new("foreignFrames", insights.ForeignUnicast.Frames, "count"),
            new("foreignBytes", insights.ForeignUnicast.Bytes, "bytes"),
            new("foreignP95Mbps", insights.ForeignP95Mbps, "Mbps"),
            new("ownedMacCount", insights.Ownership.OwnedMacs.Count, "count"),
        };

        return [new CaptureObservation(Id, score, narrative, metrics, basis, evidence)];
    }
}
