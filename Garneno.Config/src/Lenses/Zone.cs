namespace Garneno.Config.Lenses;

/// <summary>
/// A zone object (vsys/&lt;name&gt;/zone/&lt;entry&gt;): a named zone and the network interfaces the
/// zone binds. Scoping stays the tree's: the same zone name under two vsys values is two zone
/// objects, distinguished by path.
/// </summary>
public sealed class Zone
{
    /// <summary>
    /// Reading happens once in the constructor; every property is a snapshot of the node at
    /// construction time.
    /// </summary>
    public Zone(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        Name = node.EntryKey ?? string.Empty;

        // <enable-user-identification> is a tri-state read: absent and "no" stay distinct.
        EnableUserIdentification = LensParsing.YesNo(node.Child("enable-user-identification"));

        // A zone's network element carries one bound type: the first recognised child wins, and
        // a zone with no <network> (or no recognised child) binds no interface.
        string? networkType = null;
        IReadOnlyList<string>? interfaces = null;
        var network = node.Child("network");
        if (network is not null)
        {
            // Children are scanned in document order, so if several recognised types appear, the
            // earliest one sets both the type and the interfaces.
            foreach (var child in network.Children)
            {
                // Any other child name is skipped and does not stop the scan, so an unrecognised
                // type before a recognised one does not hide it.
                var isModeledType = child.Name is "layer3" or "layer2" or "tap" or "virtual-wire"
                    or "external" or "tunnel";
                if (!isModeledType)
                    continue;
                networkType = child.Name;
                interfaces = child.Members();
                break;
            }
        }

        NetworkType = networkType;
        // Interfaces is never null: no network element, or no recognised child, gives an empty
        // list.
        Interfaces = interfaces ?? [];
    }

    public ConfigNode Node { get; }

    /// <summary>The zone name, which is its tree key: <c>zone/"untrust"</c>.</summary>
    public string Name { get; }

    public ConfigNodePath Path => Node.Path;

    /// <summary>
    /// The network element's child name (layer3, tap, and the like), or null when the zone
    /// binds no interface or its type is not one of the recognised ones.
    /// </summary>
    public string? NetworkType { get; }

    /// <summary>
    /// The members listed under the recognised network type, in document order; empty otherwise.
    /// </summary>
    public IReadOnlyList<string> Interfaces { get; }

    /// <summary>
    /// Whether the zone enables user identification: observed <c>&lt;enable-user-identification&gt;</c>
    /// yes/no, or null when it is absent.
    /// </summary>
    public bool? EnableUserIdentification { get; }
}
