namespace Garneno.Llm;

/// <summary>
/// Helpers for working with the token-disambiguated model IDs that
/// <c>ModelRegistryService.ModelOption.Id</c> carries when two or
/// more models share a base name. The wire id is the prefix
/// up to the first <c>[</c>; the bracketed metadata is operator-facing
/// only.
/// </summary>
/// <remarks>
/// Operators see ids like
/// <c>"Qwen/Qwen3-14B-AWQ [awq, w4a16, vllm]"</c> from
/// <c>GET /llm/models</c> and need the bare wire id handed to the inner
/// LLM in the next <c>InvokeLlmAsync</c> call. Passing back the full
/// suffixed id directly to
/// <c>ILLMProvider.InvokeAsync(prompt, modelName)</c> would fail because
/// the upstream provider has no <c>Qwen/Qwen3-14B-AWQ [awq, w4a16,
/// vllm]</c> model. This helper provides the conversion.
/// </remarks>
public static class ModelIdConventions
{
    /// <summary>
    /// Extracts the bare wire id (everything before the first
    /// <c>[</c>) from a disambiguated model id. Returns the input
    /// unchanged when no disambiguation suffix is present.
    /// </summary>
    /// <param name="modelId">
    /// An id as carried in <c>ModelRegistryService.ModelOption.Id</c>
    /// or <c>GET /llm/models</c>'s <c>model.id</c> — e.g.
    /// <c>"Qwen/Qwen3-14B-AWQ [awq, w4a16, vllm]"</c> or
    /// <c>"anthropic:claude-sonnet-4-6"</c>. <c>null</c> and empty
    /// strings are passed through unchanged.
    /// </param>
    /// <returns>
    /// The bare wire id with no trailing whitespace, or
    /// <paramref name="modelId"/> unchanged if it does not carry a
    /// disambiguation suffix.
    /// </returns>
    /// <remarks>
    /// The disambiguation suffix appears terminally in
    /// <c>ModelRegistryService.ModelOption.Id</c> by construction; this
    /// method only strips the trailing whitespace before the suffix
    /// (so <c>"Qwen/Qwen3-14B-AWQ [awq, w4a16, vllm]"</c> yields
    /// <c>"Qwen/Qwen3-14B-AWQ"</c>, not
    /// <c>"Qwen/Qwen3-14B-AWQ "</c>). Inputs that happen to contain
    /// <c>[</c> anywhere — pathological custom model names — return
    /// the prefix before that bracket as a fallback. The method does
    /// not attempt to recover the original (un-suffixed) name in that
    /// case.
    /// </remarks>
    public static string ToWireId(string modelId)
    {
        // Null and empty inputs come back unchanged rather than throwing; WireIdEquals maps null
        // to empty first, so two null ids compare equal to each other and to "".
        if (string.IsNullOrEmpty(modelId))
        {
            return modelId;
        }

        // Ordinal search for the first bracket only: "a [x] [y]" and "a[x" both yield "a", and a
        // name with a bracket mid-string loses everything after it.
        var bracket = modelId.IndexOf('[', StringComparison.Ordinal);
        // TrimEnd drops the space before the suffix, so "Qwen/Qwen3-14B-AWQ [awq]" gives
        // "Qwen/Qwen3-14B-AWQ". An id starting with "[" gives an empty string. Ids without a
        // bracket are returned as-is, trailing whitespace included.
        return bracket < 0 ? modelId : modelId[..bracket].TrimEnd();
    }

    /// <summary>
    /// Case-sensitive ordinal comparison of two model ids on their bare
    /// wire form. Returns <c>true</c> when the left and right ids refer
    /// to the same upstream deployment after disambiguation suffixes
    /// have been stripped.
    /// </summary>
    public static bool WireIdEquals(string? left, string? right)
        => string.Equals(
            ToWireId(left ?? string.Empty),
            ToWireId(right ?? string.Empty),
            StringComparison.Ordinal);
}
