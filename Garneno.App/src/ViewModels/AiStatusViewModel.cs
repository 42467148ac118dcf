using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.Llm;

namespace Garneno.App.ViewModels;

/// <summary>
/// Backing view model for the shell's persistent chrome: the model indicator, the AI-off
/// chip + banner, the key-state chip and the reachability signal.
/// Binds to <see cref="IAiAvailabilityService"/> for live availability and key lifecycle,
/// to <see cref="ILlmReachabilityTracker"/> for the reachability signal, and to the
/// credential store to tell whether the active provider has an API key.
/// </summary>
/// <remarks>
/// The dismiss gesture on the AI-off banner is per-session; it is also reset whenever an
/// availability change leaves AI off, so the banner re-appears.
/// </remarks>
public sealed partial class AiStatusViewModel : ObservableObject
{
    private readonly IAiAvailabilityService _aiAvailability;
    private readonly ILlmReachabilityTracker _reachabilityTracker;
    private readonly Garneno.Storage.Credentials.ICredentialStore _credentials;
    /// <summary>
    /// Default provider until UpdateProviderType is called; decides which credential slot is
    /// checked and whether a key is required.
    /// </summary>
    private string _cachedProviderType = "Anthropic";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelStatusDisplay))]
    private bool _hasApiKey;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelStatusDisplay))]
    private string _configuredModel = "claude-opus-5";

    private bool _aiOffBannerDismissedForSession;

    public AiStatusViewModel(
        IAiAvailabilityService aiAvailability,
        ILlmReachabilityTracker reachabilityTracker,
        Garneno.Storage.Credentials.ICredentialStore credentials)
    {
        ArgumentNullException.ThrowIfNull(aiAvailability);
        ArgumentNullException.ThrowIfNull(reachabilityTracker);
        ArgumentNullException.ThrowIfNull(credentials);
        _aiAvailability = aiAvailability;
        _reachabilityTracker = reachabilityTracker;
        _credentials = credentials;

        _aiAvailability.AvailabilityChanged += OnAiAvailabilityChanged;
        _aiAvailability.KeyLifecycleChanged += OnKeyLifecycleChanged;
        _reachabilityTracker.StateChanged += OnReachabilityChanged;
        // Must run after the fields are assigned, since the key lookup reads _credentials and
        // _cachedProviderType.
        HasApiKey = HasKeyForActiveProvider();

        string? availabilityModel = aiAvailability.Model;
        if (availabilityModel is { Length: > 0 })
        {
            // Writes the backing field directly so no change notification fires during
            // construction; the initial default stays when the service reports no model.
            _configuredModel = availabilityModel;
        }
    }

    /// <summary>
    /// Parameterless relay command for AI-off banner dismissal.
    /// </summary>
    [RelayCommand]
    private void DismissAiOffBanner()
    {
        _aiOffBannerDismissedForSession = true;
        OnPropertyChanged(nameof(IsAiOffBannerVisible));
    }

    /// <summary>
    /// Updates the cached provider type used for model status display. Call this when the
    /// active Settings provider changes so the indicator reflects the correct provider.
    /// </summary>
    public void UpdateProviderType(string providerType)
    {
        ArgumentNullException.ThrowIfNull(providerType);
        _cachedProviderType = providerType;
        // Changing provider switches the credential slot, so key presence is re-read; the explicit
        // notification covers the case where HasApiKey keeps its value.
        HasApiKey = HasKeyForActiveProvider();
        OnPropertyChanged(nameof(ModelStatusDisplay));
    }

    /// <summary>
    /// Raised when the reachability chip asks the shell to open Settings on the LLM tab.
    /// </summary>
    public event EventHandler? OpenAiSettingsRequested;

    /// <summary>
    /// Raises <see cref="OpenAiSettingsRequested"/> so the shell can navigate to Settings
    /// without the VM depending on navigation service types.
    /// </summary>
    public void RaiseOpenAiSettingsRequested()
        => OpenAiSettingsRequested?.Invoke(this, EventArgs.Empty);

    public string ModelStatusDisplay
    {
        get
        {
            // A stored key always shows the model as green, even when availability is off; the
            // AI-off chip reports that separately.
            if (HasApiKey)
            {
                return $"🟢 {ConfiguredModel}";
            }

            // Key-requiring providers without a key stop here; only keyless providers fall through
            // to the availability check.
            if (LlmProviderFactory.RequiresApiKey(_cachedProviderType))
            {
                return "🔴 No API key";
            }

            if (!_aiAvailability.IsAvailable)
            {
                return EndpointNotUsableDisplay;
            }

            return $"🟢 {ConfiguredModel}";
        }
    }

    /// <summary>
    /// Indicator label shown when the active provider needs no API key and AI is not available.
    /// </summary>
    internal const string EndpointNotUsableDisplay = "🔴 Endpoint not set up";

    /// <summary>
    /// Shell-level AI-off predicate. Drives the chip and banner visibility.
    /// Note that this check does NOT catch missing API keys; the indicator surfaces
    /// no-key separately via <see cref="ModelStatusDisplay"/>.
    /// </summary>
    public bool IsAiOff => !_aiAvailability.IsAvailable;

    /// <summary>
    /// Shell-level banner visibility. Hides while dismissed; the dismiss gesture is reset
    /// in <see cref="OnAiAvailabilityChanged"/> whenever AI is still off, so a subsequent
    /// AI-off notification re-shows the banner.
    /// </summary>
    public bool IsAiOffBannerVisible => IsAiOff && !_aiOffBannerDismissedForSession;

    /// <summary>
    /// Human-readable chip text shown in the footer. Always returns a non-empty string
    /// that pairs the 🟡 emoji glyph with text for screen readers.
    /// </summary>
    public string AiOffChipText => "🟡 AI off";

    /// <summary>
    /// Human-readable disabled-reason text mirrored from <see cref="IAiAvailabilityService.Reason"/>.
    /// Re-announced on <see cref="OnAiAvailabilityChanged"/>.
    /// </summary>
    public string AiAvailabilityReason => _aiAvailability.Reason;

    /// <summary>
    /// Current key-lifecycle snapshot mirrored from <see cref="IAiAvailabilityService.KeyLifecycle"/>.
    /// </summary>
    public KeyLifecycleState KeyLifecycle => _aiAvailability.KeyLifecycle;

    /// <summary>
    /// <c>true</c> when <see cref="KeyLifecycle"/> is in a non-usable state that the
    /// persistent chip should surface alongside — or instead of — the generic AI-off chip.
    /// </summary>
    public bool IsKeyStateChipVisible
    {
        get
        {
            KeyLifecycleState state = KeyLifecycle;
            // Degraded shows the chip only for the listed reasons; any other degraded reason
            // leaves only the notice text.
            return state.State is KeyState.Unvalidated
                || (state.State == KeyState.Degraded
                    && state.Reason is DegradedReason.AuthRejected or DegradedReason.Unreachable or DegradedReason.RateLimited
                        or DegradedReason.ServerError);
        }
    }

    /// <summary>
    /// Chip label text for the current key lifecycle state.
    /// </summary>
    public string KeyStateChipText => KeyLifecycleDisplay.ChipText(KeyLifecycle);

    /// <summary>
    /// Tooltip text for the key-state chip.
    /// </summary>
    public string KeyStateTooltip => KeyLifecycleDisplay.Describe(KeyLifecycle);

    /// <summary>
    /// User-visible notice text for the unvalidated and degraded states, or
    /// <c>null</c> when no notice is warranted.
    /// </summary>
    public string? KeyStateNotice
    {
        get
        {
            KeyState state = KeyLifecycle.State;
            // Unvalidated produces a notice but not the chip, and ValidationFailed or Stale
            // produce the chip but no notice.
            return state is KeyState.Unvalidated or KeyState.Degraded
                ? KeyLifecycleDisplay.Describe(KeyLifecycle)
                : null;
        }
    }

    /// <summary>
    /// <c>true</c> when AI is available but the configured model is not reachable.
    /// </summary>
    public bool IsLlmUnreachable => _aiAvailability.IsAvailable && !_reachabilityTracker.IsReachable;

    /// <summary>
    /// Tooltip explaining why the chip's indicator is unreachable. Returns the standard
    /// reachability message when no failure reason has been recorded; otherwise includes
    /// the tracker's last failure reason.
    /// </summary>
    public string LlmReachabilityTooltip
    {
        get
        {
            string? reason = _reachabilityTracker.LastFailureReason;
            return reason is { Length: > 0 }
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    "Configured model is currently unreachable: {0}. Click to open AI settings.",
                    reason)
                : "Configured model is currently unreachable. Click to open AI settings.";
        }
    }

    /// <summary>
    /// Wired by the shell to receive the current <see cref="IsAiOff"/> value on every
    /// availability change.
    /// </summary>
    public Action<bool>? AiOffChangedCallback { get; set; }

    /// <summary>
    /// Wired by the shell to relay the current key-state notice into the header band.
    /// Fires on every <see cref="IAiAvailabilityService.KeyLifecycleChanged"/>.
    /// </summary>
    public Action<string?>? KeyStateNoticeChangedCallback { get; set; }

    private void OnAiAvailabilityChanged(object? sender, EventArgs e)
    {
        // Service events may arrive off the UI thread; posting keeps property notifications and
        // callbacks on the Avalonia UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(IsAiOff));
            OnPropertyChanged(nameof(IsAiOffBannerVisible));
            OnPropertyChanged(nameof(AiAvailabilityReason));
            // The callback receives the fresh value because the service state is read at
            // invocation time inside the posted work.
            AiOffChangedCallback?.Invoke(IsAiOff);
            // Re-read because an availability change may accompany a stored or removed key for the
            // active provider.
            HasApiKey = HasKeyForActiveProvider();
            string? availabilityModel = _aiAvailability.Model;
            if (availabilityModel is { Length: > 0 })
            {
                // Uses the generated setter so ModelStatusDisplay is notified; an empty model from
                // the service keeps the last known one.
                ConfiguredModel = availabilityModel;
            }

            OnPropertyChanged(nameof(ModelStatusDisplay));

            // Resetting the flag only while AI is off means a dismissal survives nothing beyond
            // the current off period: the next off notification shows the banner again.
            if (!_aiAvailability.IsAvailable)
            {
                // Reset the in-session dismiss gesture so the banner can re-prompt the
                // operator (covers cases where AI flips off again in the same session).
                _aiOffBannerDismissedForSession = false;
                OnPropertyChanged(nameof(IsAiOffBannerVisible));
            }

            // Unreachability depends on availability as well as the tracker, so it is re-announced
            // here too.
            OnPropertyChanged(nameof(IsLlmUnreachable));
        });
    }

    private void OnKeyLifecycleChanged(object? sender, EventArgs e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(KeyLifecycle));
            OnPropertyChanged(nameof(IsKeyStateChipVisible));
            OnPropertyChanged(nameof(KeyStateChipText));
            OnPropertyChanged(nameof(KeyStateTooltip));
            OnPropertyChanged(nameof(KeyStateNotice));
            // Invoked after the notice notification so the header band and bindings see the same
            // value.
            KeyStateNoticeChangedCallback?.Invoke(KeyStateNotice);
        });
    }

    private void OnReachabilityChanged(object? sender, EventArgs e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(IsLlmUnreachable));
            OnPropertyChanged(nameof(LlmReachabilityTooltip));
        });
    }

    private bool HasKeyForActiveProvider()
    {
        string slot = LlmKeySlots.ForProvider(_cachedProviderType);
        string? apiKey = _credentials.GetSecret(slot);
        // A whitespace-only secret counts as no key.
        return !string.IsNullOrWhiteSpace(apiKey);
    }
}
