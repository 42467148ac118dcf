using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Llm.Anthropic;
using Garneno.Llm.ModelCatalog;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;

namespace Garneno.App.ViewModels;

public sealed partial class SettingsWindowViewModel : ObservableObject
{
    [ObservableProperty]
    private string _selectedPageKey;

    [ObservableProperty]
    private string _selectedTheme;

    [ObservableProperty]
    private bool _confirmArchiveImports;

    [ObservableProperty]
    private bool _confirmLargeLoads;

    [ObservableProperty]
    private bool _confirmOnExit;

    [ObservableProperty]
    private bool _diagnosticsCaptureEnabled;

    [ObservableProperty]
    private int _selectedDiagnosticsProfileIndex;

    [ObservableProperty]
    private int _auditRetentionSessions;

    [ObservableProperty]
    private bool _diagnosticsTempFileLoggingEnabled;

    [ObservableProperty]
    private bool _sessionRecoveryEnabled;

    [ObservableProperty]
    private int _sessionRecoveryKeepCount;

    [ObservableProperty]
    private string _selectedDefaultExportFormat;

    /// <summary>
    /// Changing the provider re-raises the visibility, effective-provider text and template-error
    /// properties, because each of them is derived from this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWebSearchCustomTemplateVisible))]
    [NotifyPropertyChangedFor(nameof(EffectiveWebSearchProviderText))]
    [NotifyPropertyChangedFor(nameof(WebSearchCustomTemplateError))]
    [NotifyPropertyChangedFor(nameof(HasWebSearchCustomTemplateError))]
    private string _selectedWebSearchProvider;

    /// <summary>
    /// The template does not affect visibility, so only the effective-provider text and the error
    /// properties are re-raised.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveWebSearchProviderText))]
    [NotifyPropertyChangedFor(nameof(WebSearchCustomTemplateError))]
    [NotifyPropertyChangedFor(nameof(HasWebSearchCustomTemplateError))]
    private string _webSearchCustomTemplate;

    [ObservableProperty]
    private bool _typeAwareAnalysisEnabled;

    [ObservableProperty]
    private bool _analyzeImmediatelyOnLoad;

