namespace Garneno.Workflows;

/// <summary>What a workflow prepared: the files to load, the presets to offer and notes for the user.</summary>
public sealed record WorkflowPreparationResult(
    IReadOnlyList<string> SourcePaths,
    IReadOnlyList<FilterPreset> FilterPresets,
    string? FirstPassPromptResourceName,
    IReadOnlyList<string> Notes);
