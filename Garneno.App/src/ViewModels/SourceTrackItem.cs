using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garneno.App.ViewModels;

/// <summary>
/// One logical source (typically one extracted .bundle) shown as a checkbox on the
/// timeline. Toggling <see cref="IsVisible"/> redraws the timeline so the source's
/// bundle rows are not rendered while it is hidden.
/// </summary>
public sealed partial class SourceTrackItem : ObservableObject
{
    private readonly Action _onChanged;

    public SourceTrackItem(string displayName, string colorHex, Action onChanged)
    {
        // Rejecting null here means the change handler never needs a null check.
        ArgumentNullException.ThrowIfNull(onChanged);
        DisplayName = displayName;
        ColorHex = colorHex;
        _onChanged = onChanged;
    }

    /// <summary>The bundle's display name (its file stem, e.g. "vsphere8assessment").</summary>
    public string DisplayName { get; }

    /// <summary>Stable per-source color as "#RRGGBB", for the checkbox chip.</summary>
    public string ColorHex { get; }

    /// <summary>
    /// Sources start visible, so a newly imported bundle appears on the timeline without being
    /// checked first.
    /// </summary>
    [ObservableProperty]
    private bool _isVisible = true;

    /// <summary>
    /// The toolkit calls this only when the stored value actually changes, so setting IsVisible to
    /// its current value does not trigger a redraw.
    /// </summary>
    partial void OnIsVisibleChanged(bool value) => _onChanged();
}
