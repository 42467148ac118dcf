namespace Garneno.App.ViewModels;

using Garneno.Workflows;
using System;

/// <summary>
/// Carries the workflow to launch plus an optional one-shot delegate that closes the current
/// viewer session, so the session is replaced only when the launch is committed.
/// </summary>
public sealed class WorkflowLaunchEventArgs(IGuidedWorkflow workflow, Action? deferredSessionClose = null) : EventArgs {
    private Action? _deferredSessionClose = deferredSessionClose;

    public IGuidedWorkflow Workflow { get; } = workflow;

    /// <summary>
    /// False once the replace has been committed, as well as when no close delegate was given.
    /// </summary>
    public bool HasPendingSessionReplace => _deferredSessionClose is not null;

    /// <summary>Closes the viewer session if a replace was deferred; idempotent.</summary>
    public void CommitSessionReplace() {
        // The delegate is taken and cleared before it is invoked, so repeated calls close the
        // session at most once.
        Action? commit = _deferredSessionClose;
        _deferredSessionClose = null;
        commit?.Invoke();
    }
}
