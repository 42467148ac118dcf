namespace Garneno.App.Operations;

/// <summary>Index / total wording for workspace config import progress.</summary>
public readonly record struct ConfigImportProgress(int Index, int Total, string DisplayName);
