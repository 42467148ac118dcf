namespace Garneno.App.ViewModels.Settings;

/// <summary>
/// Metadata for an LLM provider row exposed in the Settings LLM tab. The three-way pairing
/// between <see cref="ProviderType"/> (UI list id), <see cref="CredentialKey"/> (credential
/// store key) and <see cref="KnobsProviderName"/> (TOML section under
/// <c>[agent.models.&lt;name&gt;]</c>) intentionally mirrors the existing api-* design rather
/// than trying to harmonise the strings.
/// </summary>
public sealed record LlmProviderDescriptor(
    string ProviderType,
    string DisplayName,
    string CredentialKey,
    string KnobsProviderName,
    string ApiKeyWatermark,
    string ApiKeyHint,
    bool IsAdvanced = false);
