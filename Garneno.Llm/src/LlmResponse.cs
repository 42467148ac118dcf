using System.Text.Json;

namespace Garneno.Llm;

/// <summary>A whole completion: its text, why it stopped, the tokens it used and what it called.</summary>
public sealed record LlmResponse(
    string Content,
    string? StopReason,
    TokenUsage Usage,
    IReadOnlyList<ToolCall>? ToolCalls = null,
    IReadOnlyList<WebSearchCitation>? Citations = null,
    string? ModelId = null);

/// <summary>Tokens one call used. <see cref="CachedInputTokens"/> were read from the prompt cache,
/// <see cref="CacheCreationInputTokens"/> written to it.</summary>
public sealed record TokenUsage(
    int InputTokens,
    int OutputTokens,
    int CachedInputTokens = 0,
    int CacheCreationInputTokens = 0)
{
    public static TokenUsage Zero { get; } = new(0, 0);

    public TokenUsage Add(TokenUsage other) => new(
        InputTokens + other.InputTokens,
        OutputTokens + other.OutputTokens,
        CachedInputTokens + other.CachedInputTokens,
        CacheCreationInputTokens + other.CacheCreationInputTokens);
}

/// <summary>A client-side tool call the model made.</summary>
public sealed record ToolCall(string Id, string Name, JsonElement Input);

/// <summary>A source a server-side web search cited.</summary>
public sealed record WebSearchCitation(string Url, string Title, string? CitedText = null);
