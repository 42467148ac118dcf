namespace Garneno.Config.Lenses;

/// <summary>
/// The shared/ subtree of a PAN-OS configuration: the objects and the pre/post-rulebases that
/// every device group in the file inherits, plus the shared profiles and profile groups
/// (shared/profiles/..., shared/profile-group/...) that vsys security rules reference by the same
/// bare names.
/// </summary>
public sealed class SharedLens
{
    public SharedLens(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;

        // All lists are built once here from the node as given, so later edits to the tree are not
        // reflected; a missing container yields whatever EntriesOf returns for it.
        AddressObjects = LensParsing.EntriesOf(node, "address", static entry => new AddressObject(entry));
        AddressGroups = LensParsing.EntriesOf(node, "address-group", static entry => new AddressGroup(entry));
        ServiceObjects = LensParsing.EntriesOf(node, "service", static entry => new ServiceObject(entry));
        ServiceGroups = LensParsing.EntriesOf(node, "service-group", static entry => new ServiceGroup(entry));
        // Profiles sit one level deeper (profiles/<type>/<entry>), so they are collected from the
        // profiles child rather than through EntriesOf; the child may be null.
        SecurityProfiles = SecurityProfile.CollectFrom(node.Child("profiles"));
        SecurityProfileGroups = LensParsing.EntriesOf(node, "profile-group", static entry => new SecurityProfileGroup(entry));

        // Both rulebases are optional; keeping null rather than an empty lens lets callers tell a
        // missing rulebase from an empty one.
        var preRulebase = node.Child("pre-rulebase");
        PreRulebase = preRulebase is null ? null : new RulebaseLens(preRulebase);

        var postRulebase = node.Child("post-rulebase");
        PostRulebase = postRulebase is null ? null : new RulebaseLens(postRulebase);
    }

    public ConfigNode Node { get; }

    public ConfigNodePath Path => Node.Path;

    public IReadOnlyList<AddressObject> AddressObjects { get; }

    public IReadOnlyList<AddressGroup> AddressGroups { get; }

    public IReadOnlyList<ServiceObject> ServiceObjects { get; }

    public IReadOnlyList<ServiceGroup> ServiceGroups { get; }

    public IReadOnlyList<SecurityProfile> SecurityProfiles { get; }

    public IReadOnlyList<SecurityProfileGroup> SecurityProfileGroups { get; }

    /// <summary>The shared/pre-rulebase, or null in a subtree that has none.</summary>
    public RulebaseLens? PreRulebase { get; }

    /// <summary>The shared/post-rulebase, or null in a subtree that has none.</summary>
    public RulebaseLens? PostRulebase { get; }
}
