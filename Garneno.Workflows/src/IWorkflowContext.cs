namespace Garneno.Workflows;

/// <summary>What the host hands a workflow while it prepares: a folder of its own to write into.</summary>
public interface IWorkflowContext
{
    /// <summary>Directory the workflow may extract or copy files into; it exists.</summary>
    string WorkingDirectory { get; }
}
