using Garneno.Storage.Settings;
using NordeRix.Argus;

namespace Garneno.App.UpdateCheck;

/// <summary>
/// <see cref="ILastCheckPersister"/> bound to Garneno's
/// <see cref="ISettingsStore"/>. Reads / writes the
/// <c>UpdateCheck.LastUpdateCheckUtc</c> value the settings store
/// owns.
/// </summary>
public sealed class GarnenoLastCheckPersister : ILastCheckPersister
{
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Construct over the app's <see cref="ISettingsStore"/>.
    /// </summary>
    public GarnenoLastCheckPersister(ISettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
    }

    /// <inheritdoc />
    public DateTimeOffset? Load() =>
        _settings.LoadAsync().GetAwaiter().GetResult().UpdateCheck.LastUpdateCheckUtc;

    /// <inheritdoc />
    public void Save(DateTimeOffset value)
    {
        // Sync-over-async is the ILastCheckPersister contract — it
        // is synchronous, so the settings store's async calls are
        // waited on here.
        var current = _settings.LoadAsync().GetAwaiter().GetResult();
        // Only LastUpdateCheckUtc changes; every other setting is written back as it was loaded.
        var updated = current with
        {
            UpdateCheck = current.UpdateCheck with
            {
                LastUpdateCheckUtc = value,
            },
        };
        // Load then save is not atomic, so a settings write made between the two calls is
        // overwritten.
        _settings.SaveAsync(updated).GetAwaiter().GetResult();
    }
}
