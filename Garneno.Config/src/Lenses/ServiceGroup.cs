namespace Garneno.Config.Lenses;

/// <summary>Wraps a <c>service-group</c> entry: a named bundle that references one or more service objects/groups.</summary>
public sealed class ServiceGroup
{
    public ServiceGroup(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        Name = node.EntryKey ?? string.Empty;
        // Members come from a members element, unlike address groups, which use static.
        Members = LensParsing.MembersOf(node, "members");
        Tags = LensParsing.MembersOf(node, "tag");
    }

    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;
    public IReadOnlyList<string> Members { get; }
    public IReadOnlyList<string> Tags { get; }
}
