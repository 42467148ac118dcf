namespace Garneno.App.ViewModels;

/// <summary>
/// Which kind of row a <see cref="FlatHitRow"/> is in the grouped
/// Search results list. <see cref="FileHeader"/> starts each file's group.
/// </summary>
public enum FlatHitRowKind
{
    /// <summary>Section header for one file's group — never a result row
    /// itself.</summary>
    FileHeader,

    /// <summary>One real, indexed, persisted hit.</summary>
    Hit,

    /// <summary>A file in this search's own scope that could not be read/
    /// indexed at all — explicit failure, never "0 matches".</summary>
    Failure,

    /// <summary>A file in this search's own scope that was never searched.</summary>
    NotSearched,
}
