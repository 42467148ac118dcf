using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.Llm;
using Garneno.Storage.Credentials;
using Garneno.Storage.Settings;

namespace Garneno.App.ViewModels;

/// <summary>
/// The first-run setup prompt (shown once, through <see cref="FirstRunGate"/>, when the configured
/// provider needs an API key and none is stored): the key is stored in the provider's credential
/// slot, the model chain is rebuilt and the AI state refreshed, or the prompt is dismissed and the
/// app runs without AI.
/// </summary>
public sealed partial class FirstRunWizardViewModel : ObservableObject
{
    private readonly ISettingsStore _settingsStore;
    private readonly ICredentialStore _credentials;
    private readonly ILlmProviderRefresher? _refresher;
    private readonly IAiAvailabilityService? _aiAvailability;

    public FirstRunWizardViewModel(ISettingsStore settingsStore, ICredentialStore credentials, ILlmProviderRefresher? refresher = null,
        IAiAvailabilityService? aiAvailability = null)
    {
        _settingsStore = settingsStore;
        _credentials = credentials;
        _refresher = refresher;
        _aiAvailability = aiAvailability;
    }

    /// <summary>The configured provider (a blank setting is Anthropic, as the gate reads it).</summary>
    [ObservableProperty]
    private string _providerType = "Anthropic";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _apiKey = string.Empty;

    public event EventHandler<FirstRunWizardClosedEventArgs>? Closed;

    public async Task LoadAsync()
    {
        var settings = await _settingsStore.LoadAsync().ConfigureAwait(true);
        ProviderType = string.IsNullOrWhiteSpace(settings.LlmProviderType) ? "Anthropic" : settings.LlmProviderType;
    }

    private bool CanSave() => !string.IsNullOrWhiteSpace(ApiKey);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        _credentials.SetSecret(LlmKeySlots.ForProvider(ProviderType), ApiKey.Trim());
        if (_refresher is not null)
        {
            await _refresher.InvalidateAndRebuildAsync().ConfigureAwait(true);
        }

        // The AI state (banner, status, key validation) follows the new key at once, as after a Settings save.
        if (_aiAvailability is not null)
        {
            await _aiAvailability.RefreshAsync().ConfigureAwait(true);
        }

        Closed?.Invoke(this, new FirstRunWizardClosedEventArgs(saved: true));
    }

    [RelayCommand]
    private void Skip() => Closed?.Invoke(this, new FirstRunWizardClosedEventArgs(saved: false));
}
