using Garneno.Privacy;

namespace Garneno.App.Services;

/// <summary>
/// Pairs a key's state with an optional reason; Reason may be null and is not checked against State
/// here.
/// </summary>
public readonly record struct KeyLifecycleState(KeyState State, DegradedReason? Reason = null)
{
    /// <summary>
    /// Only the Degraded state counts, whatever Reason holds.
    /// </summary>
    public bool IsDegraded => State == KeyState.Degraded;
}

/// <summary>
/// Bookkeeping of the last successful key verification per provider:
/// a fingerprint of the key bytes plus a timestamp.
/// </summary>
public sealed record KeyValidationStamp(
    string Provider,
    string FingerprintSha256,
    DateTimeOffset ValidatedAtUtc)
{
    /// <summary>True if the stamp was taken over these exact key bytes for this provider.</summary>
    public bool Matches(string provider, string fingerprint) =>
        provider is not null
        && fingerprint is not null
        && string.Equals(Provider, provider, StringComparison.Ordinal)
        && string.Equals(FingerprintSha256, fingerprint, StringComparison.Ordinal);
}
