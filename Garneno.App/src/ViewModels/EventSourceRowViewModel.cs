using System;
using Garneno.Core.EventLogs;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garneno.App.ViewModels;

/// <summary>
/// A row in the event-log source picker: wraps an <see cref="EventSourceDescriptor"/> and adds
/// UI-only derived display state (display label, inaccessibility styling, an optional
/// estimated-record-count badge) plus an editable checkbox bound to the dialog's selection.
/// </summary>
public sealed partial class EventSourceRowViewModel : ObservableObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EventSourceRowViewModel"/> class.
    /// </summary>
    /// <param name="descriptor">The underlying source descriptor this row wraps.</param>
    public EventSourceRowViewModel(EventSourceDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        // Assigned before anything reads CanSelect. The initial selection below writes the backing
        // field directly, so the change hook and notifications do not run during construction.
        Descriptor = descriptor;

        // Default-check sources the user can actually read.
        _isSelected = descriptor.Access == AccessState.Accessible;
    }

    /// <summary>
    /// Gets the underlying source descriptor this row wraps.
    /// </summary>
    public EventSourceDescriptor Descriptor { get; }

    /// <summary>
    /// Gets the friendly label shown for this row.
    /// </summary>
    public string DisplayName => Descriptor.DisplayName;

    /// <summary>
    /// Gets a value indicating whether this row can be selected — only fully accessible
    /// sources (<see cref="AccessState.Accessible"/>) can be harvested.
    /// </summary>
    public bool CanSelect => Descriptor.Access == AccessState.Accessible;

    /// <summary>
    /// Gets the opacity the row should render at: full for selectable rows, dimmed for
    /// inaccessible ones.
    /// </summary>
    public double RowOpacity => CanSelect ? 1.0 : 0.5;

    /// <summary>
    /// Gets a value indicating whether reading this source needs elevation.
    /// </summary>
    public bool RequiresElevation => Descriptor.RequiresElevation;

    /// <summary>
    /// Gets a short human-readable label for <see cref="EventSourceDescriptor.Kind"/>.
    /// </summary>
    public string KindLabel => Descriptor.Kind switch
    {
        EventSourceKind.OsChannel => "OS channel",
        EventSourceKind.AppLog => "App log",
        EventSourceKind.ExportedFile => "Exported file",
        _ => "Source",
    };

    /// <summary>
    /// Gets the local file path for an <see cref="EventSourceKind.ExportedFile"/> row, or
    /// <see cref="string.Empty"/> for any other kind.
    /// </summary>
    public string ExportedFilePath => Descriptor.Kind == EventSourceKind.ExportedFile ? Descriptor.Id : string.Empty;

    /// <summary>
    /// Gets a short explanation for why this row is inaccessible, or <see cref="string.Empty"/>
    /// for an accessible row. Falls back to a name for the <see cref="AccessState"/> enum when
    /// the provider did not attach a more specific reason.
    /// </summary>
    public string AccessReason =>
        CanSelect
            ? string.Empty
            : Descriptor.AccessReason ?? Descriptor.Access switch
            {
                AccessState.NoPermission => "Access denied",
                AccessState.NotPresent => "Not present on this machine",
                _ => string.Empty,
            };

    /// <summary>
    /// Gets a value indicating whether <see cref="AccessReason"/> has anything to show.
    /// </summary>
    public bool HasAccessReason => !CanSelect;

    /// <summary>
    /// Gets a formatted estimated-record-count string (e.g. <c>~12,345 records</c>) for the
    /// list's secondary detail line, or <see cref="string.Empty"/> when no non-negative count
    /// is known.
    /// </summary>
    public string ApproxRecordDisplay
    {
        get
        {
            // A negative count is treated the same as no count. HasApproxRecordDisplay applies the
            // same test, and the two must stay in step or the badge shows while empty.
            if (Descriptor.ApproxRecordCount is not { } count || count < 0)
            {
                return string.Empty;
            }

            // Example: 12345 gives "~12,345 records". InvariantCulture keeps comma grouping
            // whatever the user's locale.
            return $"~{count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} records";
        }
    }

    /// <summary>
    /// Gets a value indicating whether <see cref="ApproxRecordDisplay"/> has anything to show.
    /// </summary>
    public bool HasApproxRecordDisplay =>
        Descriptor.ApproxRecordCount is { } count && count >= 0;

    /// <summary>
    /// Gets or sets a value indicating whether this source is checked for this round's harvest.
    /// Forced false whenever the row is inaccessible (see <see cref="OnIsSelectedChanged"/>).
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Change hook for <c>IsSelected</c>: puts an inaccessible row back to unselected, so a row
    /// that cannot be harvested is never checked regardless of which path flipped the flag.
    /// </summary>
    /// <param name="value">The new <see cref="IsSelected"/> value.</param>
    partial void OnIsSelectedChanged(bool value)
    {
        // The value check ends the recursion. The nested set re-enters this hook with false, which
        // does nothing, so an attempted check on an inaccessible row costs one extra round and
        // then settles unchecked.
        if (value && !CanSelect)
        {
            IsSelected = false;
        }
    }
}
