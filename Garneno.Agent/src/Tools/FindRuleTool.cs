/*
 * Lists the firewall rules of every loaded config source, optionally filtered by a
 * case-insensitive substring over the rule's name, zones, addresses, services and applications.
 * The result reports the total number of matches plus up to limit rules. Each rule's name, path,
 * zones, addresses and services are tokenized through the accessor of its own source.
 * Applications, action and disabled state are returned unchanged.
 */
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>
/// Finds the security, NAT and decryption rules of the loaded firewall configs whose name, zones,
/// addresses, services or applications contain a text. Identity values leave tokenized.
/// </summary>
public sealed class FindRuleTool : IAgentTool
{
    /// <summary>
    /// Upper bound for limit, whose default is 20.
    /// </summary>
    private const int MaxRules = 50;

    public string Name => "find_rule";

    public string Description =>
        "Find firewall rules (security, NAT, decryption) in the loaded PAN-OS configs by a text " +
        "that their name, zones, addresses, services or applications contain. Without a query " +
        "all rules are listed. Returns each rule's kind, name, zones, members, action and state.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "query": { "type": "string", "description": "Text to match (case-insensitive)." },
            "limit": { "type": "integer", "description": "Maximum rules (default 20). Range 1-50." }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var sources = context.Config.Sources;
        // With no config loaded, the shared no-config result is returned instead of an empty rule
        // list.
        if (sources.Count == 0)
        {
            return Task.FromResult<object>(ConfigChatTooling.NoConfigResult(Name));
        }

        var query = ArtifactToolArgs.TryGetString(arguments, "query");
        var limit = CaptureChatTooling.ReadInt(arguments, "limit", 20, 1, MaxRules);
        // A missing query matches every rule. The full match list is built so that count covers
        // all matches, not just the ones returned under limit.
        var matches = ConfigChatTooling.EnumerateRules(sources)
            .Where(r => query is null || Fields(r).Any(f => f.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var rules = matches.Take(limit).Select(r =>
        {
            // SourceIndex points into the same Sources list, so each rule is tokenized by the
            // accessor of the config it came from.
            var accessor = sources[r.SourceIndex].Accessor;
            return new
            {
                source = sources[r.SourceIndex].SourceDisplayName,
                kind = r.PoseKind,
                name = ConfigChatTooling.TokenizeMember(accessor, r.Name, cancellationToken),
                path = ConfigChatTooling.TokenizePath(accessor, r.Path, cancellationToken),
                from = ConfigChatTooling.TokenizeMembers(accessor, r.FromZones, cancellationToken),
                to = ConfigChatTooling.TokenizeMembers(accessor, r.ToZones, cancellationToken),
                source_addresses = ConfigChatTooling.TokenizeMembers(accessor, r.SourceAddresses, cancellationToken),
                destination_addresses = ConfigChatTooling.TokenizeMembers(accessor, r.DestinationAddresses, cancellationToken),
                services = ConfigChatTooling.TokenizeMembers(accessor, r.Services, cancellationToken),
                applications = r.Applications,
                action = r.Action,
                disabled = r.Disabled,
            };
        }).ToArray();
        return Task.FromResult<object>(new { count = matches.Count, rules });
    }

    /// <summary>
    /// The fields the query is matched against; path, action and disabled state are never searched.
    /// </summary>
    private static IEnumerable<string> Fields(RuleView rule) =>
        new[] { rule.Name }.Concat(rule.FromZones).Concat(rule.ToZones).Concat(rule.SourceAddresses)
            .Concat(rule.DestinationAddresses).Concat(rule.Services).Concat(rule.Applications);
}
