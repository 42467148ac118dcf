using System.Text.Json;

namespace Garneno.Llm;

/// <summary>A client-side tool offered to the model: its name, what it does and its input JSON schema.</summary>
public sealed record ToolDefinition(string Name, string Description, JsonElement InputSchema);

/// <summary>
/// A tool the provider runs on its own side (e.g. web_search). <paramref name="AllowedDomains"/>
/// limits where it may look; <paramref name="MaxUses"/> caps the calls per turn.
/// </summary>
public sealed record ServerToolDefinition(
    string Name,
    string Type,
    int? MaxUses = null,
    IReadOnlyList<string>? AllowedDomains = null)
{
    public const string WebSearchName = "web_search";

    public static ServerToolDefinition WebSearch(int? maxUses = null, IReadOnlyList<string>? allowedDomains = null)
        => new(WebSearchName, "web_search_20250305", maxUses, allowedDomains);
}
