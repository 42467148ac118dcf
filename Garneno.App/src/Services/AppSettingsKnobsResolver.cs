namespace Garneno.App.Services;

using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garneno.Llm;
using Garneno.Llm.Knobs;
using Garneno.Storage.Settings;

/// <summary>
/// Adapter implementing <see cref="IModelKnobsResolver"/> over an
/// <see cref="ISettingsStore"/>. Looks up <see cref="AppSettings.KnobOverridesPerModel"/>
/// by the canonical key (built via <see cref="KnobOverrides.KeyFor"/>) and
/// projects the string effort field onto the typed enum on
/// <see cref="LlmRequestOptions"/>.
///
/// <para>
/// Returns <see langword="null"/> when no overrides exist for the requested
/// (provider, model) pair — the caller treats that as "use its own shipped
/// defaults".
/// </para>
/// </summary>
internal sealed class AppSettingsKnobsResolver : IModelKnobsResolver
{
    private readonly ISettingsStore _settingsStore;

    /// <summary>Constructs a resolver bound to the given settings store.</summary>
    public AppSettingsKnobsResolver(ISettingsStore settingsStore)
    {
        ArgumentNullException.ThrowIfNull(settingsStore);
        _settingsStore = settingsStore;
    }

    /// <inheritdoc />
    public async Task<LlmRequestOptions?> GetOptionsForAsync(
        string providerName,
        string? modelId,
        CancellationToken cancellationToken = default)
    {
        // The model id may be null. KeyFor builds the key from the pair, but a blank provider is
        // rejected before the store is read.
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);

        var settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var key = KnobOverrides.KeyFor(providerName, modelId);
        // Returns null both when there is no entry and when the entry has no values set, so the
        // caller falls back to its own defaults in both cases.
        if (!settings.KnobOverridesPerModel.TryGetValue(key, out var overrides) || overrides.IsEmpty)
        {
            return null;
        }

        var effort = ParseEffort(overrides.ThinkingEffort);

        return new LlmRequestOptions(
            Temperature: overrides.Temperature,
            TopP: overrides.TopP,
            TopK: overrides.TopK,
            Effort: effort);
    }

    /// <summary>
    /// The match is exact and case-sensitive. An unknown or null string means no effort override,
    /// not an error.
    /// </summary>
    private static LlmEffort? ParseEffort(string? raw) => raw switch
    {
        "Low" => LlmEffort.Low,
        "Medium" => LlmEffort.Medium,
        "High" => LlmEffort.High,
        "XHigh" => LlmEffort.XHigh,
        "Max" => LlmEffort.Max,
        _ => null,
    };
}
