namespace Garneno.Storage.Settings;

/// <summary>
/// "Check for Application Updates" opt-in state plus the disclosure/cache flags around it.
/// </summary>
/// <remarks>
/// <para>
/// This is a plain value-semantics record: no property validation, no persistence of its
/// own; the type is just the row.
/// </para>
/// <para>
/// <see cref="CheckForUpdatesEnabled"/> defaults <b>true</b>. <see cref="CrashReportsEnabled"/> and
/// <see cref="FeatureUsageEnabled"/> are independent OFF-by-default toggles, so opting out
/// of updates never implies opting out of anything else.
/// </para>
/// </remarks>
public sealed record UpdateCheckSettings(
    bool CheckForUpdatesEnabled,
    bool CrashReportsEnabled,
    bool FeatureUsageEnabled,
    DateTimeOffset? LastUpdateCheckUtc,
    bool HasSeenUpdateCheckDisclosure,
    string? DismissedUpdateVersion)
{
    /// <summary>
    /// The defaults for a fresh install—<see cref="CheckForUpdatesEnabled"/> ON; the
    /// crash-report and feature-usage toggles OFF; no check recorded yet; disclosure unseen.
    /// The type performs no IO; the call site commits it on first write.
    /// </summary>
    public static UpdateCheckSettings CreateDefault() => new(
        CheckForUpdatesEnabled: true,
        CrashReportsEnabled: false,
        FeatureUsageEnabled: false,
        LastUpdateCheckUtc: null,
        HasSeenUpdateCheckDisclosure: false,
        DismissedUpdateVersion: null);
}
