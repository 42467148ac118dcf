/*
 * Wraps a single string of agent text as one kind of AgentEvent.
 */
namespace Garneno.Agent;

public sealed record AgentText(string Text) : AgentEvent;
