/*
 * Serves sections of the capability manifest. With no topic, it returns every topic name together
 * with all sections. With a topic, it returns the section whose topic matches ignoring case, or
 * else an error that lists the valid topics.
 */
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>Answers what the assistant and the program can do, from the capability manifest.</summary>
public sealed class GetCapabilitiesTool : IAgentTool
{
    private readonly ICapabilityManifestSource _manifest;

    public GetCapabilitiesTool(ICapabilityManifestSource manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        _manifest = manifest;
    }

    public string Name => "get_capabilities";

    public string Description =>
        "Describe what you (LILA) and Garneno can do: the tools, the log formats that load, " +
        "and the limits. Pass a topic to get one section; without it all topics are listed.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "topic": { "type": "string", "description": "One section's topic; omit to list all." }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        var sections = _manifest.Sections;
        var topic = ArtifactToolArgs.TryGetString(arguments, "topic");
        // Only an absent or non-string topic lists everything; an unknown topic gets the error
        // instead.
        if (topic is null)
        {
            return Task.FromResult<object>(new { topics = sections.Select(s => s.Topic).ToArray(), sections });
        }

        // If two topics differ only by case, the first one in manifest order is returned.
        var match = sections.FirstOrDefault(s => string.Equals(s.Topic, topic, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult<object>(match is null
            ? new { error = $"unknown topic '{topic}'", topics = sections.Select(s => s.Topic).ToArray() }
            : match);
    }
}
