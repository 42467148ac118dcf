using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using Garneno.Config;
using Garneno.Config.Lenses;

namespace Garneno.Agent.Tools;

/// <summary>
/// Shared plumbing for the firewall-config chat's deterministic tools: uniform
/// <c>{ status: "no_config_loaded" }</c> results, cross-lens rule/object
/// enumeration, reference finding, bounded subtree pruning, and tokenization
/// helpers. No model inference lives here — every answer is an enumeration or
/// a reasoned comparison over the parsed document.
/// </summary>
internal static class ConfigChatTooling
{
    /// <summary>
    /// The uniform answer for a config tool called with no config loaded. Tools
    /// never throw over a placeholder the model cannot act on — the chat UI
    /// renders this exact negative-result treatment (e.g.
    /// <c>{ status: "no_config_loaded" }</c>).
    /// </summary>
    public static object NoConfigResult(string toolName) => new
    {
        status = "no_config_loaded",
        tool = toolName,
        detail =
            "No firewall configuration is loaded in this session. Load a PAN-OS " +
            "running-config.xml (drag-and-drop or File > Open) or a TSF tech-support " +
            "bundle, then ask again. This tool answers only over a loaded config.",
    };

    /// <summary>
    /// Enumerates every security/NAT/decryption rule across all sources and
    /// scopes (shared, vsys, device-group), stamped with its owning source.
    /// </summary>
    /// <param name="sources">The loaded sources in assembler order.</param>
    /// <returns>A flat, source-stamped rule sequence.</returns>
    public static IEnumerable<RuleView> EnumerateRules(IReadOnlyList<ConfigChatSource> sources)
    {
        // Validation runs here, outside the iterator, so a null list throws at the call site.
        // Inside the yield method it would throw only on first enumeration.
        ArgumentNullException.ThrowIfNull(sources);
        return EnumerateRulesIterator(sources);
    }

    /// <summary>
    /// Enumerates every named address/service/zone/group object across all
    /// sources and scopes, stamped with its owning source.
    /// </summary>
    /// <param name="sources">The loaded sources in assembler order.</param>
    /// <returns>A flat, source-stamped object sequence.</returns>
    public static IEnumerable<ObjectDefinition> EnumerateObjectDefinitions(
        IReadOnlyList<ConfigChatSource> sources)
    {
        // The null check sits outside the iterator so the argument error surfaces eagerly, not on
        // the first MoveNext.
        ArgumentNullException.ThrowIfNull(sources);
        return EnumerateObjectDefinitionsIterator(sources);
    }

