using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Garneno.App.Commands;

/// <summary>
/// One registered, user-invocable command and the single source of
/// truth the command palette and the keybindings/shortcuts preference share
/// (<see cref="Id"/> is the key) — display label, palette grouping, search aliases,
/// invocation target, availability and gesture are declared here once, never parallel
/// tables.
/// </summary>
public sealed class GarnenoCommandEntry
{
    /// <summary>
    /// <para>Stable command id: lowerCamelCase segments joined by dots, at least two
    /// segments ("file.openFiles", "preferences.open").
    /// The id is a persistence contract: the keybindings preference file is keyed by
    /// it, so once shipped a command's id must never be renamed.</para>
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// <para>Display label the palette fuzzy-matches and the bindings file shows.</para>
    /// </summary>
    public required string Title { get; init; }

    /// <summary>Palette grouping prefix ("App", "View", … → shown as "View: Restart the app").</summary>
    public required string Category { get; init; }

    /// <summary>Optional longer explanation shown under the title in the palette.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// LATE-BOUND description — re-evaluated on EVERY palette open, for commands
    /// whose Description mirrors mutable app state. Wins over the static <see cref="Description"/> when
    /// it returns a value. Null = the static Description applies.
    /// </summary>
    public Func<string>? DescriptionResolver { get; init; }

    /// <summary>Whether Main (the global shell) or a per-open MDI child view owns this command.</summary>
    public GarnenoCommandScope Scope { get; init; }

    /// <summary>Themed Path-geometry icon key (string→Geometry converter binding, resolved late), null = no icon.</summary>
    public string? IconGlyph { get; init; }

    /// <summary>Display string for the documented keyboard gesture (e.g. "Ctrl+Shift+P", "F1"), or null.</summary>
    public string? Gesture { get; init; }

    /// <summary>
    /// True when the <see cref="Gesture"/> is handled by the system rather than by a
    /// window-scoped KeyBinding the app registers.
    /// </summary>
    public bool GestureIsSystemProvided { get; init; }

    /// <summary>
    /// <para>Late-bound command target, resolved fresh on every palette open — the REAL
    /// <see cref="ICommand"/> the entry's button/live path invokes, so the palette
    /// dispatch, the availability gate and any future binding all share ONE
    /// command path. Bind it to the host's CURRENT objects (e.g. the App's active
    /// MainViewModel), never captured-at-registration references.</para>
    /// </summary>
    public Func<ICommand?>? CommandResolver { get; init; }

    /// <summary>CanExecute parameter passed to the resolved command; null = none.</summary>
    public object? CommandParameter { get; init; }

    /// <summary>
    /// Optional explicit availability gate; when set it alone decides the enabled state hosts expose
    /// (palette dim + execute refusal). Null = availability comes from the resolved
    /// command's own <c>CanExecute</c> (false when there is no command). Use
    /// when the gate differs from the command's CanExecute (e.g. "an active book exists").
    /// </summary>
    public Func<bool>? GatingPredicate { get; init; }

    /// <summary>
    /// Human-readable reason (plain English, no jargon) why the command is
    /// unavailable, shown as a note + tooltip when the entry is greyed.
    /// </summary>
    public string? DisabledReason { get; init; }

    /// <summary>Additional display gestures for the command; empty = none.</summary>
    public IReadOnlyList<string> AlternateGestures { get; init; } = [];

    /// <summary>
    /// PALETTE-ONLY discoverability aliases — searched/scored as part of the
    /// row's match corpus. Empty = matches on Title/Category/Description only.
    /// </summary>
    public IReadOnlyList<string> SearchAliases { get; init; } = [];

    /// <summary>Resolves the label to show/match: the late-bound resolver wins, else the static Description.</summary>
    public string? ResolveDescription() => DescriptionResolver?.Invoke() ?? Description;

    /// <summary>Resolves the live invocation target (null when the entry declares none).</summary>
    public ICommand? ResolveCommand() => CommandResolver?.Invoke();

    /// <summary>
    /// Whether the entry can run RIGHT NOW: <see cref="GatingPredicate"/> when set, else the
    /// resolved command's CanExecute (null or missing command ⇒ unavailable).
    /// </summary>
    public bool IsAvailable()
    {
        // An explicit gate overrides CanExecute entirely, even when the resolved command would
        // refuse; without a gate, a null resolver or null command means unavailable.
        if (GatingPredicate is not { } gate) return ResolveCommand() is { } cmd && cmd.CanExecute(CommandParameter);
        return gate();
    }

    public GarnenoCommandEntry()
    {
    }
}
