using Garneno.Core.Models;
using Garneno.Projects;

namespace Garneno.App.ViewModels;

/// <summary>
/// Minimal domain slice the window-level <see cref="SessionLoadCoordinator"/> needs from
/// <see cref="SessionState"/> to save, open, or create a project. Keeps the coordinator testable
/// without standing up the full VM graph.
/// </summary>
public sealed record SessionProjectSnapshot(
    IReadOnlyList<LogSource> Sources,
    int FindingCount,
    int ChatMessageCount)
{
    /// <summary>
    /// Any loaded source, finding or chat message counts as unsaved work, even when all of it was
    /// just opened from a saved project.
    /// </summary>
    public bool HasUnsavedWork => Sources.Count > 0 || FindingCount > 0 || ChatMessageCount > 0;
}
