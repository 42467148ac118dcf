/*
 * Carries input and output token counts as long values within an AgentEvent.
 */
namespace Garneno.Agent;

public sealed record AgentTokensDelta(long InputTokens, long OutputTokens) : AgentEvent;
