using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Common;
using Garneno.App.Services;
using Garneno.Llm;
using Garneno.Llm.ModelCatalog;
using Garneno.Llm.OpenAiCompatible;
using Microsoft.Extensions.Logging;

namespace Garneno.App.ViewModels.Settings;

/// <summary>
/// Per-provider settings card view-model. One instance per supported provider;
/// the parent screen owns the collection.
/// </summary>
/// <remarks>
/// The card carries everything the view needs to
/// render the small card chrome (API key input, base URL, model dropdown,
/// status dot, Test + Refresh buttons): callers seed the properties and call
/// <see cref="InitializeStatusFromKey" /> at construction.
/// </remarks>
public sealed partial class ProviderConfigViewModel : ObservableObject
{
    private readonly IModelCatalogProvider? _catalog;
    private readonly ModelCacheStore _modelCache;
    private readonly ILlmReachabilityTracker? _reachability;
    private readonly ILogger _logger;
    // The validator is built from the single catalog adapter this card was
    // given; null when the card has no adapter.
    private readonly ApiKeyValidator? _validator;

    public ProviderConfigViewModel(
        LlmProviderDescriptor descriptor,
        IModelCatalogProvider? catalog,
        ModelCacheStore modelCache,
        ILlmReachabilityTracker? reachability,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(modelCache);
        ArgumentNullException.ThrowIfNull(logger);
        Descriptor = descriptor;
        _catalog = catalog;
        _modelCache = modelCache;
        _reachability = reachability;
        _logger = logger;
        // The validator wraps only this card's adapter. When there is no adapter, both the live
        // test and the silent refresh return early.
        _validator = catalog is null
            ? null
            : new ApiKeyValidator([catalog], logger);
    }

    /// <summary>
    /// Raised after the card's live test has enumerated the models a user-configured
    /// endpoint serves.
    /// </summary>
    public event EventHandler<EndpointModelsListedEventArgs>? EndpointModelsListed;

    /// <summary>The static descriptor this card was built from.</summary>
    public LlmProviderDescriptor Descriptor { get; }

    /// <summary>
    /// Hint shown under the base URL when it isn't a full http(s) address, or
    /// <see langword="null"/> when no warning applies — a non-endpoint card, an
    /// empty address, or a well-formed address.
    /// </summary>
    internal string? EndpointAddressProblem
    {
        get
        {
            // The pattern also matches a null catalog, so cards without an endpoint-scoped adapter
            // never get a warning. An empty or whitespace address gets no warning either.
            if (_catalog is not { IsEndpointScoped: true } || string.IsNullOrWhiteSpace(BaseUrl)
                || OpenAiCompatibleProvider.IsSupportedBaseUrl(BaseUrl))
            {
                return null;
            }
            return "The base URL is not a full web address — enter it starting with "
                 + "http:// or https:// (for a local Ollama server, "
                 + "http://localhost:11434/v1/).";
        }
    }

    /// <summary>Card header label, mirrors <see cref="Descriptor"/>'s DisplayName.</summary>
    public string DisplayName => Descriptor.DisplayName;

    /// <summary>Placeholder text shown in the API key input when no key is saved.</summary>
    public string ApiKeyWatermark => Descriptor.ApiKeyWatermark;

    /// <summary>Conditional read-only hint (e.g. NVIDIA's free-credit ceiling). Empty when none.</summary>
    public string ApiKeyHint => Descriptor.ApiKeyHint;

    /// <summary>
    /// Changing the key raises notifications for every derived key property, so the mask, preview
    /// and visibility bindings never show a stale key.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasApiKey), nameof(MaskedApiKeyPreview), nameof(ApiKeyPreview), nameof(IsApiKeyPreviewVisible))]
    private string _apiKey = string.Empty;

    /// <summary>
    /// A key of only whitespace counts as no key here.
    /// </summary>
    public bool HasApiKey => !string.IsNullOrWhiteSpace(ApiKey);

