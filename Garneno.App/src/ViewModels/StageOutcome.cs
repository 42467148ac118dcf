namespace Garneno.App.ViewModels;

/// <summary>
/// The outcome of one stage of a session load. Drives the vertical chat
/// timeline.
/// </summary>
public enum StageOutcome
{
    Pending,
    Active,
    Complete,
    /// <summary>Explicitly NOT-APPLICABLE-to-this-file (terminal-skip),
    /// distinct from never-ran (stays <see cref="Pending"/>).</summary>
    Skipped,
    Failed,
}
