using Garneno.Agent.Tools;
using Garneno.Llm;

namespace Garneno.Agent;

/// <summary>
/// Vendor-neutral contract for the tool-calling agent. Callers consume this
/// interface and never reference a concrete provider.
/// </summary>
public interface IChatAgent
{
    /// <summary>Whether this agent can run analysis tools. True by default.</summary>
    bool ToolsAvailable => true;

    /// <summary>
    /// Whether the configured agent can actually run a <see cref="WebSearchTool"/>
    /// turn right now — maps 1:1 to the web‑search UI pill (ready / unavailable
    /// / off). The default answers "off";
    /// concrete agents override to report the provider reality.
    /// </summary>
    ValueTask<WebSearchStatus> GetWebSearchStatusAsync(
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(WebSearchStatus.TurnedOff);

    /// <summary>
    /// Streams the agent's events for one turn. History is the prior conversation, and context is
    /// optional, so a caller may pass null to run without any loaded data.
    /// </summary>
    IAsyncEnumerable<AgentEvent> RespondAsync(
        string systemPrompt,
        IReadOnlyList<ChatMessage> history,
        IAgentContext? context = null,
        CancellationToken cancellationToken = default);
}