    /// <summary>
    /// Sampling-knob gating by the <b>SELECTED</b> model: for an Anthropic model the controls are
    /// disabled and the notice names the selected model when that model is unsupported. Supported
    /// models, and every other provider, keep the controls enabled. The capability check consults
    /// the catalog entry for the model together with
    /// <see cref="Garneno.Llm.Anthropic.AnthropicSamplingCapability"/>; an unavailable catalog
    /// leaves the entry empty.
    /// </summary>
    private void UpdateSamplingKnobGate()
    {
        // Knobs start enabled, so non-Anthropic providers and a blank model skip the capability
        // check and stay enabled.
        var gated = true;
        if (string.Equals(
                ProviderTypeToProviderName(SelectedProviderType), "anthropic", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(SelectedModel))
        {
            ModelEntry? catalogEntry = null;
            // Only InvalidOperationException is caught here. Any other exception from loading the
            // catalog propagates out of the gate update.
            try
            {
                // The "anthropic" literal must match what ProviderTypeToProviderName returns for
                // "Anthropic", or the lookup misses the entry.
                catalogEntry = new ModelCatalogLoader(null).Load().GetModel("anthropic", SelectedModel);
            }
            catch (InvalidOperationException ex)
            {
                LogModelCatalogUnavailable(_logger, ex);
            }

            // When the catalog load throws, catalogEntry is still null here, so IsSupported
            // decides from the model id alone.
            gated = AnthropicSamplingCapability.IsSupported(catalogEntry, SelectedModel);
        }

        SamplingKnobsEnabled = gated;
        // The hint is empty exactly when the knobs are enabled. Invariant culture keeps the
        // message independent of the user's locale.
        SamplingKnobsHint = gated
            ? string.Empty
            : string.Create(CultureInfo.InvariantCulture, $"Not supported by {SelectedModel}: this model generation rejects temperature/top-p/top-k (HTTP 400), so Garneno does not send them. Saved values are kept and apply again on models that accept them.");
    }

    /// <summary>
    /// Writes the current knob fields into the staged <see cref="_workingKnobOverrides"/>
    /// bucket, keyed by the selected provider and model id. The "(provider default)" effort
    /// choice is stored as absent. A fully empty bucket is dropped rather than stored.
    /// </summary>
    private void SaveCurrentKnobs()
    {
        // Reentrancy guard: while the knobs are being rebound to another model or populated at
        // load, the fields do not hold edits for the current key, so nothing is written.
        if (_isRebindingKnobs || _isLoadingSettings)
        {
            // This returns before the key is computed, so a rebind or load never creates or
            // removes a bucket.
            return;
        }

        // The key uses the same provider-name mapping as the catalog lookup, so each
        // provider/model pair keeps its own overrides.
        var key = KnobOverrides.KeyFor(ProviderTypeToProviderName(SelectedProviderType), SelectedModel);
        // Mapping "(provider default)" to null lets a bucket with no real choices report IsEmpty.
        var overrides = new KnobOverrides
        {
            Temperature = ToDouble(CurrentTemperature),
            TopP = ToDouble(CurrentTopP),
            TopK = ToInt(CurrentTopK),
            ThinkingEffort = string.Equals(CurrentThinkingEffort, DefaultEffortChoice, StringComparison.Ordinal)
                ? null
                : CurrentThinkingEffort,
        };

        // Removing the key here means clearing every knob also discards a bucket staged earlier
        // for this model, instead of leaving its old values behind.
        if (overrides.IsEmpty)
        {
            _workingKnobOverrides.Remove(key);
            return;
        }

        // The whole bucket is replaced. Fields left unset in the current edit do not carry over
        // from the previous bucket.
        _workingKnobOverrides[key] = overrides;
    }

    /// <summary>
    /// The one mapping from a display provider type to the provider-name key used by
    /// <c>KnobOverrides.KeyFor</c>, <c>IsSupported</c> and the model catalog. Every unknown type
    /// keeps its lowercase form. Internal static for the mapping tests.
    /// </summary>
    internal static string ProviderTypeToProviderName(string providerType) => providerType switch
    {
        "Anthropic" => "anthropic",
        "Gemini" => "gemini",
        "OpenAiCompatible" => "openai-compatible",
        "HuggingFace" => "huggingface",
        _ => providerType.ToLowerInvariant(),
    };

    /// <summary>
    /// A double cast to decimal throws OverflowException for NaN, infinity or magnitudes beyond
    /// decimal's range.
    /// </summary>
    private static decimal? ToDecimal(double? value) => value is null ? null : (decimal)value.Value;

    /// <summary>
    /// Decimal to double can lose precision: 0.7m becomes the nearest double, not exactly 0.7.
    /// </summary>
    private static double? ToDouble(decimal? value) => value is null ? null : (double)value.Value;

    /// <summary>
    /// The cast truncates toward zero (3.9m gives 3) and throws OverflowException outside the int
    /// range.
    /// </summary>
    private static int? ToInt(decimal? value) => value is null ? null : (int)value.Value;

    /// <summary>
    /// These partial methods are source-generated logging calls. The event ids in this class run 1
    /// to 16 without repeats, and a new message needs an unused id.
    /// </summary>
    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Warning,
        Message = "Live model-catalog refresh for {Provider} failed; falling back to cache")]
    private static partial void LogLiveCatalogRefreshFailed(ILogger logger, Exception ex, string provider);

    [LoggerMessage(
        EventId = 2,
        Level = LogLevel.Debug,
        Message = "Background refresh for {Provider} failed (non-fatal)")]
    private static partial void LogBackgroundRefreshFailed(ILogger logger, Exception ex, string provider);

    /// <summary>
    /// Raised when UpdateSamplingKnobGate cannot load the catalog. The gate still runs with a null
    /// entry afterwards.
    /// </summary>
    [LoggerMessage(
        EventId = 3,
        Level = LogLevel.Warning,
        Message = "Model catalog unavailable; per-purpose Settings UI is hidden")]
    private static partial void LogModelCatalogUnavailable(ILogger logger, Exception ex);

    [LoggerMessage(
        EventId = 4,
        Level = LogLevel.Warning,
        Message = "Failed to record settings-change audit entry")]
    private static partial void LogSettingsAuditFailed(ILogger logger, Exception ex);

    [LoggerMessage(
        EventId = 5,
        Level = LogLevel.Warning,
        Message = "Anthropic connection test failed")]
    private static partial void LogConnectionTestFailed(ILogger logger, Exception ex);

    [LoggerMessage(
        EventId = 6,
        Level = LogLevel.Warning,
        Message = "Anthropic connection test network failure")]
    private static partial void LogConnectionTestNetworkFailure(ILogger logger, Exception ex);

    /// <summary>
    /// A background cached-model read for a per-purpose picker failed (non-fatal — the
    /// catalog-only suggestions are already shown).
    /// </summary>
    [LoggerMessage(
        EventId = 7,
        Level = LogLevel.Debug,
        Message = "Reading cached model enumeration for the per-purpose pickers failed (non-fatal; catalog-only)")]
    private static partial void LogPurposePickerCacheReadFailed(ILogger logger, Exception ex);

    /// <summary>
    /// The rebuild failure is logged, not thrown, so a saved settings change survives a failed
    /// chain rebuild.
    /// </summary>
    [LoggerMessage(
        EventId = 8,
        Level = LogLevel.Warning,
        Message = "LLM provider-chain rebuild after settings save failed; the previous chain remains active")]
    private static partial void LogLlmRebuildFailed(ILogger logger, Exception ex);

    /// <summary>
    /// A fire-and-forget provider-switch flow failed; the selection itself stands and the lists
    /// refresh on the next open.
    /// </summary>
    [LoggerMessage(
        EventId = 9,
        Level = LogLevel.Warning,
        Message = "Provider-switch flow failed; the provider selection stands and collections refresh on the next open")]
    private static partial void LogProviderSwitchFlowFailed(ILogger logger, Exception ex);

    /// <summary>
    /// A fire-and-forget AI-availability refresh failed; the persisted availability is stale
    /// until the next launch re-detects.
    /// </summary>
    [LoggerMessage(
        EventId = 10,
        Level = LogLevel.Warning,
        Message = "AI availability refresh after a settings mutation failed; the next launch re-detects")]
    private static partial void LogAvailabilityRefreshFailed(ILogger logger, Exception ex);

    /// <summary>
    /// The user-confirmed key removal. Logs ONLY the provider label, never key material.
    /// </summary>
    [LoggerMessage(
        EventId = 11,
        Level = LogLevel.Information,
        Message = "Settings: {Provider} API key removed by the user; live chain rebuilt to the no-key state")]
    private static partial void LogApiKeyRemoved(ILogger logger, string provider);

    /// <summary>
    /// The changed key was rejected by its endpoint and the save is blocked. Logs ONLY the
    /// provider label, never key material.
    /// </summary>
    [LoggerMessage(
        EventId = 12,
        Level = LogLevel.Warning,
        Message = "Settings save: {Provider} rejected the changed key; save blocked, nothing persisted")]
    private static partial void LogSaveKeyRejected(ILogger logger, string provider);

    /// <summary>
    /// The changed key could not be verified, so the save is blocked behind the Save-anyway
    /// affordance. Logs ONLY the provider label, never key material.
    /// </summary>
    [LoggerMessage(
        EventId = 13,
        Level = LogLevel.Warning,
        Message = "Settings save: {Provider} unreachable while verifying the changed key; offering Save-anyway")]
    private static partial void LogSaveKeyUnreachable(ILogger logger, string provider);

    /// <summary>
    /// The user chose Save anyway after an unverified save block: the changed keys persist
    /// unverified. Logs only the fact, never key material.
    /// </summary>
    [LoggerMessage(
        EventId = 14,
        Level = LogLevel.Information,
        Message = "Settings save: user chose Save anyway; changed keys persisted unverified")]
    private static partial void LogSaveAnywayChosen(ILogger logger);

    /// <summary>
    /// A failed default-browser search-engine probe — the General page then shows the fallback
    /// wording instead of claiming a non-default provider.
    /// </summary>
    [LoggerMessage(
        EventId = 15,
        Level = LogLevel.Debug,
        Message = "Settings: probing the default browser's search engine failed; the General page shows the honest fallback wording")]
    private static partial void LogBrowserSearchProbeFailed(ILogger logger, Exception ex);

    /// <summary>
    /// The configured base URL is not a web address, so the changed key was not checked and the
    /// save is blocked behind the Save-anyway affordance. Logs ONLY the provider label.
    /// </summary>
    [LoggerMessage(
        EventId = 16,
        Level = LogLevel.Warning,
        Message = "Settings save: {Provider} base URL is not a web address, so the changed key was not checked; offering Save-anyway")]
    private static partial void LogSaveKeyEndpointAddressInvalid(ILogger logger, string provider);
}
