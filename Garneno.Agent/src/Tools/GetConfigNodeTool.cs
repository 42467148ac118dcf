/*
 * Finds a config node by comparing the caller's path with the tokenized path of every node in
 * every loaded source, in source order. It returns the first match, pruned to a depth and node
 * budget and serialized through that source's accessor. Because the comparison uses the same
 * TokenizePath that find_rule applies, a path taken from find_rule matches as is, with no token
 * reversal needed.
 */
using System.Text.Json;
using Garneno.Config;

namespace Garneno.Agent.Tools;

/// <summary>
/// Returns one subtree of a loaded firewall config, addressed by the tokenized path other config
/// tools return, pruned to a depth and node budget and serialized through the privacy boundary.
/// </summary>
public sealed class GetConfigNodeTool : IAgentTool
{
    public string Name => "get_config_node";

    public string Description =>
        "Return the XML subtree of a loaded PAN-OS config at a path that find_rule or " +
        "show_object_usage returned, pruned to max_depth levels and max_nodes nodes. Use it to " +
        "read a rule's or object's full settings.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "path": { "type": "string", "description": "The node's path as another config tool returned it." },
            "max_depth": { "type": "integer", "description": "Levels below the node (default 4). Range 1-10." },
            "max_nodes": { "type": "integer", "description": "Node budget (default 200). Range 1-1000." }
          },
          "required": ["path"],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var sources = context.Config.Sources;
        if (sources.Count == 0)
        {
            return Task.FromResult<object>(ConfigChatTooling.NoConfigResult(Name));
        }

        var path = ArtifactToolArgs.TryGetString(arguments, "path");
        if (string.IsNullOrWhiteSpace(path))
        {
            return Task.FromResult<object>(new { error = "path is required" });
        }

        // Defaults and ranges as in the schema: depth 4 within 1–10, nodes 200 within 1–1000.
        var maxDepth = CaptureChatTooling.ReadInt(arguments, "max_depth", 4, 1, 10);
        var maxNodes = CaptureChatTooling.ReadInt(arguments, "max_nodes", 200, 1, 1000);
        foreach (var source in sources)
        {
            // A linear scan that tokenizes every node's path, so the cost grows with the total
            // size of the configs; the first match ends the search.
            foreach (ConfigNode node in source.Document.Root.DescendantsAndSelf())
            {
                // Ordinal comparison: the path must equal the tokenized form exactly, including
                // case.
                if (!string.Equals(ConfigChatTooling.TokenizePath(source.Accessor, node.Path, cancellationToken), path, StringComparison.Ordinal))
                {
                    continue;
                }

                // PruneSubtree reports through truncated and included whether the budget cut nodes
                // and how many nodes the result holds; both are returned to the model alongside
                // the XML.
                var pruned = ConfigChatTooling.PruneSubtree(node, maxDepth, maxNodes, out var truncated, out var included);
                return Task.FromResult<object>(new
                {
                    source = source.SourceDisplayName,
                    path,
                    nodes = included,
                    truncated,
                    xml = source.Accessor.SerializeForBoundary(pruned, cancellationToken),
                });
            }
        }

        // Reached only when no node in any source has a tokenized path equal to the one given.
        return Task.FromResult<object>(new { error = $"no config node at '{path}'" });
    }
}
