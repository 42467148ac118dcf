namespace Garneno.Config.Lenses;

/// <summary>Wraps a single source/destination NAT rule under <c>nat/rules/entry</c>. <c>from</c>/<c>to</c> are zone members; translation kind is taken from the <c>source-translation</c> child's name (<c>dynamic-ip-and-port</c>/<c>dynamic-ip</c>/<c>static-ip</c>). Translated destination address and translated port flow through their own fields.</summary>
public sealed class NatRule
{
    public NatRule(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        Name = node.EntryKey ?? string.Empty;
        Uuid = node.Attribute("uuid");
        FromZones = LensParsing.MembersOf(node, "from");
        ToZones = LensParsing.MembersOf(node, "to");
        SourceAddresses = LensParsing.MembersOf(node, "source");
        DestinationAddresses = LensParsing.MembersOf(node, "destination");
        // Service is read as a single value, unlike the member list used for security rules.
        Service = LensParsing.ValueOf(node, "service");
        ToInterface = LensParsing.ValueOf(node, "to-interface");
        Disabled = LensParsing.YesNo(node.Child("disabled"));
        Description = LensParsing.ValueOf(node, "description");
        Tags = LensParsing.MembersOf(node, "tag");

        // The translation kind lives on the child name of the 'source-translation' element.
        SourceTranslation = node.Child("source-translation");
        // Only the first child of source-translation names the kind. If the element is missing or
        // has no children, the kind is null.
        var st = SourceTranslation?.Children;
        SourceTranslationKind = st is { Count: > 0 } ? st[0].Name : null;

        DestinationTranslation = node.Child("destination-translation");
        // A destination-translation without translated-address or translated-port leaves those
        // values null while DestinationTranslation itself stays set.
        TranslatedDestinationAddress = DestinationTranslation?.Child("translated-address")?.Value;
        TranslatedDestinationPort = DestinationTranslation?.Child("translated-port")?.Value;
    }

    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;
    public string? Uuid { get; }
    public IReadOnlyList<string> FromZones { get; }
    public IReadOnlyList<string> ToZones { get; }
    public IReadOnlyList<string> SourceAddresses { get; }
    public IReadOnlyList<string> DestinationAddresses { get; }
    public string? Service { get; }
    public string? ToInterface { get; }
    public bool? Disabled { get; }
    /// <summary><c>dynamic-ip-and-port</c>, <c>dynamic-ip</c>, <c>static-ip</c>; <see langword="null"/> when the rule has no source NAT.</summary>
    public string? SourceTranslationKind { get; }
    public ConfigNode? SourceTranslation { get; }
    public ConfigNode? DestinationTranslation { get; }
    public string? TranslatedDestinationAddress { get; }
    public string? TranslatedDestinationPort { get; }
    public string? Description { get; }
    public IReadOnlyList<string> Tags { get; }
}
