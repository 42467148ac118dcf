/*
 * Reports a web search query, removed kind names and a blocked flag as an AgentEvent.
 */
namespace Garneno.Agent;

public sealed record AgentWebSearch(string Query, IReadOnlyList<string> RemovedKinds, bool Blocked) : AgentEvent;
