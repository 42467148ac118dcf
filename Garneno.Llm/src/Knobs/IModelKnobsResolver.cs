namespace Garneno.Llm.Knobs;

/// <summary>Resolves the per-model request options (such as thinking mode and reasoning effort) for a specific (provider, model).</summary>
public interface IModelKnobsResolver
{
    /// <summary>Resolve the request options for one (provider, model).</summary>
    Task<LlmRequestOptions> GetOptionsForAsync(
        string providerName,
        string modelId,
        CancellationToken cancellationToken = default);
}
