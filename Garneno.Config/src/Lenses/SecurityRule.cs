/*
 * Turns one security rule entry into read-only properties in a single constructor pass. Zone,
 * address, user, application, service and category lists come through MembersOf, action and rule
 * type through ValueOf, and the yes/no flags through YesNo. The profile-setting node is kept whole
 * alongside the group names read from it, so callers can still reach the individual profiles under
 * it.
 */
namespace Garneno.Config.Lenses;

/// <summary>Wraps a single security rule under <c>rulebase/security/rules/entry</c> (or <c>pre-rulebase</c>/<c>post-rulebase</c>). Zone members are surfaced from `from`/`to`; user / application / service / category lists from their named children.</summary>
public sealed class SecurityRule
{
    public SecurityRule(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        // A missing entry key gives an empty name rather than null.
        Name = node.EntryKey ?? string.Empty;
        Uuid = node.Attribute("uuid");
        // List properties are not null when a child is absent, because MembersOf substitutes an
        // empty array.
        FromZones = LensParsing.MembersOf(node, "from");
        ToZones = LensParsing.MembersOf(node, "to");
        SourceAddresses = LensParsing.MembersOf(node, "source");
        DestinationAddresses = LensParsing.MembersOf(node, "destination");
        SourceUsers = LensParsing.MembersOf(node, "source-user");
        Applications = LensParsing.MembersOf(node, "application");
        Services = LensParsing.MembersOf(node, "service");
        Categories = LensParsing.MembersOf(node, "category");
        Action = LensParsing.ValueOf(node, "action");
        RuleType = LensParsing.ValueOf(node, "rule-type");
        // These flags are tri-state. Null means the child is absent or holds something other than
        // yes or no, which differs from an explicit no, so callers must pick their own default.
        Disabled = LensParsing.YesNo(node.Child("disabled"));
        NegateSource = LensParsing.YesNo(node.Child("negate-source"));
        NegateDestination = LensParsing.YesNo(node.Child("negate-destination"));
        LogStart = LensParsing.YesNo(node.Child("log-start"));
        LogEnd = LensParsing.YesNo(node.Child("log-end"));
        LogSetting = LensParsing.ValueOf(node, "log-setting");
        // profile-setting is a container: a named 'group' member and/or individual 'profiles/<kind>' profiles.
        var profileSetting = node.Child("profile-setting");
        // Group names are read only from the group child of profile-setting. A missing
        // profile-setting or group gives an empty array, and individual profiles are not parsed
        // here.
        ProfileGroups = profileSetting?.Child("group")?.Members() ?? Array.Empty<string>();
        ProfileSetting = profileSetting;
        Description = LensParsing.ValueOf(node, "description");
        Tags = LensParsing.MembersOf(node, "tag");
    }

    public ConfigNode Node { get; }
    public string Name { get; }
    public ConfigNodePath Path => Node.Path;
    public string? Uuid { get; }
    public IReadOnlyList<string> FromZones { get; }
    public IReadOnlyList<string> ToZones { get; }
    public IReadOnlyList<string> SourceAddresses { get; }
    public IReadOnlyList<string> DestinationAddresses { get; }
    public IReadOnlyList<string> SourceUsers { get; }
    public IReadOnlyList<string> Applications { get; }
    public IReadOnlyList<string> Services { get; }
    public IReadOnlyList<string> Categories { get; }
    public string? Action { get; }
    public string? RuleType { get; }
    public bool? Disabled { get; }
    public bool? NegateSource { get; }
    public bool? NegateDestination { get; }
    public bool? LogStart { get; }
    public bool? LogEnd { get; }
    public string? LogSetting { get; }

    /// <summary>Names of profile groups referenced from <c>profile-setting/group/member</c>.</summary>
    public IReadOnlyList<string> ProfileGroups { get; }

    /// <summary>Underlying <c>profile-setting</c> container (group + per-kind profiles); <see langword="null"/> when no profiles configured.</summary>
    public ConfigNode? ProfileSetting { get; }
    public string? Description { get; }
    public IReadOnlyList<string> Tags { get; }
}
