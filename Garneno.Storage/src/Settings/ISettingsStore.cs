namespace Garneno.Storage.Settings;

/// <summary>
/// Resolves where and how settings are persisted.
/// </summary>
public interface ISettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);

    /// <summary>Human-readable destination for Settings UI diagnostics.</summary>
    string FilePath { get; }

    /// <summary>
    /// Loads the current settings, applies <paramref name="mutate"/>, and saves
    /// the result only when it actually changed the document (reference
    /// inequality). Returns whichever instance is now current. If the
    /// underlying save fails, the exception propagates to the caller.
    /// </summary>
    async Task<AppSettings> UpdateAsync(
        Func<AppSettings, AppSettings> mutate,
        CancellationToken cancellationToken = default)
    {
        // Checked before loading, so a null delegate fails without touching storage.
        ArgumentNullException.ThrowIfNull(mutate);
        var current = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var updated = mutate(current);
        // Only reference identity counts: a mutate that returns a new record with equal values
        // still triggers a save, while returning the same instance skips the write.
        if (ReferenceEquals(updated, current))
        {
            return current;
        }

        // A save that throws propagates, and the updated instance is not returned.
        await SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }
}
