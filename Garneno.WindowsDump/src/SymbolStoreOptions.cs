namespace Garneno.WindowsDump;

/// <summary>
/// How the temporary symbol store of one analysis is set up: a non-blank override replaces the
/// temp cache's symbol path, and the cache folder is deleted on dispose when CleanOnExit is set.
/// </summary>
public sealed record SymbolStoreOptions(bool CleanOnExit = true, string? SymbolPathOverride = null)
{
    public static SymbolStoreOptions Default { get; } = new();
}
