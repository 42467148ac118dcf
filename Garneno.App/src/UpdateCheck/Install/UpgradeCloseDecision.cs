namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// The verdict behind the close guard: whether closing this window is
/// approved, blocked or declined, together with the reason.
/// </summary>
public sealed record UpgradeCloseDecision(UpgradeCloseOutcome Outcome, string Reason)
{
    /// <summary>
    /// Close without asking.
    /// </summary>
    public static readonly UpgradeCloseDecision Approved =
        new(UpgradeCloseOutcome.Approved, string.Empty);

    /// <summary>
    /// Only Approved lets the window close; Blocked and Declined both keep it open.
    /// </summary>
    public bool IsApproved => Outcome == UpgradeCloseOutcome.Approved;

    /// <summary>
    /// Blocked and Declined both require a non-blank reason, so a kept-open window always has
    /// something to show.
    /// </summary>
    public static UpgradeCloseDecision Blocked(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new UpgradeCloseDecision(UpgradeCloseOutcome.Blocked, reason);
    }

    public static UpgradeCloseDecision Declined(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new UpgradeCloseDecision(UpgradeCloseOutcome.Declined, reason);
    }
}
