namespace Garneno.Config.Lenses;

/// <summary>Wraps a single decryption rule under <c>decryption/rules/entry</c>. Controls SSL/TLS (and optionally SSH) inspection: <c>action</c> is <c>decrypt</c> or <c>no-decrypt</c> and the inspection <c>type</c> is one of <c>ssl-forward-proxy</c>, <c>ssl-inbound-inspection</c> or <c>ssh-proxy</c> (the child name under the <c>type</c> element). <c>profile</c> references a decryption profile by name when one applies.</summary>
public sealed class DecryptionRule
{
    public DecryptionRule(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        Name = node.EntryKey ?? string.Empty;
        Uuid = node.Attribute("uuid");
        FromZones = LensParsing.MembersOf(node, "from");
        ToZones = LensParsing.MembersOf(node, "to");
        SourceAddresses = LensParsing.MembersOf(node, "source");
        DestinationAddresses = LensParsing.MembersOf(node, "destination");
        // Each list here is empty, never null, when its element is missing, so callers can
        // enumerate it without checks.
        Services = LensParsing.MembersOf(node, "service");
        Categories = LensParsing.MembersOf(node, "category");
        Action = LensParsing.ValueOf(node, "action");
        // Disabled is null when the element is missing or holds anything other than yes or no, so
        // a missing element and a malformed one can't be told apart.
        Disabled = LensParsing.YesNo(node.Child("disabled"));
        Description = LensParsing.ValueOf(node, "description");
        Tags = LensParsing.MembersOf(node, "tag");

        // The inspection kind lives on the child name of the 'type' element.
        var typeNode = node.Child("type");
        // Only the first child of type is used. If type is missing or empty, Type is null, and any
        // extra children are ignored.
        var typeChildren = typeNode?.Children;
        Type = typeChildren is { Count: > 0 } ? typeChildren[0].Name : null;

        // Profile is read as a single value. It is null when the rule names no decryption profile.
        Profile = LensParsing.ValueOf(node, "profile");
    }

    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;
    public string? Uuid { get; }
    public IReadOnlyList<string> FromZones { get; }
    public IReadOnlyList<string> ToZones { get; }
    public IReadOnlyList<string> SourceAddresses { get; }
    public IReadOnlyList<string> DestinationAddresses { get; }
    public IReadOnlyList<string> Services { get; }
    public IReadOnlyList<string> Categories { get; }

    /// <summary><c>decrypt</c> / <c>no-decrypt</c>.</summary>
    public string? Action { get; }

    /// <summary>The inspection kind: <c>ssl-forward-proxy</c>, <c>ssl-inbound-inspection</c> or <c>ssh-proxy</c>.</summary>
    public string? Type { get; }

    public string? Profile { get; }
    public bool? Disabled { get; }
    public string? Description { get; }
    public IReadOnlyList<string> Tags { get; }
}
