using System.Collections.ObjectModel;

namespace Garneno.Config.Lenses;

/// <summary>A security profile group under <c>profile-group</c>: a named bundle that references one or more profiles of each kind (e.g. a virus profile and a url-filtering profile). Each child of the group entry is a profile kind holding a list of profile names.</summary>
public sealed class SecurityProfileGroup
{
    public SecurityProfileGroup(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        Name = node.EntryKey ?? string.Empty;

        Dictionary<string, IReadOnlyList<string>>? buckets = null;
        foreach (var kind in node.Children)
        {
            // Every child is treated as a kind bucket without checking its name. Children with no
            // members are left out of the map.
            var members = kind.Members();
            if (members.Count == 0)
            {
                continue;
            }
            (buckets ??= new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal))[kind.Name] = members;
        }
        // A group with no referenced profiles exposes the shared empty dictionary instead of null.
        MembersByKind = (IReadOnlyDictionary<string, IReadOnlyList<string>>?)buckets
            ?? ReadOnlyDictionary<string, IReadOnlyList<string>>.Empty;
    }

    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;

    /// <summary>Profile names referenced by kind: each kind element (<c>virus</c>, <c>url-filtering</c>, <c>data-filtering</c>, <c>vulnerability</c>, ...) mapped to its member names.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> MembersByKind { get; }
}
