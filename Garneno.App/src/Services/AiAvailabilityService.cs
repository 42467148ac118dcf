namespace Garneno.App.Services;

using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Garneno.Llm;
using Garneno.Storage.Credentials;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;

/// <summary>
/// Process-singleton live source of truth for "is the AI agent usable right
/// now?" plus the key-lifecycle state.
///
/// <para>
/// The agent-availability half is computed via
/// <see cref="LlmProviderFactory.RequiresApiKey"/> +
/// <see cref="LlmProviderFactory.DescribeUnusableEndpoint"/> +
/// <see cref="ICredentialStore.GetSecret"/> and exposed via
/// <see cref="RefreshAsync"/>.
/// </para>
///
/// <para>
/// The key half (<see cref="KeyLifecycle"/>, <see cref="KeyLifecycleChanged"/>)
/// layers the validation stamp + the reachability outcome stream on top of
/// that truth WITHOUT changing it, and ONLY for the configured provider.
/// The degradation/decay CONSUME sites live here (not in the state record)
/// so the record stays a pure (state, reason) value type.
/// </para>
/// </summary>
public sealed partial class AiAvailabilityService : IAiAvailabilityService
{
    /// <summary>
    /// Fallback provider when the settings leave the provider type blank or whitespace. Both
    /// RefreshAsync and ReportKeyValidatedAsync apply it, so they always resolve the same
    /// credential slot.
    /// </summary>
    private const string AnthropicProviderId = "Anthropic";

    private readonly ISettingsStore _settings;
    private readonly ICredentialStore _credentials;
    private readonly IKeyValidationStampStore _stampStore;
    private readonly TimeProvider _clock;
    private readonly ILogger<AiAvailabilityService> _logger;

    // Snapshot state — written under a single lock; read everywhere else.
    // The lock is held only for the field reads + the snapshot rewrite;
    // the IO (settings load, credential store) happens outside it.
    private readonly Lock _gate = new();
    private bool _isAvailable;
    private string _reason = "Not configured";
    private string? _provider;
    private string? _model;

    // Key half — mutated ONLY under _gate, read non-blocking via
    // KeyLifecycle. _baseline is the layer the reachability stream folds
    // its transient verdicts into; the decayable fields are CONSUMED into
    // the derived value by ComputeEffectiveLocked.
    private KeyState _baseline;
    private DegradedReason? _degradedReason;
    private DateTimeOffset _degradedAtUtc;
    private DateTimeOffset? _rateLimitResetUtc;
    private int _validationsInFlight;

    // Identity of the configured provider's stored key. Null when no key
    // is stored; a refresh that swaps the key clears the carried
    // degradation before publishing.
    private string? _activeFingerprint;

    // Lazily loaded from the store on the first refresh.
    private KeyValidationStamp? _stamp;
    private bool _stampLoaded;

    public AiAvailabilityService(
        ISettingsStore settings,
        ICredentialStore credentials,
        ILlmReachabilityTracker reachability,
        IKeyValidationStampStore stampStore,
        TimeProvider clock,
        ILogger<AiAvailabilityService> logger)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(reachability);
        ArgumentNullException.ThrowIfNull(stampStore);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        _settings = settings;
        _credentials = credentials;
        _stampStore = stampStore;
        _clock = clock;
        _logger = logger;

