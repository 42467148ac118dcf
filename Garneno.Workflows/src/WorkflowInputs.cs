namespace Garneno.Workflows;

/// <summary>The values the user gave for a workflow's <see cref="WorkflowInputDefinition"/>s, by key.</summary>
public sealed record WorkflowInputs(IReadOnlyDictionary<string, string> Values)
{
    /// <summary>Returns the value for <paramref name="key"/>, or null when it was not given or is blank.</summary>
    public string? Get(string key) =>
        Values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}
