namespace Garneno.Workflows;

/// <summary>The guided workflows the program offers, in registration order.</summary>
public interface IWorkflowRegistry
{
    IReadOnlyList<IGuidedWorkflow> All { get; }

    /// <summary>Returns the workflow with this id, or null.</summary>
    IGuidedWorkflow? Find(string id);
}
