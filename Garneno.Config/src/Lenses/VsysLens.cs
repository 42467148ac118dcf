namespace Garneno.Config.Lenses;

/// <summary>
/// A vsys's subtree: its name, the objects and zones owned at that scope, and its own rulebase.
/// Only what the vsys definition itself carries is read here; objects inherited from shared/ or
/// device groups are not resolved.
/// </summary>
public sealed class VsysLens
{
    public VsysLens(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        // A missing key becomes an empty name, so two unkeyed vsys nodes share a name and differ
        // only by Path.
        Name = node.EntryKey ?? string.Empty;

        AddressObjects = LensParsing.EntriesOf(node, "address", static entry => new AddressObject(entry));
        AddressGroups = LensParsing.EntriesOf(node, "address-group", static entry => new AddressGroup(entry));
        ServiceObjects = LensParsing.EntriesOf(node, "service", static entry => new ServiceObject(entry));
        ServiceGroups = LensParsing.EntriesOf(node, "service-group", static entry => new ServiceGroup(entry));
        // Zones are read only at vsys scope; SharedLens has no zone list.
        Zones = LensParsing.EntriesOf(node, "zone", static entry => new Zone(entry));
        SecurityProfiles = SecurityProfile.CollectFrom(node.Child("profiles"));
        SecurityProfileGroups = LensParsing.EntriesOf(node, "profile-group", static entry => new SecurityProfileGroup(entry));

        // Optional like the shared rulebases: null means the vsys has no rulebase element at all.
        var rulebase = node.Child("rulebase");
        Rulebase = rulebase is null ? null : new RulebaseLens(rulebase);
    }

    public ConfigNode Node { get; }

    public string Name { get; }

    public ConfigNodePath Path => Node.Path;

    public IReadOnlyList<AddressObject> AddressObjects { get; }

    public IReadOnlyList<AddressGroup> AddressGroups { get; }

    public IReadOnlyList<ServiceObject> ServiceObjects { get; }

    public IReadOnlyList<ServiceGroup> ServiceGroups { get; }

    public IReadOnlyList<Zone> Zones { get; }

    public IReadOnlyList<SecurityProfile> SecurityProfiles { get; }

    public IReadOnlyList<SecurityProfileGroup> SecurityProfileGroups { get; }

    /// <summary>The vsys's own rulebase, or null in a subtree that has none.</summary>
    public RulebaseLens? Rulebase { get; }
}
