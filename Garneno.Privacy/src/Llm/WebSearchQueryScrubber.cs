using Garneno.Llm;

namespace Garneno.Privacy.Llm;

/// <summary>
/// Scrubs the query a model hands a third-party server tool (web search) before it leaves: the
/// query is tokenized under the current policy with a map of its own, so any value the policy
/// covers reaches the search engine only as a stand-in or a redaction marker.
/// </summary>
public sealed class WebSearchQueryScrubber(ITokenizationService tokenization, ITokenizationPolicyProvider policyProvider) : IOutboundQueryScrubber
{
    private readonly ITokenizationService _tokenization = tokenization ?? throw new ArgumentNullException(nameof(tokenization));

    private readonly ITokenizationPolicyProvider _policyProvider = policyProvider ?? throw new ArgumentNullException(nameof(policyProvider));

    /// <inheritdoc />
    public string Scrub(string toolName, string query)
    {
        ArgumentNullException.ThrowIfNull(toolName);
        ArgumentNullException.ThrowIfNull(query);
        return _tokenization.Tokenize(query, _policyProvider.GetPolicy()).Content;
    }
}
