namespace Garneno.Storage.Tiers;

/// <summary>Why <see cref="SessionStoreFactory"/> built a different tier from the one requested.</summary>
public enum TierFallbackReason
{
    None,
    NativeLibraryUnavailable,
    FlashCapacityExceeded,
}
