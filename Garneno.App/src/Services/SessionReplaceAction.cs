namespace Garneno.App.Services;

/// <summary>What the confirmation covers — each action has its own copy, one boundary for all.</summary>
public enum SessionReplaceAction
{
    /// <summary>Replace the active session with a project loaded from disk.</summary>
    OpenProject,
    /// <summary>Replace it with a fresh workflow's session.</summary>
    StartWorkflow,
    /// <summary>Shut it down: verbs off, sources detached ahead of the close, file kept.</summary>
    CloseSession,
    /// <summary>Reload the session's one source with a cleaner timestamp reading.</summary>
    ReinterpretTimestamps
}
