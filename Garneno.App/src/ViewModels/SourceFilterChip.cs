/*
 * Holds an indexed, labelled toggle that starts selected and raises SelectionChanged whenever the
 * generated IsSelected property changes value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garneno.App.ViewModels;

/// <summary>
/// A selectable source-filter chip.
/// </summary>
public sealed partial class SourceFilterChip : ObservableObject
{
    public SourceFilterChip(int index, string label)
    {
        Index = index;
        Label = label;
        // Writes the backing field rather than the property, so construction raises no
        // SelectionChanged.
        _isSelected = true;
    }

    public int Index { get; }
    public string Label { get; }

    public event EventHandler? SelectionChanged;

    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
        => SelectionChanged?.Invoke(this, EventArgs.Empty);
}
