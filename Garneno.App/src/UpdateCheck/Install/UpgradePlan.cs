namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// What Update now is about to do, in words for the user, as decided by
/// <see cref="UpgradePlanner.Plan"/>.
/// </summary>
/// <remarks>
/// The record carries the asset it speaks for (<see cref="DownloadUrl"/> and
/// <see cref="AssetFileName"/>) so the explanation and the file acted on come
/// from one derivation.
/// </remarks>
public sealed record UpgradePlan(
    UpgradeCapability Capability,
    string ActionLabel,
    string Explanation,
    string ElevationNotice,
    string DownloadUrl,
    string AssetFileName,
    bool RequiresElevation,
    string PackageManagerCommand)
{
    /// <summary>False exactly when there is nothing to do.</summary>
    public bool HasAction => Capability != UpgradeCapability.Unavailable;
}
