namespace Garneno.Config.Lenses;

/// <summary>Wraps an interface declaration. <see cref="Kind"/> is the interface element (e.g. <c>ethernet</c>, <c>loopback</c>, <c>tunnel</c>, <c>vlan</c>, <c>aggregate-ethernet</c>); <see cref="Name"/> is the unit entry key (e.g. <c>ethernet1/1</c>, <c>loopback.1</c>).</summary>
public sealed class InterfaceLens
{
    public InterfaceLens(string kind, ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(node);
        Kind = kind;
        Node = node;
        Name = node.EntryKey ?? string.Empty;
        Comment = LensParsing.ValueOf(node, "comment");
        IpAddresses = CollectIps(node);
    }

    public string Kind { get; }
    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;
    public string? Comment { get; }
    public IReadOnlyList<string> IpAddresses { get; }

    // Interface kinds whose units hang off the top-level entry's layer3/units (e.g. ethernet1/1).
    private static readonly string[] EntryKeyedKinds = { "ethernet", "aggregate-ethernet" };

    // Interface kinds whose units hang off a units element directly (e.g. loopback.1, tunnel.1).
    private static readonly string[] UnitOnlyKinds = { "loopback", "tunnel", "vlan" };

    /// <summary>Collects the interfaces under <c>network/interface</c>: each <c>ethernet</c>/<c>aggregate-ethernet</c> entry followed by its <c>layer3/units</c> entries, then the <c>units</c> entries of <c>loopback</c>, <c>tunnel</c> and <c>vlan</c>. <c>network/interface</c> itself is a container keyed by kind, not of interfaces.</summary>
    internal static IReadOnlyList<InterfaceLens> CollectFrom(ConfigNode? interfaceNode)
    {
        if (interfaceNode is null)
        {
            return Array.Empty<InterfaceLens>();
        }

        // The list is created lazily so that a device with no interfaces allocates nothing and
        // returns the shared empty array.
        List<InterfaceLens>? results = null;

        // Output order is fixed: ethernet entries and their units, then aggregate-ethernet, then
        // loopback, tunnel and vlan units. Each parent comes before its units.
        foreach (var kind in EntryKeyedKinds)
        {
            var kindNode = interfaceNode.Child(kind);
            if (kindNode is null)
            {
                continue;
            }

            foreach (var entry in kindNode.Entries())
            {
                (results ??= new List<InterfaceLens>()).Add(new InterfaceLens(kind, entry));

                var units = entry.Child("layer3")?.Child("units");
                if (units is null)
                {
                    continue;
                }

                foreach (var unit in units.Entries())
                {
                    // results can't be null here because the parent entry was just added to it.
                    results.Add(new InterfaceLens(kind, unit));
                }
            }
        }

        // For these kinds only the units entries are collected, and entries directly under the
        // kind are skipped.
        foreach (var kind in UnitOnlyKinds)
        {
            var units = interfaceNode.Child(kind)?.Child("units");
            if (units is null)
            {
                continue;
            }

            foreach (var unit in units.Entries())
            {
                (results ??= new List<InterfaceLens>()).Add(new InterfaceLens(kind, unit));
            }
        }

        return (IReadOnlyList<InterfaceLens>?)results ?? Array.Empty<InterfaceLens>();
    }

    private static List<string> CollectIps(ConfigNode node)
    {
        // layer3/ip wins over ip. If a layer3 element exists but has no ip, the code falls back to
        // a direct ip child.
        var ipNode = node.Child("layer3")?.Child("ip") ?? node.Child("ip");
        if (ipNode is null)
        {
            return new List<string>();
        }

        List<string>? result = null;
        foreach (var entry in ipNode.Entries())
        {
            // Entries without a key are skipped, so IpAddresses holds only non-null strings in
            // document order.
            var key = entry.EntryKey;
            if (key is not null)
            {
                (result ??= new List<string>()).Add(key);
            }
        }
        return result ?? new List<string>();
    }
}
