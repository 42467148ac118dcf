/*
 * Reads an address-group entry once, at construction, into flat properties: its entry key, its
 * static member names, an optional dynamic filter, its description and its tags.
 */
namespace Garneno.Config.Lenses;

/// <summary>Wraps an <c>address-group</c> entry. Either static (lists members) or dynamic.</summary>
public sealed class AddressGroup
{
    public AddressGroup(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        Name = node.EntryKey ?? string.Empty;
        StaticMembers = LensParsing.MembersOf(node, "static");
        DynamicFilter = node.Child("dynamic")?.Child("filter")?.Value;
        // The presence of the dynamic element alone sets IsDynamic, so a dynamic element with no
        // filter child gives IsDynamic true with DynamicFilter null.
        IsDynamic = node.Child("dynamic") is not null;
        Description = LensParsing.ValueOf(node, "description");
        Tags = LensParsing.MembersOf(node, "tag");
    }

    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;
    public bool IsDynamic { get; }
    public IReadOnlyList<string> StaticMembers { get; }
    public string? DynamicFilter { get; }
    public string? Description { get; }
    public IReadOnlyList<string> Tags { get; }
}
