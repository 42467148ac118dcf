namespace Garneno.Agent;

/// <summary>
/// Record of a tool invocation for rendering in the chat panel's expandable call block.
/// </summary>
public sealed record ToolCallEntry(string ToolName, string InputJson, string ResultJson);
