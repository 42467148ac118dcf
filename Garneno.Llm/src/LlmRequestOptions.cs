using System.Text.Json.Nodes;

namespace Garneno.Llm;

/// <summary>
/// Per-call knobs. Null members leave the provider's own default in place.
/// </summary>
/// <param name="Temperature">Sampling temperature.</param>
/// <param name="TopP">Nucleus sampling.</param>
/// <param name="TopK">Top-k sampling (providers without it ignore it).</param>
/// <param name="Effort">Reasoning effort; a thinking budget from <see cref="LlmEffortResolver.ToBudgetTokens"/>.</param>
/// <param name="Purpose">Attribution (and routing when the call is model-by-id).</param>
/// <param name="DetectorLabel">The detector label a playbook-synthesis call is for (usage rows).</param>
/// <param name="OutputFormatSchema">A JSON schema the reply must follow.</param>
/// <param name="FeatureTag">Usage-row label.</param>
/// <param name="ThinkingBudgetTokens">An explicit thinking budget; wins over <paramref name="Effort"/>.</param>
public sealed record LlmRequestOptions(
    double? Temperature = null,
    double? TopP = null,
    int? TopK = null,
    LlmEffort? Effort = null,
    LlmPurpose? Purpose = null,
    string? DetectorLabel = null,
    JsonNode? OutputFormatSchema = null,
    string? FeatureTag = null,
    int? ThinkingBudgetTokens = null)
{
    public static LlmRequestOptions Empty { get; } = new();
}
