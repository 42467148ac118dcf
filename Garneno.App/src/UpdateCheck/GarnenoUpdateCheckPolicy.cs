using Garneno.Storage.Settings;
using NordeRix.Argus;

namespace Garneno.App.UpdateCheck;

/// <summary>
/// <see cref="IUpdateCheckPolicy"/> that defers to Garneno's
/// <see cref="ISettingsStore"/>: update checks run only while the
/// user's <c>CheckForUpdatesEnabled</c> setting is on.
///
/// <para>
/// The read is sync-over-async because Argus's
/// <c>IUpdateCheckPolicy</c> contract is synchronous.
/// </para>
/// </summary>
public sealed class GarnenoUpdateCheckPolicy : IUpdateCheckPolicy
{
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Construct over the app's <see cref="ISettingsStore"/>.
    /// Production wires the singleton; tests can pass a fake.
    /// </summary>
    public GarnenoUpdateCheckPolicy(ISettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
    }

    /// <inheritdoc />
    public bool IsEnabled() =>
        _settings.LoadAsync().GetAwaiter().GetResult().UpdateCheck.CheckForUpdatesEnabled;
}
