/*
 * Builds a read-only view of an address entry. The name, description and tags come from fixed
 * children, while Kind and Value come from the first child whose name is one of four recognised
 * address forms.
 */
namespace Garneno.Config.Lenses;

/// <summary>Wraps an <c>address</c> entry under a device-group or vsys. Kind reflects which sub-element (ip-netmask, ip-range, fqdn, ip-wildcard) it carries.</summary>
public sealed class AddressObject
{
    public AddressObject(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        Name = node.EntryKey ?? string.Empty;
        Description = LensParsing.ValueOf(node, "description");
        Tags = LensParsing.MembersOf(node, "tag");

        // Children are scanned in order and the first recognised one wins, and the early return
        // keeps later children from overriding it. With no recognised child, Kind keeps its enum
        // default and Value stays null.
        foreach (var child in node.Children)
        {
            // Any other child name, such as description or tag, maps to Unknown and is skipped.
            AddressObjectKind kind = child.Name switch
            {
                "ip-netmask" => AddressObjectKind.IpNetmask,
                "ip-range" => AddressObjectKind.IpRange,
                "ip-wildcard" => AddressObjectKind.IpWildcard,
                "fqdn" => AddressObjectKind.Fqdn,
                _ => AddressObjectKind.Unknown,
            };
            if (kind != AddressObjectKind.Unknown)
            {
                Kind = kind;
                Value = child.Value!;
                return;
            }
        }
    }

    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;
    public AddressObjectKind Kind { get; }
    public string? Value { get; }
    public string? Description { get; }
    public IReadOnlyList<string> Tags { get; }
}
