using Garneno.Config;

namespace Garneno.Agent
{
    /// <summary>Hands the agent layer the current limits and sampling settings.</summary>
    public interface IAgentSettingsSnapshotProvider
    {
        Task<AgentSettingsSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>Whether the chat's web search can run now: the web-search pill's three states.</summary>
    public enum WebSearchStatus
    {
        Ready,
        Unavailable,
        TurnedOff,
    }
}

namespace Garneno.Agent.Tools
{
    /// <summary>
    /// The loaded firewall configs and the boundary through which config text reaches the
    /// model: every identity value is tokenized before it leaves.
    /// </summary>
    public interface IConfigChatAccessor
    {
        IReadOnlyList<ConfigChatSource> Sources { get; }

        string SerializeForBoundary(ConfigNode subtree, CancellationToken cancellationToken = default);

        string TokenizeForBoundary(string identityValue, CancellationToken cancellationToken = default);
    }
}

namespace Garneno.Agent.Tools
{
    /// <summary>The chat tools by name.</summary>
    public interface IAgentToolRegistry
    {
        IReadOnlyCollection<string> ToolNames { get; }

        IAgentTool? Get(string name);

        IEnumerable<IAgentTool> All();
    }

    /// <summary>The capability manifest that describes the assistant to itself.</summary>
    public interface ICapabilityManifestSource
    {
        IReadOnlyList<CapabilityManifestSection> Sections { get; }
    }
}
