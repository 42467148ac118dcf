namespace Garneno.Core.Insights;

/// <summary>
/// Runs every registered <see cref="ICaptureIssueDetector"/> against the
/// <see cref="CaptureInsights"/> roll-up and collects the findings.
/// Registration order is evaluation order.
/// </summary>
public sealed class CaptureIssueDetectorRegistry
{
    public CaptureIssueDetectorRegistry(IReadOnlyList<ICaptureIssueDetector> detectors)
    {
        ArgumentNullException.ThrowIfNull(detectors);
        // The list is held as given rather than copied, so its contents and order are those the
        // caller supplied.
        Detectors = detectors;
    }

    /// <summary>
    /// The detectors in evaluation order.
    /// </summary>
    public IReadOnlyList<ICaptureIssueDetector> Detectors { get; }

    /// <summary>
    /// Run every detector and collect the findings that fired; empty when no
    /// detector fires.
    /// </summary>
    public IReadOnlyList<CaptureIssueFinding> Evaluate(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);

        var findings = new List<CaptureIssueFinding>();
        // Detectors run in list order against the same insights; an exception from one ends the
        // whole evaluation.
        foreach (var detector in Detectors)
        {
            // A detector that does not fire yields something other than a finding and is skipped,
            // so the result holds only fired findings, in registration order.
            if (detector.Evaluate(insights) is CaptureIssueFinding finding)
            {
                findings.Add(finding);
            }
        }

        return findings;
    }

    /// <summary>
    /// The default registry; a caller needing a different set of detectors
    /// constructs an instance directly.
    /// </summary>
    public static CaptureIssueDetectorRegistry Default { get; } =
        new(
        [
            new PromiscuousFloodDetector()
        ]);
}