    /// <summary>
    /// Whether the provider refuses calls without a key. False for self-hosted
    /// endpoints running unauthenticated. Mirrors
    /// <see cref="LlmProviderFactory.RequiresApiKey"/>.
    /// </summary>
    public bool IsApiKeyRequired => LlmProviderFactory.RequiresApiKey(Descriptor.ProviderType);

    /// <summary>
    /// Masked preview shown next to the API key input when an existing key is
    /// loaded — first four characters then an ellipsis for keys of 16 characters
    /// or more, bullets for shorter keys, and "(no key)" when there's no key.
    /// </summary>
    public string MaskedApiKeyPreview
        => string.IsNullOrEmpty(ApiKey)
            ? "(no key)"
            : (ApiKey.Length >= 16 ? ApiKey[..4] + "…" : "•••");

    /// <summary>
    /// Key text shown when <see cref="ShowApiKey" /> is toggled on, routed through
    /// <see cref="SecretPreview"/>.
    /// </summary>
    public string ApiKeyPreview => SecretPreview.Format(ApiKey);

    /// <summary>
    /// Visibility helper for the XAML binding — true only when the user has
    /// toggled show-key on a card with an actual key.
    /// </summary>
    public bool IsApiKeyPreviewVisible => ShowApiKey && ApiKeyPreview.Length > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ApiKeyPreview), nameof(IsApiKeyPreviewVisible))]
    private bool _showApiKey;

    /// <summary>
    /// Each dot flag is derived from Status, so they are listed here to refresh whenever Status
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStatusGreen), nameof(IsStatusAmber), nameof(IsStatusRed), nameof(IsStatusGrey), nameof(IsTestingConnection))]
    private LlmProviderStatus _status = LlmProviderStatus.Unconfigured;

    /// <summary>
    /// Short human-readable detail accompanying the <see cref="Status"/>
    /// dot — e.g. "Connected — 142 models available" or "Invalid key — this key
    /// was rejected by Gemini". Empty for a card with no key.
    /// </summary>
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// Convenience properties for the XAML binding to avoid enum value
    /// converters for every dot.
    /// </summary>
    public bool IsStatusGreen => Status == LlmProviderStatus.Connected;
    /// <summary>Whether the status dot is amber — configured but not live-tested.</summary>
    public bool IsStatusAmber => Status == LlmProviderStatus.Configured;
    /// <summary>Whether the status dot is red — unreachable or auth failed.</summary>
    public bool IsStatusRed => Status is LlmProviderStatus.Unreachable or LlmProviderStatus.AuthFailed;
    /// <summary>Whether the status dot is grey — no key configured.</summary>
    public bool IsStatusGrey => Status == LlmProviderStatus.Unconfigured;
    /// <summary>Whether the status dot is mid-one-shot-test — busy, not an error.</summary>
    public bool IsTestingConnection => Status == LlmProviderStatus.Testing;

    /// <summary>The model catalog populated by the last Refresh-models call.</summary>
    public ObservableCollection<ModelEntry> Models { get; } = [];

    /// <summary>Currently selected model id. Empty when no model is picked.</summary>
    [ObservableProperty] private string _selectedModelId = string.Empty;

    [ObservableProperty] private bool _isRefreshingModels;

    [ObservableProperty] private bool _isExpanded;

    /// <summary>
    /// Custom endpoint URL — only visible on the advanced LM Studio / Ollama
    /// card. Empty for first-class providers.
    /// </summary>
    [ObservableProperty] private string _baseUrl = string.Empty;

    /// <summary>
    /// True when this card's base URL field should be visible — the advanced
    /// LM Studio / Ollama card, whose free-text base URL field is the right
    /// shape for a self-hosted endpoint.
    /// </summary>
    public bool ShowsBaseUrl => Descriptor.IsAdvanced;

    [RelayCommand]
    private void ToggleApiKeyVisibility() => ShowApiKey = !ShowApiKey;

    [RelayCommand]
    public async Task TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // A provider that accepts calls without a key falls through to the live test even with an
        // empty field. Only a required-key provider with no key stops here and goes grey.
        if (!HasApiKey && IsApiKeyRequired)
        {
            StatusMessage = "No API key configured.";
            Status = LlmProviderStatus.Unconfigured;
            return;
        }
        // This goes amber rather than red because nothing was actually rejected. The validator is
        // null exactly when the catalog is, so both checks fail together.
        if (_catalog is null || _validator is null)
        {
            // No live adapter wired up — surface a clear message instead
            // of a misleading "key rejected".
            StatusMessage = $"No live catalog adapter for {DisplayName} yet — Save and try chatting to verify.";
            Status = LlmProviderStatus.Configured;
            return;
        }
        // Answer a visibly wrong base URL before any
        // network round-trip — probing it first stalls a click for seconds
        // before the wrongness surfaces. Treated as Unreachable: it IS an
        // unreachable address.
        var addressProblem = EndpointAddressProblem;
        // This check runs before Status is set to Testing, so a malformed address goes straight
        // from its previous dot to red and never shows a busy state.
        if (addressProblem is not null)
        {
            Status = LlmProviderStatus.Unreachable;
            StatusMessage = addressProblem;
            return;
        }
        // Setting Status raises change notifications for every dot flag and IsTestingConnection,
        // so the view switches to the busy state before the await.
        Status = LlmProviderStatus.Testing;
        StatusMessage = "Testing…";

        // The validation round-trip belongs to the shared validator; this card
        // only maps the outcome to its own status dot, message and logs.
        var result = await _validator.ValidateAsync(
            Descriptor.ProviderType, ApiKey, BaseUrl, cancellationToken).ConfigureAwait(true);

        switch (result.Outcome)
        {
            // This guarded case must stay above the plain Validated case, or a rate-limited result
            // would fall into the branch that writes the cache. As written, a rate-limited pass
            // leaves the cache, the last-tested stamp and the dropdown untouched.
            case ApiKeyValidationOutcome.Validated when result.RateLimited:
                // The key authenticated yet was rate-limited, so the card goes
                // green with an advisory instead of a false "key was rejected".
                Status = LlmProviderStatus.Connected;
                StatusMessage = "Key verified — the provider is rate-limiting right now; refresh models shortly.";
                LogTestConnectionRateLimited(_logger, Descriptor.ProviderType);
                break;
            case ApiKeyValidationOutcome.Validated:
                // Persist the catalog into the cache so the dropdown doesn't
                // refetch on next panel open. StampLastTested stays inside the
                // authoritative branch: an auth failure must never stamp it.
                await _modelCache.SetAsync(_catalog.ProviderId, result.Models, cancellationToken).ConfigureAwait(true);
                // The stamp is written only after the list itself has been stored, so a stamped
                // provider always has a cached list from the same test.
                await _modelCache.StampLastTestedAsync(_catalog.ProviderId, cancellationToken).ConfigureAwait(true);
                ApplyModels(result.Models);
                Status = LlmProviderStatus.Connected;
                // Singular only for exactly one model: 1 gives "1 model", while 0 and 142 give "0
                // models" and "142 models".
                StatusMessage = $"Connected — {result.ModelCount} model{(result.ModelCount == 1 ? string.Empty : "s")} available";
                LogTestConnectionSucceeded(_logger, Descriptor.ProviderType, result.ModelCount);
                // The event fires only for endpoint-scoped catalogs; first-class providers update
                // just the cache and their own dropdown.
                if (_catalog.IsEndpointScoped)
                {
                    EndpointModelsListed?.Invoke(this, new EndpointModelsListedEventArgs(_catalog.ProviderId, result.Models));
                }
                break;
            case ApiKeyValidationOutcome.AuthFailed:
                Status = LlmProviderStatus.AuthFailed;
                // An endpoint running unauthenticated that challenges anyway gets
                // a message that doesn't blame a key the field says is optional.
                StatusMessage = !HasApiKey
                    ? "This endpoint asked for an API key — paste the key it expects, then Test again."
                    : $"Invalid key — this key was rejected by {DisplayName}; check for typos or expiration.";
                // Never the key, only the provider and the outcome.
                LogTestConnectionAuthFailed(_logger, Descriptor.ProviderType);
                break;
            case ApiKeyValidationOutcome.Unreachable:
                Status = LlmProviderStatus.Unreachable;
                // The status line is capped at 120 characters and the log line at 200. For
                // example, a 150-character detail shows as its first 120 characters plus "…" on
                // the card, and in full in the log.
                StatusMessage = $"Network unreachable — {Truncate(result.Detail, 120)}";
                // Bounded single-line detail, no URL, no key.
                LogTestConnectionUnreachable(_logger, Descriptor.ProviderType, Truncate(result.Detail, 200));
                break;
            // This covers every outcome not handled above, which the card cannot judge as pass or
            // fail, so it stays amber instead of red.
            default:
                Status = LlmProviderStatus.Configured;
                StatusMessage = $"Can't verify keys for {DisplayName} — Save the key and try chatting to verify.";
                break;
        }
    }

    /// <summary>
    /// Non-interactive twin of <see cref="TestConnectionAsync"/> for the advanced
    /// endpoint card's open-time refresh: any failure —
    /// offline, dead endpoint, protected provider, timeout — leaves the cached
    /// list untouched and is logged at Debug level only. A success announces the
    /// refreshed models the way the live test does, so the open list follows the
    /// endpoint.
    /// </summary>
    public async Task RefreshSilentlyAsync(CancellationToken cancellationToken = default)
    {
        // Unlike TestConnectionAsync, this requires a key even for providers that can run keyless,
        // so a keyless card is never refreshed here. It never touches Status, StatusMessage or
        // Models; only the cache and the event can change.
        if (_catalog is null || _validator is null || !HasApiKey)
        {
            return;
        }
        // Every exception is caught, including cancellation, so a cancelled open-time refresh ends
        // as a Debug log line, not a thrown OperationCanceledException.
        try
        {
            var result = await _validator.ValidateAsync(
                Descriptor.ProviderType, ApiKey, BaseUrl, cancellationToken).ConfigureAwait(true);

            // Any other outcome writes nothing, so the previously cached list and its last-tested
            // stamp stay as they were.
            if (result.Outcome == ApiKeyValidationOutcome.Validated)
            {
                await _modelCache.SetAsync(_catalog.ProviderId, result.Models, cancellationToken).ConfigureAwait(true);
                await _modelCache.StampLastTestedAsync(_catalog.ProviderId, cancellationToken).ConfigureAwait(true);
                if (_catalog.IsEndpointScoped)
                {
                    EndpointModelsListed?.Invoke(this, new EndpointModelsListedEventArgs(_catalog.ProviderId, result.Models));
                }
            }
        }
        catch (Exception ex)
        {
            // The open-time refresh is expected to fail while an endpoint is
            // powered down; a Debug line keeps the failure traceable.
            LogSilentRefreshFailed(_logger, Descriptor.ProviderType, ex);
            // Silent by contract: the cached list stands.
        }
    }

    /// <summary>
    /// Refresh shares the whole test path, so it also moves the status dot and message and is
    /// subject to the same no-key and bad-address early exits.
    /// </summary>
    [RelayCommand]
    private async Task RefreshModelsAsync(CancellationToken cancellationToken = default) =>
        // Refresh-models performs a real listing call — routing it through the
        // same validation round-trip keeps the dropdown, the cache and the
        // status dot consistent with each other.
        await TestConnectionAsync(cancellationToken).ConfigureAwait(true);

    /// <summary>
    /// Set the initial <see cref="Status" /> from <see cref="ApiKey" />. Cards
    /// with a previously-saved key start at <see cref="LlmProviderStatus.Configured" />
    /// (amber) so the user knows it's pending verification; cards with no key
    /// start at <see cref="LlmProviderStatus.Unconfigured" />.
    /// </summary>
    public void InitializeStatusFromKey(bool isActiveProvider = false)
    {
        // This check must come before the plain no-key check. Otherwise a keyless active endpoint
        // would render grey as if unconfigured.
        if (!HasApiKey && isActiveProvider && !IsApiKeyRequired)
        {
            // Keyless endpoint type as the ACTIVE provider: ready at first
            // render, the way a keyed card shows Configured — but only until
            // a probe overrides it (AuthFailed / Unreachable).
            Status = LlmProviderStatus.Configured;
            StatusMessage = "Running without an API key — try chatting to verify the endpoint answers.";
            return;
        }

        if (!HasApiKey)
        {
            Status = LlmProviderStatus.Unconfigured;
            StatusMessage = string.Empty;
            return;
        }

        Status = LlmProviderStatus.Configured;
        StatusMessage = "Key saved. Click Test to verify and load models.";

        // When the app has recently seen this
        // endpoint fail, say so instead of the value-free hint.
        if (_reachability is { IsReachable: false } && _reachability.LastFailureReason is { Length: > 0 } failure)
        {
            // The failure reason is appended only when the tracker reports the endpoint
            // unreachable and gives a non-empty reason; otherwise the plain saved-key hint stays.
            StatusMessage = $"Key saved, but LILA recently saw: {failure}. Click Test to verify.";
        }
    }

    /// <summary>
    /// Populate the model dropdown from the cache if one exists. Cheap and
    /// does not hit the network.
    /// </summary>
    public async Task PopulateFromCacheAsync(CancellationToken cancellationToken = default)
    {
        if (_catalog is null)
        {
            return;
        }
        var cached = await _modelCache.GetAsync(_catalog.ProviderId, cancellationToken).ConfigureAwait(true);
        // A cached but empty list is ignored, so it cannot wipe a dropdown or selection already on
        // screen.
        if (cached is not null && cached.Models.Count > 0)
        {
            ApplyModels(cached.Models);
        }
    }

    /// <summary>
    /// SelectedModelId is read before Models is cleared, so the guard is given the pick that
    /// existed before the list was replaced.
    /// </summary>
    private void ApplyModels(IReadOnlyList<ModelEntry> entries)
    {
        // Preserve the user's pick: the guard keeps a previously-selected model
        // in the dropdown even when the provider no longer advertises it, so the
        // Save path round-trips the id unchanged. Only when the guard reports no
        // saved pick does the first entry become the selection.
        var previousModelId = SelectedModelId;
        Models.Clear();
        foreach (var entry in entries)
        {
            Models.Add(entry);
        }
        var presence = ModelSelectionGuard.EnsureSavedIdPresent(Models, previousModelId);
        // An empty list leaves SelectedModelId as it was; there is no first entry to fall back to.
        if (presence == SavedModelPresence.NoSavedId && Models.Count > 0)
        {
            SelectedModelId = Models[0].Id;
        }
    }

    /// <summary>
    /// Strings up to max are returned unchanged. Longer ones become max characters plus one
    /// ellipsis, so the result is at most max + 1 long.
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length > max ? s[..max] + "…" : s;

    [LoggerMessage(EventId = 5001, Level = LogLevel.Information, Message = "LLM Settings: test connection for {Provider} succeeded — {ModelCount} models")]
    private static partial void LogTestConnectionSucceeded(ILogger logger, string provider, int modelCount);

    [LoggerMessage(EventId = 5002, Level = LogLevel.Warning, Message = "LLM Settings: test connection for {Provider} rejected the key")]
    private static partial void LogTestConnectionAuthFailed(ILogger logger, string provider);

    [LoggerMessage(EventId = 5004, Level = LogLevel.Warning, Message = "LLM Settings: test connection for {Provider} was rate-limited (key authenticated)")]
    private static partial void LogTestConnectionRateLimited(ILogger logger, string provider);

    [LoggerMessage(EventId = 5005, Level = LogLevel.Warning, Message = "LLM Settings: test connection for {Provider} could not reach the endpoint: {Detail}")]
    private static partial void LogTestConnectionUnreachable(ILogger logger, string provider, string detail);

    [LoggerMessage(EventId = 5007, Level = LogLevel.Debug, Message = "LLM Settings: silent refresh for {Provider} failed (non-fatal)")]
    private static partial void LogSilentRefreshFailed(ILogger logger, string provider, Exception exception);
}
