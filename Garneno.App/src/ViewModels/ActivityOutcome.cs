namespace Garneno.App.ViewModels;

/// <summary>
/// The three user-visible outcomes every activity step reports:
/// Succeeded (terminal-ok), Retried (path taken, informational), Failed
/// (terminal-fail).
/// </summary>
public enum ActivityOutcome
{
    /// <summary>
    /// Retried is informational and not a terminal result.
    /// </summary>
    Succeeded,
    Retried,
    Failed,
}
