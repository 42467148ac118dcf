using CommunityToolkit.Mvvm.ComponentModel;

namespace Garneno.App.ViewModels;

/// <summary>One row of the "+ Add custom header" list.</summary>
public sealed partial class CustomHeaderRow : ObservableObject
{
    /// <summary>
    /// The source generator turns these fields into Name, Value and IsSensitive properties that
    /// raise PropertyChanged, so edits in the row update bound views.
    /// </summary>
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _value = string.Empty;
    [ObservableProperty] private bool _isSensitive;
}
