/*
 * Builds a name-to-tool dictionary once at construction, and every lookup and enumeration reads
 * from it.
 */
namespace Garneno.Agent.Tools;

/// <summary>
/// Concrete registry of agent tools, keyed by tool name.
/// </summary>
public sealed class AgentToolRegistry : IAgentToolRegistry
{
    private readonly Dictionary<string, IAgentTool> _byName;

    public AgentToolRegistry(IEnumerable<IAgentTool> tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        // Ordinal comparison makes names case-sensitive, so "Search" and "search" are separate
        // tools.
        _byName = new Dictionary<string, IAgentTool>(StringComparer.Ordinal);
        foreach (var t in tools)
        {
            // Last-in-wins on duplicate Name.
            _byName[t.Name] = t;
        }
    }

    public IReadOnlyCollection<string> ToolNames => _byName.Keys;

    public IAgentTool? Get(string name)
    {
        // A null or blank name throws, while an unknown name returns null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return _byName.GetValueOrDefault(name);
    }

    public IEnumerable<IAgentTool> All() => _byName.Values;
}
