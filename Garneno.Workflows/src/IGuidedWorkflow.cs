namespace Garneno.Workflows;

/// <summary>
/// A guided workflow the "Start Guided Workflow" buttons launch: it names the inputs it needs,
/// the signatures and filter presets of its domain, and prepares the sources to load.
/// </summary>
public interface IGuidedWorkflow
{
    string Id { get; }
    string DisplayName { get; }
    string IconKey { get; }
    string Description { get; }

    /// <summary>Resource name of the first-pass prompt that replaces the standard one, if any.</summary>
    string? SpecializedFirstPassPromptResourceName { get; }

    IReadOnlyList<WorkflowInputDefinition> RequiredInputs { get; }
    IReadOnlyList<KnownSignature> DomainSignatures { get; }
    IReadOnlyList<FilterPreset> FilterPresets { get; }

    /// <summary>Turns the user's inputs into the sources and presets of a session.</summary>
    Task<WorkflowPreparationResult> PrepareAsync(WorkflowInputs inputs, IWorkflowContext context, CancellationToken ct);
}
