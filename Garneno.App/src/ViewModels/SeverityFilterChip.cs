using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.ViewModels;
using Garneno.Core.Models;

namespace Garneno.App.ViewModels;

/// <summary>
/// One severity filter chip: a severity, its label, and whether it is selected.
/// </summary>
public sealed partial class SeverityFilterChip : ObservableObject
{
public SeverityFilterChip(Severity severity, string label)
{
Severity = severity;
Label = label;
// New chips start selected, so every severity is shown until the user deselects one.
IsSelected = true;
}

public Severity Severity { get; }
public string Label { get; }

[ObservableProperty]
private bool _isSelected;

public event EventHandler? SelectionChanged;

/// <summary>
/// Raised on every change of the flag, including changes made in code, not only clicks.
/// </summary>
partial void OnIsSelectedChanged(bool value)
=> SelectionChanged?.Invoke(this, EventArgs.Empty);
}
