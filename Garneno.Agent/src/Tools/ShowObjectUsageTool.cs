/*
 * Looks up a config object by exact, case-sensitive name across the loaded firewall config sources
 * and returns where it is defined and what refers to it. Definitions carry the source's display
 * name, the object kind and a tokenized path. References are counted in full but only the first
 * 100 are listed, each with a tokenized citation and its container as the role. The returned name
 * is tokenized through the first source's accessor.
 */
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>
/// Shows where a named config object (address, group, service, zone, profile group) is defined
/// and every place that references it, across the loaded firewall configs.
/// </summary>
public sealed class ShowObjectUsageTool : IAgentTool
{
    /// <summary>
    /// This caps only the list: referenceCount still reports the full total, so 250 references give
    /// referenceCount 250 and 100 listed entries.
    /// </summary>
    private const int MaxReferences = 100;

    public string Name => "show_object_usage";

    public string Description =>
        "Show where a named object of the loaded PAN-OS configs (address, address-group, " +
        "service, service-group, zone, profile-group) is defined and which rules or groups " +
        "reference it. An object with definitions and no references is unused.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "name": { "type": "string", "description": "The object's name as the config writes it." }
          },
          "required": ["name"],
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

        var name = ArtifactToolArgs.TryGetString(arguments, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            return Task.FromResult<object>(new { error = "name is required" });
        }

        // Ordinal comparison treats "Web" and "web" as different objects; SourceIndex indexes the
        // same sources list used for the display name and the accessor.
        var definitions = ConfigChatTooling.EnumerateObjectDefinitions(sources)
            .Where(d => string.Equals(d.Name, name, StringComparison.Ordinal))
            .Select(d => new
            {
                source = sources[d.SourceIndex].SourceDisplayName,
                kind = d.Kind,
                path = ConfigChatTooling.TokenizePath(sources[d.SourceIndex].Accessor, d.Path, cancellationToken),
            })
            .ToArray();
        var references = ConfigChatTooling.FindReferences(sources, name);
        return Task.FromResult<object>(new
        {
            name = ConfigChatTooling.TokenizeMember(sources[0].Accessor, name, cancellationToken),
            definitions,
            referenceCount = references.Count,
            references = references.Take(MaxReferences).Select(r => new
            {
                source = sources[r.SourceIndex].SourceDisplayName,
                at = ConfigChatTooling.TokenizePath(sources[r.SourceIndex].Accessor, r.Citation, cancellationToken),
                role = r.Container,
            }).ToArray(),
        });
    }
}
