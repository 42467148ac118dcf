using System.Text.Json;

namespace Garneno.Agent;

/// <summary>
/// A tool the agent loop can call.
/// </summary>
public interface IAgentTool
{
    /// <summary>Stable snake_case identifier the model uses to call the tool.</summary>
    string Name { get; }

    /// <summary>Human description shown to the model in the tool catalogue.</summary>
    string Description { get; }

    /// <summary>JSON Schema document describing the tool's <c>arguments</c>.</summary>
    string ArgumentsSchema { get; }

    /// <summary>
    /// <c>false</c> when one or more schema properties are optional and so
    /// cannot appear in the strict-mode <c>required</c> array; such tools
    /// advertise without native strict enforcement. Post-decode shape
    /// validation still applies.
    /// </summary>
    bool StrictCapable => true;

    /// <summary>Invoke the tool with parsed JSON <c>arguments</c>; returns a JSON-serialisable result.</summary>
    Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default);
}
