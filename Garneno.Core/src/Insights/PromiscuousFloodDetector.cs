using Garneno.Core.Insights.Observations;

namespace Garneno.Core.Insights;

/// <summary>
/// Detects a promiscuous-mode mirror/span port feeding the capture point: the signature of a
/// vSphere portgroup (or SPAN destination) whose promiscuous flag is set, flooding the
/// appliance with traffic that is not addressed to it. The finding is symptom-shaped and
/// fabric-agnostic — the detector neither knows nor cares what the mirroring point is.
/// </summary>
/// <remarks>
/// Signature: a material share (<see cref="WarnForeignByteShare"/>) of capture bytes are
/// unicast between two third parties — a destination MAC that is not one of the device's own
/// and a source that is never the device's own — on a sample that is large and long enough to
/// matter (<see cref="MinSampleFrames"/>, <see cref="MinSpanSeconds"/>). A genuinely passive
/// tap with no promiscuous source produces near-zero such bytes, so the check holds the
/// legitimately-selective capture class open: capture point and deployment context are
/// deliberately not inputs. A Critical finding requires the exact ownership basis.
///
/// License saturation is corroboration only, never the primary predicate — tier usage is noisy
/// and not a clean discriminator — and is reported as a note when the throughput timeline sits
/// against a license tier between 10 Mbps and 8 Gbps for the sustained window.
/// </remarks>
public sealed class PromiscuousFloodDetector : ICaptureIssueDetector
{
    /// <summary>Foreign share of capture bytes at which a Warning-tier finding fires.</summary>
    public const double WarnForeignByteShare = 0.10;

    /// <summary>Foreign share of capture bytes at which a Critical finding fires — conditioned on exact ownership.</summary>
    public const double FireForeignByteShare = 0.25;

    /// <summary>Minimum frame count for the signature to be statistically trustworthy.</summary>
    public const long MinSampleFrames = 10_000;

    /// <summary>Minimum capture span (seconds) for the signature to be trustworthy.</summary>
    public const double MinSpanSeconds = 30;

    /// <summary>A bucket counts as "at the tier" within this fraction of the tier.</summary>
    public const double TierProximityFraction = 0.10;

    /// <summary>Sustained time (seconds) buckets must sit at the tier to count as license saturation.</summary>
    public const double TierSustainSeconds = 60;

    /// <summary>Fraction of the capture span that must be at the tier instead, for short captures.</summary>
    public const double TierSustainSpanFraction = 0.75;

    /// <summary>Foreign p95 throughput must reach at least this fraction of a tier for the tier to be considered.</summary>
    public const double HintForeignDominanceFraction = 0.5;

    /// <summary>Documented license throughput tiers, in Mbps.</summary>
    public static readonly IReadOnlyList<int> LicenseTierMbps = [10, 200, 1000, 3000, 5000, 8000];

    public string Id => "promiscuous-flood";

    public CaptureIssueFinding? Evaluate(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);
        // No ownership set means nothing to measure against.
        if (insights.Ownership.Basis == MacOwnershipBasis.None) return null;
        if (insights.TotalFrames < MinSampleFrames || insights.SpanSeconds < MinSpanSeconds) return null;
        // Without exact ownership the finding is allowed only when the capture has wrapped NSPR
        // records; an inferred basis with zero wrapped records returns nothing.
        if (insights.Ownership.Basis != MacOwnershipBasis.ExactFromTrace
            && insights.WrappedNsprRecords <= 0) return null;

        var foreignShare = insights.ForeignByteShare;
        if (foreignShare < WarnForeignByteShare) return null;

        // Critical needs both the 0.25 share and ExactFromTrace ownership; an inferred basis tops
        // out at Warning however large the share, e.g. 0.40 inferred stays Warning.
        var severity = foreignShare >= FireForeignByteShare
                       && insights.Ownership.Basis == MacOwnershipBasis.ExactFromTrace
            ? CaptureIssueSeverity.Critical
            : CaptureIssueSeverity.Warning;

        // Tier saturation only adds a note and evidence; it never changes whether the finding
        // fires or its severity.
        var saturatedTierMbps = FindSaturatedTier(insights);

        // The caveat is appended only for the Inferred basis; other bases get an empty suffix.
        var basisNote = insights.Ownership.Basis == MacOwnershipBasis.Inferred
            ? " (MAC ownership INFERRED from traffic balance — verify against the appliance's interface MACs)"
            : string.Empty;

