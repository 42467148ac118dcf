/*
 * Pairs a source's name and id with an IsIncluded toggle, included by default, and calls the
 * supplied callback on each change of that toggle.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garneno.App.ViewModels;

/// <summary>One source row with an include toggle.</summary>
public sealed partial class SourceFilterItem : ObservableObject
{
    public string DisplayName { get; }
    public Guid   SourceId    { get; }

    [ObservableProperty]
    private bool _isIncluded = true;

    public SourceFilterItem(string displayName, Guid sourceId, Action onChanged)
    {
        // Null is rejected up front, because the change hook invokes the callback without a null
        // check.
        ArgumentNullException.ThrowIfNull(onChanged);
        DisplayName = displayName;
        SourceId    = sourceId;
        _onChanged  = onChanged;
    }

    private readonly Action _onChanged;
    partial void OnIsIncludedChanged(bool value) => _onChanged();
}
