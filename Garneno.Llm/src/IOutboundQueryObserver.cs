namespace Garneno.Llm;

/// <summary>
/// Client-side observer for outbound query text sent as inputs to third-party server-side tools.
///
/// Implementations MUST NOT throw and must only observe; they must not change the outbound
/// request or the chat turn's execution.
/// </summary>
public interface IOutboundQueryObserver
{
    /// <summary>
    /// Observes one outbound query the named server-side tool is using. Keep the implementation
    /// cheap and non-throwing.
    /// </summary>
    /// <param name="toolName">The server-side tool the model is calling (e.g. web_search).</param>
    /// <param name="query">The exact query text the model supplied.</param>
    void OnServerToolQuery(string toolName, string query);
}
