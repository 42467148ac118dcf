namespace Garneno.App.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using Garneno.Agent;
using Garneno.Storage.Settings;

/// <summary>
/// Adapter implementing <see cref="IAgentSettingsSnapshotProvider"/>
/// over an <see cref="ISettingsStore"/>. Projects the durable
/// <see cref="AppSettings"/> record onto the agent-side
/// <see cref="AgentSettingsSnapshot"/> via a single store read on
/// each <see cref="GetSnapshotAsync"/> call. No caching beyond the
/// store's own posture — the projected row is small.
///
/// <para>
/// The agent layer never references
/// <see cref="ISettingsStore"/> or <see cref="AppSettings"/>;
/// this adapter is the one place the projection happens. Other
/// <see cref="AppSettings"/> fields — theme, font scale, workspace
/// directory — stay strictly UI-side, never leak through this
/// snapshot.
/// </para>
///
/// <para>
/// Any cancellation token is forwarded to the store, so a
/// cancel-during-journey yields back to the caller without leaking
/// partial state.
/// </para>
/// </summary>
internal sealed class AppSettingsAgentSnapshotProvider : IAgentSettingsSnapshotProvider
{
    private readonly ISettingsStore _settingsStore;

    public AppSettingsAgentSnapshotProvider(ISettingsStore settingsStore)
    {
        ArgumentNullException.ThrowIfNull(settingsStore);
        _settingsStore = settingsStore;
    }

    /// <summary>
    /// Every call reads the store once and does no caching, so a settings change shows up on the
    /// next snapshot. Cancellation propagates from the store load before any snapshot is built.
    /// </summary>
    public async Task<AgentSettingsSnapshot> GetSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        var settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);

        // Only agent limits and sampling fields are copied. Other settings are never passed
        // through to the agent layer.
        return new AgentSettingsSnapshot(
            MaxOutputTokens: settings.MaxOutputTokens,
            ExtendedThinkingEnabled: settings.ExtendedThinkingEnabled,
            OsEventMaxOutputTokens: settings.OsEventMaxOutputTokens,
            OsEventMinFindings: settings.OsEventMinFindings,
            OsEventMaxWebSearches: settings.OsEventMaxWebSearches,
            ChatWebSearchEnabled: settings.ChatWebSearchEnabled,
            ChatMaxWebSearches: settings.ChatMaxWebSearches,
            LogTypeInitialSampleCount: settings.LogTypeInitialSampleCount,
            LogTypeExtendedSampleCount: settings.LogTypeExtendedSampleCount,
            LogTypeConfidenceThreshold: settings.LogTypeConfidenceThreshold);
    }
}
