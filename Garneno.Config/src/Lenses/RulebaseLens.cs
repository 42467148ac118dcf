/*
 * Builds the security, NAT and decryption rule lists of one rulebase node in its constructor. Each
 * list comes from the kind/rules/entry children, mapped through the matching rule constructor.
 */
namespace Garneno.Config.Lenses;

/// <summary>A pre- or post-rulebase: container of security, NAT and decryption rules.</summary>
public sealed class RulebaseLens
{
    public RulebaseLens(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        SecurityRules = RulesOf(node, "security", static entry => new SecurityRule(entry));
        NatRules = RulesOf(node, "nat", static entry => new NatRule(entry));
        DecryptionRules = RulesOf(node, "decryption", static entry => new DecryptionRule(entry));
    }

    public ConfigNode Node { get; }
    public ConfigNodePath Path => Node.Path;
    public IReadOnlyList<SecurityRule> SecurityRules { get; }
    public IReadOnlyList<NatRule> NatRules { get; }
    public IReadOnlyList<DecryptionRule> DecryptionRules { get; }

    /// <summary>
    /// Unlike LensParsing.EntriesOf, this helper goes two levels down, through the kind element and
    /// then rules. It returns a List in every case, so a missing kind or rules element gives an
    /// empty list, not null.
    /// </summary>
    private static List<T> RulesOf<T>(ConfigNode node, string kind, Func<ConfigNode, T> factory)
    {
        var rules = node.Child(kind)?.Child("rules");
        if (rules is null)
        {
            return new List<T>();
        }

        List<T>? results = null;
        // Rules are added in the order Entries yields them.
        foreach (var entry in rules.Entries())
        {
            (results ??= new List<T>()).Add(factory(entry));
        }
        return results ?? new List<T>();
    }
}
