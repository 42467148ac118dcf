namespace Garneno.Workflows;

/// <summary>One input a workflow asks the user for.</summary>
public sealed record WorkflowInputDefinition(string Key, string Label, WorkflowInputKind Kind, bool Required);
