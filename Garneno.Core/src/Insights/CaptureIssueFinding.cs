namespace Garneno.Core.Insights;

/// <summary>
/// One capture-level issue: <see cref="Detail"/> states what was observed and
/// <see cref="Remediation"/> is the fix.
/// </summary>
public sealed record CaptureIssueFinding(
    string DetectorId,
    CaptureIssueSeverity Severity,
    string Title,
    string Summary,
    string Detail,
    string Remediation);
