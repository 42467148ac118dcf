/*
 * Carries a web search failure as one error code string within an AgentEvent.
 */
namespace Garneno.Agent;

public sealed record AgentWebSearchError(string ErrorCode) : AgentEvent;