        // The service lives as long as the process, so the subscription
        // needs no unsubscribe pair.
        reachability.OutcomeObserved += OnLlmOutcomeObserved;
    }

    /// <inheritdoc />
    public bool IsAvailable { get { lock (_gate) { return _isAvailable; } } }

    /// <inheritdoc />
    public string Reason { get { lock (_gate) { return _reason; } } }

    /// <inheritdoc />
    public string? Provider { get { lock (_gate) { return _provider; } } }

    /// <inheritdoc />
    public string? Model { get { lock (_gate) { return _model; } } }

    public event EventHandler? AvailabilityChanged;

    /// <inheritdoc />
    /// <remarks>
    /// <c>KeyLifecycle</c> is a derived view: the event fires only when the
    /// derived value actually moved. When both halves move in one update,
    /// the availability event fires first.
    /// </remarks>
    public event EventHandler? KeyLifecycleChanged;

    /// <inheritdoc />
    public KeyLifecycleState KeyLifecycle
    {
        get
        {
            // The clock is read before the lock is taken, so decay is judged against one instant
            // for this whole read.
            var now = _clock.GetUtcNow();
            lock (_gate) { return ComputeEffectiveLocked(now); }
        }
    }

    /// <inheritdoc />
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        AppSettings settings;
        try
        {
            // Cancellation is rethrown rather than mapped to "Settings unavailable", so a
            // cancelled refresh leaves the last published state untouched.
            settings = await _settings.LoadAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogSettingsLoadFailed(ex);

            // Settings unreadable — AI not available; fingerprint stays
            // null (nothing to screen a key against).
            UpdateState(
                available: false,
                reason: "Settings unavailable",
                provider: null,
                model: null,
                fingerprint: null,
                keyRequired: true);
            return;
        }

        // The settings-selected provider rules, credential store keyed by
        // provider; an empty provider type falls back to Anthropic.
        var providerId = string.IsNullOrWhiteSpace(settings.LlmProviderType)
            ? AnthropicProviderId
            : settings.LlmProviderType;
        var slot = LlmKeySlots.ForProvider(providerId);
        var apiKey = _credentials.GetSecret(slot);
        var hasConfiguredKey = !string.IsNullOrWhiteSpace(apiKey);
        var requiresKey = LlmProviderFactory.RequiresApiKey(providerId);
        var unusableReason = LlmProviderFactory.DescribeUnusableEndpoint(
            providerId, settings.LlmModel, settings.LlmBaseUrl);

        // Available iff EITHER (a) there IS a configured key, OR (b) the
        // agent is keyless — AND the endpoint wiring is usable.
        var keySatisfied = hasConfiguredKey || !requiresKey;
        var available = keySatisfied && unusableReason is null;

        // A missing key outranks an unusable endpoint. The reason only says "Configured: Provider
        // Model" when both checks pass.
        var reason = !keySatisfied
            ? "Not configured"
            : unusableReason
                ?? string.Create(
                    CultureInfo.InvariantCulture,
                    $"Configured: {providerId} {settings.LlmModel}");

        // Only the fingerprint is kept in memory. The raw key is never stored on the service.
        var fingerprint = hasConfiguredKey ? KeyFingerprint.Compute(apiKey!) : null;

        // Load the persisted stamp (once) so UpdateState can match it
        // against the current key.
        await EnsureStampLoadedAsync(ct).ConfigureAwait(false);

        // The provider is passed as the resolved id, never null, so a blank setting and an
        // explicit Anthropic setting compare equal in UpdateState.
        UpdateState(available, reason, providerId, settings.LlmModel, fingerprint, requiresKey);
    }

    /// <inheritdoc />
    public void ReportKeyValidationStarted()
    {
        MutateLifecycle(() => _validationsInFlight++);
    }

    /// <inheritdoc />
    public void ReportKeyValidationEnded()
    {
        // Clamped at zero so an unmatched End call cannot push the count negative. A negative
        // count would hide a later Started call from the Validating check.
        MutateLifecycle(() => _validationsInFlight = Math.Max(0, _validationsInFlight - 1));
    }

    /// <inheritdoc />
    public async Task ReportKeyValidatedAsync(CancellationToken ct = default)
    {
        // Re-read the settings-selected provider.
        var settings = await _settings.LoadAsync(ct).ConfigureAwait(false);
        var providerId = string.IsNullOrWhiteSpace(settings.LlmProviderType)
            ? AnthropicProviderId
            : settings.LlmProviderType;
        var apiKey = _credentials.GetSecret(LlmKeySlots.ForProvider(providerId));
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            LogValidatedWithoutStoredKey(providerId);
            return;
        }

        var stamp = new KeyValidationStamp(providerId, KeyFingerprint.Compute(apiKey), _clock.GetUtcNow());
        // The stamp is saved before the in-memory state moves. If the save throws, the lifecycle
        // stays unchanged and no event fires.
        await _stampStore.SaveAsync(stamp, ct).ConfigureAwait(false);

        MutateLifecycle(() =>
        {
            _stamp = stamp;
            _stampLoaded = true;
            // The fingerprint is adopted here as well, so the next refresh with the same key does
            // not see a key swap and clear anything.
            _activeFingerprint = stamp.FingerprintSha256;
            _baseline = KeyState.Valid;
            ClearDegradationLocked();
        });
        LogKeyProofRecorded(providerId);
    }

    private void UpdateState(
        bool available, string reason, string? provider, string? model,
        string? fingerprint, bool keyRequired)
    {
        bool availabilityChanged;
        bool keyChanged;
        var now = _clock.GetUtcNow();
        lock (_gate)
        {
            // Captured before any field changes, so keyChanged compares the old derived state with
            // the new one.
            var oldKey = ComputeEffectiveLocked(now);

            availabilityChanged =
                _isAvailable != available
                || !string.Equals(_reason, reason, StringComparison.Ordinal)
                || !string.Equals(_provider, provider, StringComparison.Ordinal)
                || !string.Equals(_model, model, StringComparison.Ordinal);

            // A tracked key that changed (fingerprint or provider) carries
            // no verdict about itself: the old key's degradation must not
            // carry over. Detected HERE, before the fields are overwritten.
            if (!string.Equals(_activeFingerprint, fingerprint, StringComparison.Ordinal)
                || !string.Equals(_provider, provider, StringComparison.Ordinal))
            {
                ClearDegradationLocked();
            }

            _isAvailable = available;
            _reason = reason;
            _provider = provider;
            _model = model;
            _activeFingerprint = fingerprint;
            // With no key, the baseline depends only on whether the provider needs one. With a
            // key, it is Valid only if the loaded stamp matches both the provider and the
            // fingerprint.
            _baseline = fingerprint is null
                ? (keyRequired ? KeyState.NoKey : KeyState.NotRequired)
                : (_stamp?.Matches(provider, fingerprint) == true ? KeyState.Valid : KeyState.Unvalidated);
            keyChanged = oldKey != ComputeEffectiveLocked(now);
        }

        // Events are raised outside the lock so handlers can read the properties without
        // deadlocking. The availability event is always raised before the key event.
        if (availabilityChanged)
        {
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }

        if (keyChanged)
        {
            KeyLifecycleChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnLlmOutcomeObserved(object? sender, LlmOutcomeEventArgs e)
    {
        bool keyChanged;
        var stampKey = false;
        var now = _clock.GetUtcNow();

        lock (_gate)
        {
            var oldKey = ComputeEffectiveLocked(now);

            if (e.Success)
            {
                // A healthy exchange lifts latent degradation and proves an
                // unvalidated key; the proof is persisted outside the lock.
                ClearDegradationLocked();
                if (_baseline == KeyState.Unvalidated)
                {
                    _baseline = KeyState.Valid;
                    stampKey = true;
                }
            }
            else if (_baseline != KeyState.NoKey)
            {
                // A failure with no FailureKind is not recorded. Any earlier degradation keeps its
                // original timestamp.
                if (e.FailureKind is { } reason)
                {
                    _degradedReason = reason;
                    _degradedAtUtc = now;
                    // Example: a failure at 12:00 with RetryAfter of 30s decays at 12:00:30.
                    // Without RetryAfter, the sticky window applies instead.
                    _rateLimitResetUtc = reason == DegradedReason.RateLimited && e.RetryAfter is { } wait
                        ? now + wait
                        : null;
                }
            }

            keyChanged = oldKey != ComputeEffectiveLocked(now);
        }

        if (keyChanged)
        {
            KeyLifecycleChanged?.Invoke(this, EventArgs.Empty);
        }

        if (stampKey)
        {
            // Fire-and-forget. The stamp re-reads the provider and key later, so it records
            // whatever is current when it runs.
            _ = StampProvenKeyAsync();
        }
    }

    private async Task StampProvenKeyAsync()
    {
        try
        {
            string? provider;
            lock (_gate) { provider = _provider; }
            if (provider is null)
            {
                return;
            }

            var apiKey = _credentials.GetSecret(LlmKeySlots.ForProvider(provider));
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return;
            }

            var stamp = new KeyValidationStamp(provider, KeyFingerprint.Compute(apiKey), _clock.GetUtcNow());
            await _stampStore.SaveAsync(stamp, CancellationToken.None).ConfigureAwait(false);

            lock (_gate)
            {
                _stamp = stamp;
                _stampLoaded = true;
            }

            LogKeyProofRecorded(provider);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // Fire-and-forget from the reachability stream: an unobserved
            // task exception must not escape. Losing one save is harmless.
            LogStampPersistFailed(ex);
        }
    }

    private async Task EnsureStampLoadedAsync(CancellationToken ct)
    {
        bool needed;
        lock (_gate)
        {
            needed = !_stampLoaded;
        }

        if (!needed)
        {
            return;
        }

        // The load runs outside the lock. A concurrent save may have set the stamp meanwhile, and
        // the second check keeps that newer value instead of overwriting it with the loaded one.
        var loaded = await _stampStore.LoadAsync(ct).ConfigureAwait(false);

        lock (_gate)
        {
            if (!_stampLoaded)
            {
                _stamp = loaded;
                _stampLoaded = true;
            }
        }
    }

    /// <summary>
    /// Applies a derived-lifecycle mutation and fires
    /// <see cref="KeyLifecycleChanged"/> only when the derived value
    /// actually moved — so a verdict that doesn't change the user's gate
    /// (a second Degraded, an in-flight count with no baseline movement)
    /// is silent.
    /// </summary>
    private void MutateLifecycle(Action mutation)
    {
        bool changed;
        var now = _clock.GetUtcNow();
        lock (_gate)
        {
            var old = ComputeEffectiveLocked(now);
            mutation();
            changed = old != ComputeEffectiveLocked(now);
        }

        if (changed)
        {
            KeyLifecycleChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The ONE place the decay-on-read constraint is wired: consumes decay
    /// into the derived value. In-flight work outranks a stored
    /// degradation; a decayed or cleared degradation reveals the baseline.
    /// </summary>
    private KeyLifecycleState ComputeEffectiveLocked(DateTimeOffset now)
    {
        // Validating takes priority over a stored degradation and over the baseline.
        if (_validationsInFlight > 0)
        {
            return new KeyLifecycleState(KeyState.Validating);
        }

        if (_baseline != KeyState.NoKey
            && _degradedReason is { } reason
            && !DegradationDecayedLocked(now))
        {
            return new KeyLifecycleState(KeyState.Degraded, reason);
        }

        return new KeyLifecycleState(_baseline);
    }

    private bool DegradationDecayedLocked(DateTimeOffset now)
    {
        // Decay is judged only on read; nothing clears the fields when the deadline passes.
        // Reasons not listed never decay and persist until a success or a key change clears them.
        return _degradedReason switch
        {
            null => false,
            DegradedReason.RateLimited when _rateLimitResetUtc is { } resetAt => now >= resetAt,
            DegradedReason.RateLimited => now - _degradedAtUtc > LlmReachabilityTracker.UnreachableStickyWindow,
            DegradedReason.Unreachable or DegradedReason.ServerError =>
                now - _degradedAtUtc > LlmReachabilityTracker.UnreachableStickyWindow,
            _ => false,
        };
    }

    private void ClearDegradationLocked()
    {
        _degradedReason = null;
        _rateLimitResetUtc = null;
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "AI availability refresh: settings load failed; treating AI as unavailable")]
    private partial void LogSettingsLoadFailed(Exception ex);

    [LoggerMessage(EventId = 2, Level = LogLevel.Information, Message = "Key-validation proof recorded for provider {Provider} (fingerprint only — key never persisted)")]
    private partial void LogKeyProofRecorded(string provider);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning, Message = "Failed to persist the key-validation stamp; restart will show Unvalidated until the next successful call")]
    private partial void LogStampPersistFailed(Exception ex);

    [LoggerMessage(EventId = 4, Level = LogLevel.Warning, Message = "ReportKeyValidatedAsync called for provider {Provider} but no key is stored — proof not recorded")]
    private partial void LogValidatedWithoutStoredKey(string provider);
}