        // Invariant culture keeps the percent and thousands formatting stable regardless of the
        // host locale.
        var message = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{foreignShare:P1} of capture bytes ({insights.ForeignUnicast.Frames:N0} of {insights.TotalFrames:N0} frames) are unicast between third parties — traffic the NetScaler does not own{basisNote}. This is the promiscuous-mode mirror signature: the switch is flooding the appliance with other machines' traffic.");
        if (saturatedTierMbps is { } tier)
        {
            message = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{message} Total throughput (p95 {insights.ThroughputP95Mbps:F0} Mbps) is pinned at the {tier} Mbps license tier — the appliance is likely rate-limiting legitimate traffic.");
        }

        var evidence = new System.Text.StringBuilder();
        evidence.Append(string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Foreign received unicast: {insights.ForeignUnicast.Frames:N0} frames ({insights.ForeignFrameShare:P2}) / {insights.ForeignUnicast.Bytes:N0} bytes ({foreignShare:P2}) over {insights.SpanSeconds:F0}s. Estimated foreign throughput p95 {insights.ForeignP95Mbps:F0} Mbps of {insights.ThroughputP95Mbps:F0} Mbps total. Owned MACs [{insights.Ownership.Basis}]: {string.Join(", ", insights.Ownership.OwnedMacs)}."));
        // The destination list is omitted entirely when empty, so the evidence never ends with a
        // dangling label.
        if (insights.TopForeignDestinations.Count > 0)
        {
            evidence.Append(" Top foreign destination MACs: ");
            evidence.AppendJoin("; ", insights.TopForeignDestinations.Select(d => string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{d.Mac} ({d.ForeignBytes:N0} B{(d.TopSourceIps.Count > 0 ? ", top senders " + string.Join(", ", d.TopSourceIps.Select(ip => ip.Ip)) : string.Empty)})")));
            evidence.Append('.');
        }
        if (saturatedTierMbps is { } satTier)
        {
            evidence.Append(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $" License-saturation hint: p95 throughput sits within {TierProximityFraction:P0} of the {satTier} Mbps NetScaler license tier for the sustained window (documented tiers: {string.Join('/', LicenseTierMbps)} Mbps)."));
        }

        return new CaptureIssueFinding(
            Id,
            severity,
            "Promiscuous-mode flood: NetScaler is receiving traffic not addressed to it",
            message,
            evidence.ToString(),
            "Reject promiscuous mode on the vSphere distributed-switch portgroup feeding the NetScaler (or isolate the NetScaler on its own portgroup/VLAN). A promiscuous portgroup mirrors ALL portgroup traffic into the vNIC, so the appliance burns its licensed throughput on frames it must discard and rate-limits legitimate traffic.");
    }

    /// <summary>
    /// Finds the first documented license tier that the throughput timeline sits against:
    /// foreign p95 throughput reaches <see cref="HintForeignDominanceFraction"/> of the tier, and
    /// buckets within <see cref="TierProximityFraction"/> of the tier add up to at least
    /// <see cref="TierSustainSeconds"/> (or <see cref="TierSustainSpanFraction"/> of a shorter span).
    /// Returns <c>null</c> when no corroboration holds.
    /// </summary>
    private static int? FindSaturatedTier(CaptureInsights insights)
    {
        var timeline = insights.Timeline;
        // An empty timeline or a non-positive span means no window can be measured, so no tier is
        // reported.
        if (timeline.Buckets.Count == 0 || insights.SpanSeconds <= 0) return null;

        // Short captures use a fraction of their span instead, e.g. a 40 s capture needs min(60,
        // 40 × 0.75) = 30 s at the tier.
        var sustain = Math.Min(TierSustainSeconds, insights.SpanSeconds * TierSustainSpanFraction);
        // Tiers are tried from smallest to largest and the first that qualifies wins.
        foreach (var tier in LicenseTierMbps)
        {
            // A tier is skipped unless foreign p95 reaches half of it, e.g. the 1000 Mbps tier
            // needs foreign p95 of at least 500 Mbps.
            if (insights.ForeignP95Mbps < tier * HintForeignDominanceFraction) continue;

            double atTier = 0;
            foreach (var bucket in timeline.Buckets)
            {
                // Bytes become Mbps per bucket, e.g. 750,000,000 bytes in a 60 s bucket is 750e6 ×
                // 8 / 60 / 1e6 = 100 Mbps.
                var bucketMbps = bucket.TotalBytes * 8.0 / timeline.BucketSeconds / 1_000_000.0;
                // Buckets match from either side within 10%, so the 1000 Mbps tier accepts 900 to
                // 1100 Mbps.
                if (Math.Abs(bucketMbps - tier) <= tier * TierProximityFraction)
                {
                    // Matching buckets need not be consecutive; their time is summed across the
                    // whole timeline.
                    atTier += timeline.BucketSeconds;
                }
            }
            if (atTier >= sustain) return tier;
        }
        return null;
    }
}