    /// <summary>
    /// Finds every textual reference to a single value across all sources:
    /// every node whose own <c>Value</c> equals <paramref name="target"/>
    /// (case-sensitive, PAN-OS names are), reported as the nearest enclosing
    /// entry node (the rule/object the reference mentions within) plus the
    /// matched node's own name (e.g. <c>member</c>, <c>from</c>, <c>source</c>)
    /// or its enclosing node's name for bare value elements.
    /// </summary>
    /// <param name="sources">The loaded sources in assembler order.</param>
    /// <param name="target">The exact object name to find.</param>
    /// <returns>One deduplicated reference per distinct enclosing entry + role.</returns>
    public static IReadOnlyList<ObjectReference> FindReferences(
        IReadOnlyList<ConfigChatSource> sources,
        string target)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(target);
        var results = new List<ObjectReference>();
        // The key is source index, path string and role, so one rule that names the target twice
        // under the same role reports once. The same name in two sources still reports twice.
        var seen = new HashSet<(int Source, string EntryPath, string Role)>();
        for (int i = 0; i < sources.Count; i++)
        {
            // Sources are walked in list order, so each reference's index matches its position in
            // the caller's source list.
            foreach (ConfigNode node in sources[i].Document.Root.DescendantsAndSelf())
            {
                // The comparison is ordinal and case-sensitive. A target differing only in case
                // finds nothing.
                if (!string.Equals(node.Value, target, StringComparison.Ordinal))
                {
                    continue;
                }
                if (string.Equals(node.Name, "entry", StringComparison.Ordinal))
                {
                    // An <entry> whose leaf value is the target name is the
                    // object DEFINITION itself (e.g. <entry name="x">x</entry>),
                    // not a reference to it.
                    continue;
                }
                // If no ancestor carries a key, the matched node's own path is reported instead.
                ConfigNodePath entryPath = NearestEntryPath(node.Path);
                // Bare <member> values take the name of their parent element as the role (e.g.
                // source, destination, from). If there is no parent, the role falls back to
                // "member".
                string role = string.Equals(node.Name, "member", StringComparison.Ordinal)
                    ? node.Path.Parent?.Last.Name ?? "member"
                    : node.Name;
                if (seen.Add((i, entryPath.ToString(), role)))
                {
                    results.Add(new ObjectReference(i, entryPath, role));
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Prunes a node subtree to a bounded depth and node count, reporting whether
    /// anything was cut. Returns the pruned tree (children replaced by structure
    /// markers — empty child lists — at cut points) plus the included-node count.
    /// </summary>
    /// <param name="node">The subtree root.</param>
    /// <param name="maxDepth">The maximum included depth (0 = root only).</param>
    /// <param name="maxNodes">The maximum total included nodes.</param>
    /// <param name="truncated">Receives <c>true</c> when anything was cut.</param>
    /// <param name="includedNodes">Receives the count of nodes actually included.</param>
    /// <returns>The pruned subtree.</returns>
    public static ConfigNode PruneSubtree(ConfigNode node, int maxDepth, int maxNodes,
        out bool truncated, out int includedNodes)
    {
        ArgumentNullException.ThrowIfNull(node);
        bool wasTruncated = false;
        // The budget is floored at 1 so the root is always counted, even when maxNodes is zero or
        // negative.
        int budget = Math.Max(1, maxNodes);
        ConfigNode pruned = Prune(node, maxDepth, ref budget, ref wasTruncated);
        truncated = wasTruncated;
        // The included count is the floored budget minus what is left. For example, maxNodes 5
        // with 2 left over gives 3 included nodes.
        includedNodes = Math.Max(1, maxNodes) - budget;
        return pruned;
    }

    /// <summary>
    /// Tokenizes a single value through the accessor's retained token store,
    /// leaving <c>any</c> and <c>application-default</c> unchanged (they are
    /// keywords, not names — reporting them must read as-is).
    /// </summary>
    /// <param name="accessor">The source accessor.</param>
    /// <param name="value">The raw value.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The tokenized value, or the raw value for reserved keywords.</returns>
    public static string TokenizeMember(
        IConfigChatAccessor accessor,
        string value,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(accessor);
        ArgumentNullException.ThrowIfNull(value);
        return ReservedKeywords.Contains(value)
            ? value
            : accessor.TokenizeForBoundary(value, cancellationToken);
    }

    /// <summary>
    /// Tokenizes a shadowing/redundant rule reference's member list, leaving
    /// <c>any</c> and <c>application-default</c> unchanged.
    /// </summary>
    /// <param name="accessor">The source accessor.</param>
    /// <param name="values">The raw member values.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The tokenized member values in input order.</returns>
    public static string[] TokenizeMembers(
        IConfigChatAccessor accessor,
        IReadOnlyList<string> values,
        CancellationToken cancellationToken)
    {
        // Only the list is checked here. The accessor and each element are checked per call inside
        // TokenizeMember.
        ArgumentNullException.ThrowIfNull(values);
        var result = new string[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            result[i] = TokenizeMember(accessor, values[i], cancellationToken);
        }
        return result;
    }

    /// <summary>
    /// Tokenizes a config node path through the accessor — path segment KEYS
    /// are object names (<c>entry[@name='rule-a']</c>), the redaction leak
    /// boundary for every path-bearing tool field.
    /// </summary>
    /// <param name="accessor">The source accessor.</param>
    /// <param name="path">The raw path.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The tokenized path string.</returns>
    public static string TokenizePath(
        IConfigChatAccessor accessor,
        ConfigNodePath path,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(accessor);
        ArgumentNullException.ThrowIfNull(path);
        // The path is rebuilt from the root, so the result has the same segment count and names as
        // the input, with only the keys replaced.
        ConfigNodePath tokenized = ConfigNodePath.Root;
        foreach (ConfigPathSegment segment in path.ToSegments())
        {
            // Only segment keys (object names) go through the boundary tokenizer. Element names
            // such as entry or rulebase are structural and kept raw.
            string? key = segment.Key is null
                ? null
                : accessor.TokenizeForBoundary(segment.Key, cancellationToken);
            tokenized = tokenized.Append(segment.Name, key);
        }
        return tokenized.ToString();
    }

    private static IEnumerable<RuleView> EnumerateRulesIterator(IReadOnlyList<ConfigChatSource> sources)
    {
        for (int i = 0; i < sources.Count; i++)
        {
            PanConfigDocument doc = sources[i].Document;
            foreach (RulebaseLens rulebase in EnumerateRulebases(doc))
            {
                foreach (RuleView view in ViewsOf(i, rulebase))
                {
                    yield return view;
                }
            }
        }
    }

    private static IEnumerable<ObjectDefinition> EnumerateObjectDefinitionsIterator(
        IReadOnlyList<ConfigChatSource> sources)
    {
        for (int i = 0; i < sources.Count; i++)
        {
            PanConfigDocument doc = sources[i].Document;
            SharedLens? shared = doc.Shared;
            if (shared is not null)
            {
                // Shared scope has no zones, so an empty zone list is passed.
                foreach (ObjectDefinition def in DefinitionsOf(
                    i, shared.AddressObjects, shared.AddressGroups, shared.ServiceObjects,
                    shared.ServiceGroups, [], shared.SecurityProfileGroups))
                {
                    yield return def;
                }
            }
            foreach (DeviceLens device in doc.Devices)
            {
                foreach (VsysLens vsys in device.VirtualSystems)
                {
                    foreach (ObjectDefinition def in DefinitionsOf(
                        i, vsys.AddressObjects, vsys.AddressGroups, vsys.ServiceObjects,
                        vsys.ServiceGroups, vsys.Zones, vsys.SecurityProfileGroups))
                    {
                        yield return def;
                    }
                }
                foreach (DeviceGroupLens deviceGroup in device.DeviceGroups)
                {
                    // Device groups contribute no zones or profile groups here. Only address and
                    // service definitions are emitted for them.
                    foreach (ObjectDefinition def in DefinitionsOf(
                        i, deviceGroup.AddressObjects, deviceGroup.AddressGroups,
                        deviceGroup.ServiceObjects, deviceGroup.ServiceGroups, [], []))
                    {
                        yield return def;
                    }
                }
            }
        }
    }

    private static ConfigNode Prune(ConfigNode node, int depthRemaining, ref int budget,
        ref bool truncated)
    {
        // Every visited node spends one unit, leaves and cut points included. The budget can
        // therefore drop to zero or below on the last node visited.
        budget--;
        if (node.Children.Count == 0)
        {
            return node;
        }
        // At zero depth a node with children is kept, but its children are replaced with an empty
        // list. Its depth-0 self still counts against the budget.
        if (depthRemaining <= 0)
        {
            truncated = true;
            return WithChildren(node, []);
        }
        var keptChildren = new List<ConfigNode>();
        bool childTruncated = false;
        foreach (ConfigNode child in node.Children)
        {
            // Once the budget runs out, the remaining siblings are dropped. The parent is then
            // rebuilt with only the children kept so far.
            if (budget <= 0)
            {
                truncated = true;
                childTruncated = true;
                break;
            }
            ConfigNode prunedChild = Prune(child, depthRemaining - 1, ref budget, ref truncated);
            keptChildren.Add(prunedChild);
            // A changed child means this node must be rebuilt too. Unchanged subtrees are returned
            // by reference, with no copying.
            childTruncated |= !ReferenceEquals(prunedChild, child);
        }
        // The node is rebuilt only when a descendant changed. Otherwise the original instance
        // flows back up unchanged.
        return childTruncated ? WithChildren(node, keptChildren) : node;
    }

    private static ConfigNode WithChildren(ConfigNode node, IReadOnlyList<ConfigNode> children)
    {
        // The original Path is kept so pruned nodes still report where they sit in the full tree.
        return new ConfigNode(node.Name, node.EntryKey, node.Attributes, node.Value, children,
            node.Path);
    }

    private static ConfigNodePath NearestEntryPath(ConfigNodePath path)
    {
        // The walk climbs toward the root and stops at the first segment with a key (an
        // entry[@name=...] level). The root itself is never returned from inside the loop.
        for (ConfigNodePath? current = path; current is not null && !current.IsRoot;
             current = current.Parent)
        {
            if (current.Last.Key is not null)
            {
                return current;
            }
        }
        return path;
    }

    private static IEnumerable<RulebaseLens> EnumerateRulebases(PanConfigDocument doc)
    {
        // Shared rulebases come first, then each device's vsys, then its device groups (pre before
        // post). EnumerateRules keeps this order within a source.
        if (doc.Shared is { } shared)
        {
            if (shared.PreRulebase is { } sharedPre)
            {
                yield return sharedPre;
            }
            if (shared.PostRulebase is { } sharedPost)
            {
                yield return sharedPost;
            }
        }
        foreach (DeviceLens device in doc.Devices)
        {
            foreach (VsysLens vsys in device.VirtualSystems)
            {
                if (vsys.Rulebase is { } rulebase)
                {
                    yield return rulebase;
                }
            }
            foreach (DeviceGroupLens deviceGroup in device.DeviceGroups)
            {
                if (deviceGroup.PreRulebase is { } pre)
                {
                    yield return pre;
                }
                if (deviceGroup.PostRulebase is { } post)
                {
                    yield return post;
                }
            }
        }
    }

    private static IEnumerable<RuleView> ViewsOf(int sourceIndex, RulebaseLens rulebase)
    {
        foreach (SecurityRule rule in rulebase.SecurityRules)
        {
            yield return new RuleView(sourceIndex, "security", rule.Name, rule.Path, rule.Uuid,
                rule.FromZones, rule.ToZones, rule.SourceAddresses, rule.DestinationAddresses,
                rule.Services, rule.Applications, rule.Action, rule.Disabled == true);
        }
        foreach (NatRule rule in rulebase.NatRules)
        {
            // A NAT rule has at most one service, which is wrapped as a one-element list or left
            // empty. Applications stay empty and Action stays null.
            yield return new RuleView(sourceIndex, "nat", rule.Name, rule.Path, rule.Uuid,
                rule.FromZones, rule.ToZones, rule.SourceAddresses, rule.DestinationAddresses,
                rule.Service is null ? [] : [rule.Service], [], null, rule.Disabled == true);
        }
        foreach (DecryptionRule rule in rulebase.DecryptionRules)
        {
            // Decryption rules carry no application list, so Applications is always empty for
            // them.
            yield return new RuleView(sourceIndex, "decryption", rule.Name, rule.Path, rule.Uuid,
                rule.FromZones, rule.ToZones, rule.SourceAddresses, rule.DestinationAddresses,
                rule.Services, [], rule.Action, rule.Disabled == true);
        }
    }

    private static IEnumerable<ObjectDefinition> DefinitionsOf(
        int sourceIndex,
        IReadOnlyList<AddressObject> addresses,
        IReadOnlyList<AddressGroup> addressGroups,
        IReadOnlyList<ServiceObject> services,
        IReadOnlyList<ServiceGroup> serviceGroups,
        IReadOnlyList<Zone> zones,
        IReadOnlyList<SecurityProfileGroup> profileGroups)
    {
        foreach (AddressObject def in addresses)
        {
            yield return new ObjectDefinition(sourceIndex, "address", def.Name, def.Path);
        }
        foreach (AddressGroup def in addressGroups)
        {
            yield return new ObjectDefinition(sourceIndex, "address-group", def.Name, def.Path);
        }
        foreach (ServiceObject def in services)
        {
            yield return new ObjectDefinition(sourceIndex, "service", def.Name, def.Path);
        }
        foreach (ServiceGroup def in serviceGroups)
        {
            yield return new ObjectDefinition(sourceIndex, "service-group", def.Name, def.Path);
        }
        foreach (Zone def in zones)
        {
            yield return new ObjectDefinition(sourceIndex, "zone", def.Name, def.Path);
        }
        foreach (SecurityProfileGroup def in profileGroups)
        {
            yield return new ObjectDefinition(sourceIndex, "profile-group", def.Name, def.Path);
        }
    }

    /// <summary>
    /// Case-insensitive matching, so "Any" or "ANY" also passes through untokenized.
    /// </summary>
    private static readonly FrozenSet<string> ReservedKeywords = new[] { "any", "application-default" }
        .ToFrozenSet(StringComparer.OrdinalIgnoreCase);
}
