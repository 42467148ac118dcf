namespace Garneno.Workflows;

/// <summary>A named regular-expression filter the Log Explorer offers as a one-click preset.</summary>
public sealed record FilterPreset(string Id, string Label, string Pattern);
