namespace Garneno.Llm;

/// <summary>
/// Client-side scrubber for query text a server-side tool (e.g. web_search) sends to a third party:
/// the provider hands each outbound query through it before the observer and the transcript see it.
/// </summary>
public interface IOutboundQueryScrubber
{
    /// <summary>Returns the query with sensitive values removed; the input when nothing is found.</summary>
    string Scrub(string toolName, string query);
}
