using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;

namespace Garneno.App.ViewModels;

/// <summary>
/// Backs the long-operation dialog — the modal shown while a long workflow
/// runs. Mirrors <see cref="Garneno.App.Services.LongOperationProgressView"/>,
/// refreshed by it through <see cref="Apply"/>, and surfaces the user's cancel
/// decision through <see cref="CancelRequested"/>.
/// </summary>
public sealed partial class LongOperationDialogViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public LongOperationDialogViewModel(string title, string subjectName)
    {
        _title = title;
        _subjectName = subjectName;
        _stageLine = string.Empty;
        _currentItem = string.Empty;
        _byteCounter = string.Empty;
        _timeLine = string.Empty;
    }

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _subjectName;

    /// <summary>0–100, ready to bind straight to a determinate progress bar.</summary>
    [ObservableProperty] private double _percent;

    [ObservableProperty]
    private string _stageLine;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCurrentItem))]
    private string _currentItem;

    /// <summary>
    /// Empty and null both count as absent, letting the dialog collapse the row rather than show a
    /// blank line.
    /// </summary>
    public bool HasCurrentItem => !string.IsNullOrEmpty(CurrentItem);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasByteCounter))]
    private string _byteCounter;

    public bool HasByteCounter => !string.IsNullOrEmpty(ByteCounter);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTimeLine))]
    private string _timeLine;

    public bool HasTimeLine => !string.IsNullOrEmpty(TimeLine);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CancelButtonText))]
    private bool _isCancelling;

    public string CancelButtonText => IsCancelling ? "Cancelling…" : "Cancel";

    /// <summary>Raised once when the user asks to cancel.</summary>
    public event System.EventHandler? CancelRequested;

    /// <summary>
    /// Copies every field on each call, so an empty string from the view hides its line again
    /// through the matching Has* property.
    /// </summary>
    public void Apply(LongOperationProgressView view)
    {
        System.ArgumentNullException.ThrowIfNull(view);
        Percent = view.Percent;
        StageLine = view.StageLine;
        CurrentItem = view.CurrentItem;
        ByteCounter = view.ByteCounter;
        TimeLine = view.TimeLine;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Guards the one-shot contract: repeated clicks after the first do nothing, so
        // CancelRequested fires at most once per dialog instance.
        if (IsCancelling)
        {
            return;
        }

        // Set before raising the event so the button text already reads "Cancelling…" and a
        // re-entrant click from a handler returns early.
        IsCancelling = true;
        CancelRequested?.Invoke(this, System.EventArgs.Empty);
    }
}
