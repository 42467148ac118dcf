/*
 * Groups a read-only list of ToolCallEntry items into a single AgentEvent.
 */
namespace Garneno.Agent;

public sealed record AgentToolSection(IReadOnlyList<ToolCallEntry> Calls) : AgentEvent;
