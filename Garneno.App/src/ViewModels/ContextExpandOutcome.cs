namespace Garneno.App.ViewModels;

/// <summary>
/// The user-visible outcomes of a Filtered-mode context expand/narrow
/// request. A pure presentation-layer type.
/// </summary>
public enum ContextExpandOutcome
{
    /// <summary>Context was actually widened.</summary>
    Widened,

    /// <summary>Context was actually narrowed.</summary>
    Narrowed,

    /// <summary>Expand requested but already at the UI ceiling — nothing to
    /// do (not a failure: there is just no further room).</summary>
    AtCeiling,

    /// <summary>Narrow requested but already at the floor — same reasoning
    /// as <see cref="AtCeiling"/>.</summary>
    AtFloor,

    /// <summary>At the file's own bounds already.</summary>
    AtFileBounds,

    /// <summary>No hit is selected, so there is nothing to expand/narrow
    /// relative to.</summary>
    NoMatchSelected,
}
