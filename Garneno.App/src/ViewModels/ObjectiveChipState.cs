namespace Garneno.App.ViewModels;

/// <summary>
/// Drives the state split on each Objective chip: <see cref="Unset"/>
/// (never touched), <see cref="PendingOnly"/> (added to the input area only,
/// not yet applied), <see cref="Applied"/>, <see cref="AppliedEdited"/>
/// (human changed text after the last apply), and
/// <see cref="AppliedSkipped"/> (Skip applies EMPTY).
/// </summary>
public enum ObjectiveChipState
{
    /// <summary>
    /// AppliedSkipped applies an empty objective, which is not the same as Unset.
    /// </summary>
    Unset,
    PendingOnly,
    Applied,
    AppliedEdited,
    AppliedSkipped,
}
