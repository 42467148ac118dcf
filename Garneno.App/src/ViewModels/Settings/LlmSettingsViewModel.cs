using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Storage.Credentials;
using Garneno.Storage.Settings;

namespace Garneno.App.ViewModels.Settings;

/// <summary>
/// The LLM providers page: one <see cref="ProviderConfigViewModel"/> card per supported
/// provider, hydrated from the saved settings and the credential store.
/// </summary>
public sealed partial class LlmSettingsViewModel : ObservableObject
{
    /// <summary>The supported providers, in picker order.</summary>
    public static IReadOnlyList<LlmProviderDescriptor> Descriptors { get; } =
    [
        new("Anthropic", "Anthropic", Services.LlmKeySlots.ForProvider("Anthropic"), "anthropic", "sk-ant-…", string.Empty),
        new("Gemini", "Google Gemini", Services.LlmKeySlots.ForProvider("Gemini"), "gemini", "AIza…", string.Empty),
        new("HuggingFace", "Hugging Face", Services.LlmKeySlots.ForProvider("HuggingFace"), "huggingface", "hf_…", string.Empty),
        new("OpenAiCompatible", "OpenAI-compatible endpoint", Services.LlmKeySlots.ForProvider("OpenAiCompatible"), "openai-compatible", "(optional)", string.Empty, IsAdvanced: true),
    ];

    private readonly ICredentialStore _credentials;

    public LlmSettingsViewModel(IEnumerable<ProviderConfigViewModel> providers, ICredentialStore credentials)
    {
        Providers = new ObservableCollection<ProviderConfigViewModel>(providers);
        _credentials = credentials;
    }

    public ObservableCollection<ProviderConfigViewModel> Providers { get; }

    public IEnumerable<ProviderConfigViewModel> PrimaryProviders => Providers.Where(p => !p.Descriptor.IsAdvanced);

    public IEnumerable<ProviderConfigViewModel> AdvancedProviders => Providers.Where(p => p.Descriptor.IsAdvanced);

    public bool HasConfiguredProvider => Providers.Any(p => p.HasApiKey);

    /// <summary>Seeds each card's key, the active card's base URL and model, and the status dots.</summary>
    public void HydrateFrom(AppSettings settings)
    {
        foreach (var card in Providers)
        {
            var isActive = string.Equals(card.Descriptor.ProviderType, settings.LlmProviderType, StringComparison.Ordinal);
            card.ApiKey = _credentials.GetSecret(card.Descriptor.CredentialKey) ?? string.Empty;
            if (isActive)
            {
                card.BaseUrl = settings.LlmBaseUrl;
                card.SelectedModelId = settings.LlmModel;
            }

            card.InitializeStatusFromKey(isActive);
        }

        OnPropertyChanged(nameof(HasConfiguredProvider));
    }

    /// <summary>Writes each card's key to the credential store; a cleared key is deleted.</summary>
    public void PersistKeys()
    {
        foreach (var card in Providers)
        {
            if (card.HasApiKey)
            {
                _credentials.SetSecret(card.Descriptor.CredentialKey, card.ApiKey.Trim());
            }
            else if (_credentials.GetSecret(card.Descriptor.CredentialKey) is not null)
            {
                _credentials.DeleteSecret(card.Descriptor.CredentialKey);
            }
        }
    }
}
