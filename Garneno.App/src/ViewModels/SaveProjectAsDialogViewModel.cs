/*
 * Backs a save-as dialog whose one option is whether to embed logs. Confirmed stays false unless
 * Confirm runs before Closed fires.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garneno.App.ViewModels;

public sealed partial class SaveProjectAsDialogViewModel : ObservableObject
{
    [ObservableProperty] private bool _embedLogs;

    public bool Confirmed { get; private set; }

    public event EventHandler? Closed;

    [RelayCommand]
    private void Confirm()
    {
        Confirmed = true;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Confirmed stays false here.
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
