namespace Garneno.Config.Lenses;

/// <summary>Wraps a <c>service</c> entry under a device-group or vsys. <see cref="Protocol"/> reflects which sub-element (tcp, udp, sctp) carries the port info; ICMP-style entries leave it null.</summary>
public sealed class ServiceObject
{
    public ServiceObject(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        Name = node.EntryKey ?? string.Empty;
        Description = LensParsing.ValueOf(node, "description");
        Tags = LensParsing.MembersOf(node, "tag");

        // Only the first tcp, udp or sctp child is used. Without one, Protocol and both ports stay
        // null.
        var proto = node.Child("protocol");
        if (proto is not null)
        {
            foreach (var child in proto.Children)
            {
                if (child.Name is "tcp" or "udp" or "sctp")
                {
                    Protocol = child.Name;
                    // Ports are kept as raw strings, so lists or ranges are not parsed.
                    DestinationPort = LensParsing.ValueOf(child, "port");
                    SourcePort = LensParsing.ValueOf(child, "source-port");
                    break;
                }
            }
        }
    }

    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;
    public string? Protocol { get; }
    public string? DestinationPort { get; }
    public string? SourcePort { get; }
    public string? Description { get; }
    public IReadOnlyList<string> Tags { get; }
}
