using Garneno.Llm.ModelCatalog;
using Garneno.Llm.Models;

namespace Garneno.Llm.Anthropic;

/// <summary>
/// Capabilities of Anthropic model families, used where the catalog does not say. The generation-5
/// models (claude-opus-5, claude-sonnet-5) always think and take no sampling parameters;
/// structured outputs start with the 4.5 generation.
/// </summary>
public static class AnthropicModelCapabilities
{
    internal static IReadOnlyList<long> Version(string modelId) => ModelFamily.VersionOf(modelId);

    internal static bool IsClaude(string modelId) =>
        ModelIdConventions.ToWireId(modelId ?? string.Empty).StartsWith("claude-", StringComparison.Ordinal);

    internal static bool AtLeast(string modelId, params long[] version) =>
        IsClaude(modelId) && ModelFamily.CompareVersions(Version(modelId).Take(version.Length).ToList(), version) >= 0;

    /// <summary>Families whose thinking cannot be turned off.</summary>
    public static bool IsAlwaysOnFamily(string modelId) => AtLeast(modelId, 5);
}

/// <summary>Whether a model accepts temperature / top_p / top_k.</summary>
public static class AnthropicSamplingCapability
{
    /// <summary>True for the generation that removed the sampling parameters.</summary>
    public static bool IsRemovedGeneration(string modelId) => AnthropicModelCapabilities.AtLeast(modelId, 5);

    /// <summary>The catalog entry decides when it says; otherwise the model's generation.</summary>
    public static bool IsSupported(ModelEntry? entry, string modelId) =>
        entry?.SupportsSamplingParams ?? !IsRemovedGeneration(modelId);
}

/// <summary>Whether a model family supports structured (JSON-schema) outputs.</summary>
public static class AnthropicStructuredOutputCapability
{
    public static bool IsSupportedFamily(string modelId) => AnthropicModelCapabilities.AtLeast(modelId, 4, 5);
}
