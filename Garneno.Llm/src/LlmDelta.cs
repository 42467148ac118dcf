using System.Runtime.CompilerServices;

namespace Garneno.Llm;

/// <summary>
/// One piece of a streamed completion. Each delta carries one kind of content: reply text,
/// thinking text, a tool call the model made (and, with <see cref="ToolResult"/> set, its result),
/// a server-side tool query, citations, or — on the last delta — the usage and stop reason.
/// </summary>
public sealed record LlmDelta(
    string? Text = null,
    string? Thinking = null,
    ToolCall? ToolCall = null,
    string? ToolResult = null,
    string? ServerToolQuery = null,
    IReadOnlyList<WebSearchCitation>? Citations = null,
    TokenUsage? Usage = null,
    string? StopReason = null,
    string? ModelId = null)
{
    /// <summary>True on the closing delta, which carries the usage and stop reason.</summary>
    public bool IsFinal => StopReason is not null;

    /// <summary>The closing delta of a whole response.</summary>
    public static LlmDelta Final(LlmResponse response) =>
        new(Citations: response.Citations, Usage: response.Usage, StopReason: response.StopReason ?? "end_turn",
            ModelId: response.ModelId);

    /// <summary>Streams a whole completion: its text as one delta, then the closing delta.</summary>
    public static async IAsyncEnumerable<LlmDelta> FromResponseAsync(
        Func<CancellationToken, Task<LlmResponse>> call,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(call);
        var response = await call(cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(response.Content))
        {
            yield return new LlmDelta(Text: response.Content);
        }
        yield return Final(response);
    }
}
