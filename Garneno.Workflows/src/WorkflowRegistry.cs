namespace Garneno.Workflows;

/// <summary>Registry over the workflows registered in the container; a repeated id keeps its first workflow.</summary>
public sealed class WorkflowRegistry(IEnumerable<IGuidedWorkflow> workflows) : IWorkflowRegistry
{
    public IReadOnlyList<IGuidedWorkflow> All { get; } =
        workflows.DistinctBy(w => w.Id, StringComparer.Ordinal).ToList();

    public IGuidedWorkflow? Find(string id) =>
        All.FirstOrDefault(w => string.Equals(w.Id, id, StringComparison.Ordinal));
}
