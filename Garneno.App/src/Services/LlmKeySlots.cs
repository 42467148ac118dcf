namespace Garneno.App.Services;

/// <summary>
/// The credential-store slot that holds each LLM provider's API key: one slot per provider, so a
/// key saved for one provider is never sent to another. Slots are named
/// "&lt;provider-name&gt;-api-key" (the HuggingFace slot the settings window reads is
/// "huggingface-api-key").
/// </summary>
public static class LlmKeySlots
{
    /// <summary>Every provider's slot, in the order the provider types are offered.</summary>
    public static IReadOnlyList<string> All { get; } =
        [ForProvider("Anthropic"), ForProvider("Gemini"), ForProvider("OpenAiCompatible"), ForProvider("HuggingFace")];

    /// <summary>The slot of <paramref name="providerType"/> (as settings store it, such as
    /// "Anthropic"); a blank type is Anthropic, the default provider.</summary>
    public static string ForProvider(string? providerType)
    {
        // The provider names are those of SettingsWindowViewModel.ProviderTypeToProviderName.
        var name = providerType?.Trim() switch
        {
            null or "" => "anthropic",
            "OpenAiCompatible" => "openai-compatible",
            var other => other.ToLowerInvariant(),
        };
        return name + "-api-key";
    }
}
