/*
 * Holds the text and outcome of a two-button confirmation prompt: Confirm or Cancel records the
 * choice in Result, then raises CloseRequested so window code can close the modal and read it.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garneno.App.ViewModels;

/// <summary>
/// Small confirmation view-model for dense provider-flow prompts. Callers
/// supply button copy and content; window code owns modal presentation.
/// </summary>
public sealed partial class ProviderFlowConfirmDialogViewModel : ObservableObject
{
    public ProviderFlowConfirmDialogViewModel(
        string title,
        string question,
        string bodyText,
        string primaryLabel)
    {
        Title = title;
        Headline = question;
        BodyText = bodyText;
        ConfirmButtonText = primaryLabel;
    }

    public string Title { get; }
    public string Headline { get; }
    public string BodyText { get; }
    public string ConfirmButtonText { get; }
    /// <summary>
    /// Stays null until a command runs, so a window closed any other way reads null rather than
    /// false.
    /// </summary>
    public bool? Result { get; private set; }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Confirm()
    {
        Result = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
