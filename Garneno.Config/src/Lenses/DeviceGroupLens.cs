namespace Garneno.Config.Lenses;

/// <summary>Panorama device-group scope: named container holding shared address/service objects and pre/post rulebases.</summary>
public sealed class DeviceGroupLens
{
    public DeviceGroupLens(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        Name = node.EntryKey ?? string.Empty;
        Description = LensParsing.ValueOf(node, "description");
        // Each collection is built once, here in the constructor. Nodes added to the tree later
        // won't show up in this lens.
        AddressObjects = LensParsing.EntriesOf(node, "address", static entry => new AddressObject(entry));
        AddressGroups = LensParsing.EntriesOf(node, "address-group", static entry => new AddressGroup(entry));
        ServiceObjects = LensParsing.EntriesOf(node, "service", static entry => new ServiceObject(entry));
        ServiceGroups = LensParsing.EntriesOf(node, "service-group", static entry => new ServiceGroup(entry));
        // A missing pre-rulebase gives a null property, not an empty rulebase. This lets callers
        // tell absent apart from empty.
        var preRulebase = node.Child("pre-rulebase");
        PreRulebase = preRulebase is null ? null : new RulebaseLens(preRulebase);
        var postRulebase = node.Child("post-rulebase");
        // The post-rulebase follows the same rule: null when the element is absent.
        PostRulebase = postRulebase is null ? null : new RulebaseLens(postRulebase);
    }

    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;
    public string? Description { get; }

    /// <summary>Address objects defined under <c>device-group/entry/address</c>.</summary>
    public IReadOnlyList<AddressObject> AddressObjects { get; }

    /// <summary>Address groups defined under <c>device-group/entry/address-group</c>.</summary>
    public IReadOnlyList<AddressGroup> AddressGroups { get; }

    /// <summary>Service objects defined under <c>device-group/entry/service</c>.</summary>
    public IReadOnlyList<ServiceObject> ServiceObjects { get; }

    /// <summary>Service groups defined under <c>device-group/entry/service-group</c>.</summary>
    public IReadOnlyList<ServiceGroup> ServiceGroups { get; }

    /// <summary>The <c>pre-rulebase</c>; <see langword="null"/> when not present.</summary>
    public RulebaseLens? PreRulebase { get; }

    /// <summary>The <c>post-rulebase</c>; <see langword="null"/> when not present.</summary>
    public RulebaseLens? PostRulebase { get; }
}
