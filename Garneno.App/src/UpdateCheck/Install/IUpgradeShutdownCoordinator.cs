/*
 * Three calls around closing the app for an upgrade: a work-in-progress check, a close request,
 * and the shutdown itself. A decision is approved, declined or blocked.
 */
namespace Garneno.App.UpdateCheck.Install;

public interface IUpgradeShutdownCoordinator
{
    UpgradeCloseDecision CheckWorkInProgress();
    Task<UpgradeCloseDecision> RequestCloseForUpgradeAsync(CancellationToken cancellationToken = default);
    void ShutdownForUpgrade();
}

public enum UpgradeCloseOutcome
{
    Approved,
    Declined,
    Blocked,
}
