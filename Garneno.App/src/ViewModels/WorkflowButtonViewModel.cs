using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Garneno.Workflows;

namespace Garneno.App.ViewModels;

/// <summary>
/// Per-card view-model for one guided workflow button. The panel
/// renders one <see cref="ICommand"/>-backed entry per
/// <see cref="IGuidedWorkflow"/>, in the order the host caller
/// built them.
/// </summary>
/// <remarks>
/// <para>
/// The view-model is intentionally a thin label-and-command shell.
/// The launch delegate supplied by the host handles all state
/// mutation when the workflow is started.
/// </para>
/// <para>
/// The label is supplied by
/// <see cref="IGuidedWorkflow.DisplayName"/>; the optional glyph
/// key (<see cref="IGuidedWorkflow.IconKey"/>) is a textual hint
/// that the UI maps to a vector path at render time.
/// </para>
/// </remarks>
public sealed class WorkflowButtonViewModel
{
    /// <summary>
    /// Typed as RelayCommand rather than ICommand so NotifyCanLaunchChanged can reach
    /// NotifyCanExecuteChanged.
    /// </summary>
    private readonly RelayCommand _startCommand;

    /// <summary>
    /// Display label rendered inside the button face — derived
    /// from <see cref="IGuidedWorkflow.DisplayName"/> at construction.
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// Pre-escaped menu-header text: <see cref="DisplayName"/> with
    /// each underscore doubled, so menu items render it as a literal
    /// underscore instead of an access-key prefix.
    /// </summary>
    public string MenuHeader { get; }

    /// <summary>
    /// Recommended-application copy from
    /// <see cref="IGuidedWorkflow.Description"/> —
    /// rendered as the secondary line under
    /// <see cref="DisplayName"/>.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Identifier the UI projects into the leading inline glyph
    /// path, taken from <see cref="IGuidedWorkflow.IconKey"/>.
    /// </summary>
    public string IconKey { get; }

    /// <summary>
    /// Command the button binds. Executing it invokes the launch
    /// delegate with the workflow; <c>CanExecute</c> follows the
    /// optional launch predicate and is <c>true</c> when none was
    /// supplied.
    /// </summary>
    public ICommand StartCommand => _startCommand;

    /// <summary>
    /// Stable identifier for UI automation: <see cref="IGuidedWorkflow.Id"/>
    /// with a "workflow.start." prefix.
    /// </summary>
    public string AutomationId { get; }

    /// <summary>
    /// Internal, so only code in this assembly can construct buttons.
    /// </summary>
    internal WorkflowButtonViewModel(
        IGuidedWorkflow workflow,
        Action<IGuidedWorkflow> launch,
        Func<bool>? canLaunch = null)
    {
        // Both checks run before any member of workflow is read or the command is built, so a null
        // argument throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(launch);

        DisplayName = workflow.DisplayName;
        // Ordinal replace doubles every underscore, e.g. "Parse_Errors" becomes "Parse__Errors",
        // so the menu shows a literal underscore.
        MenuHeader = workflow.DisplayName.Replace("_", "__", StringComparison.Ordinal);
        Description = workflow.Description;
        IconKey = workflow.IconKey;
        // The lambda captures workflow, so every execution passes the same instance. Without a
        // predicate CanExecute is always true. With one, bindings only re-query it after
        // NotifyCanLaunchChanged.
        _startCommand = new RelayCommand(
            execute: () => launch(workflow),
            canExecute: canLaunch ?? (() => true));
        // For example, Id "disk-full" gives "workflow.start.disk-full".
        AutomationId = "workflow.start." + workflow.Id;
    }

    /// <summary>
    /// Push a CanExecute invalidation through the underlying
    /// command when the launch state may have shifted.
    /// </summary>
    public void NotifyCanLaunchChanged() => _startCommand.NotifyCanExecuteChanged();
}
