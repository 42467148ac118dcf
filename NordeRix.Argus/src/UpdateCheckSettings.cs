using System;

namespace NordeRix.Argus;

/// <summary>
/// Persisted update-check state. <see cref="CheckForUpdatesEnabled"/> defaults ON.
/// </summary>
public sealed record UpdateCheckSettings
{
    /// <summary>
    /// A record built without this value has checks on.
    /// </summary>
    public bool CheckForUpdatesEnabled { get; init; } = true;
    /// <summary>
    /// Null means no check recorded.
    /// </summary>
    public DateTimeOffset? LastUpdateCheckUtc { get; init; }
    public bool HasSeenUpdateCheckDisclosure { get; init; }

    /// <summary>
    /// Version of the update the user dismissed via "Don't show this again".
    /// Empty = not dismissed.
    /// </summary>
    public string DismissedUpdateVersion { get; init; } = "";
}
