using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.App.Services;

namespace Garneno.App.ViewModels;

/// <summary>
/// The "Tell me more about this event" dialog: the line being explained, which provider is
/// asked, and then either the explanation or why there is none. Opens in the loading state.
/// </summary>
public sealed partial class ExplainEventDialogViewModel : ObservableObject
{
    public ExplainEventDialogViewModel(EventExplainContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var target = context.Target;
        Title = string.Create(CultureInfo.InvariantCulture,
            $"{target.SourceName} · line {target.LineNumber} · {target.LevelDisplay} · {target.TimestampDisplay}");
        LineText = target.Text;
    }

    public string Title { get; }

    public string LineText { get; }

    [ObservableProperty]
    private string _providerName = string.Empty;

    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExplanation))]
    private string _explanation = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    public bool HasExplanation => Explanation.Length > 0;

    public bool HasError => !string.IsNullOrEmpty(Error);

    public void SetExplanation(string explanation)
    {
        Explanation = explanation ?? string.Empty;
        Error = null;
        IsLoading = false;
    }

    public void SetError(string error)
    {
        Error = error;
        IsLoading = false;
    }
}
