/*
 * Loads, saves and clears a single key-validation stamp, the one that
 * IAiAvailabilityService.RefreshAsync reconciles. LoadAsync returns a nullable result.
 */
namespace Garneno.App.Services;

/// <summary>Persists the last key-validation stamp.</summary>
public interface IKeyValidationStampStore
{
    Task<KeyValidationStamp?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(KeyValidationStamp stamp, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
