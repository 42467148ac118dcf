namespace Garneno.Config.Lenses;

/// <summary>A single security profile entry under <c>profiles</c> (virus, spyware, vulnerability, url-filtering, file-blocking, wildfire-analysis, data-filtering, dos-protection). Consumers that only need the profile name can ignore the per-kind body.</summary>
public sealed class SecurityProfile
{
    // The known security-profile element kinds, in document order.
    internal static readonly string[] KnownKinds =
    {
        "virus", "spyware", "vulnerability", "url-filtering", "file-blocking", "wildfire-analysis", "data-filtering", "dos-protection",
    };

    public SecurityProfile(string kind, ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(node);
        Kind = kind;
        Node = node;
        // A profile without an entry key gets an empty Name, and Kind tells apart profiles that
        // share a name.
        Name = node.EntryKey ?? string.Empty;
    }

    public string Kind { get; }
    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;

    /// <summary>Collects every known security profile kind from <c>profiles</c>. Returns an empty list when <paramref name="profilesNode"/> is <see langword="null"/>.</summary>
    internal static IReadOnlyList<SecurityProfile> CollectFrom(ConfigNode? profilesNode)
    {
        if (profilesNode is null)
        {
            return Array.Empty<SecurityProfile>();
        }

        List<SecurityProfile>? results = null;
        foreach (var kind in KnownKinds)
        {
            // Elements whose kind isn't in KnownKinds are silently skipped.
            var kindNode = profilesNode.Child(kind);
            if (kindNode is null)
            {
                continue;
            }
            foreach (var entry in kindNode.Entries())
            {
                (results ??= new List<SecurityProfile>()).Add(new SecurityProfile(kind, entry));
            }
        }
        // Returns the shared empty array when no known kind has entries.
        return (IReadOnlyList<SecurityProfile>?)results ?? Array.Empty<SecurityProfile>();
    }
}
