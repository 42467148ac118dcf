using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garneno.App.ViewModels;

/// <summary>
/// Confirmation prompt shown when the chosen exhaustive-pass model has no price in the model
/// catalog, so the configured cost ceiling cannot be enforced; the human must confirm before
/// the sweep runs without a spend limit.
/// </summary>
public sealed partial class ExhaustiveNoCeilingConfirmDialogViewModel : ObservableObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExhaustiveNoCeilingConfirmDialogViewModel"/> class.
    /// </summary>
    /// <param name="modelId">The unpriced model id to name in the prompt's body text.</param>
    public ExhaustiveNoCeilingConfirmDialogViewModel(string modelId)
    {
        Title = "Run without a cost ceiling?";
        // Shows the id exactly as passed, with no trimming or lookup.
        Headline = modelId;
        // The body tells the human the sweep has no spend limit, so a true Result here stands for
        // consent to that.
        BodyText = $"'{modelId}' has no price in the model catalog, and the catalog contains no priced entries at all to derive a conservative upper bound from — so the configured cost ceiling for this sweep cannot be enforced. If you continue, the sweep will run with NO spend limit and stop only on full coverage, diminishing returns, or Stop.";
        ConfirmButtonText = "Run without ceiling";
    }

    /// <summary>
    /// Gets the dialog's title text.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// Gets the dialog's bold headline text — the unpriced model id itself.
    /// </summary>
    public string Headline { get; }

    /// <summary>
    /// Gets the dialog's body-message text.
    /// </summary>
    public string BodyText { get; }

    /// <summary>
    /// Gets the confirm button's label text.
    /// </summary>
    public string ConfirmButtonText { get; }

    /// <summary>
    /// Gets the dialog outcome: <c>true</c> for confirm, <c>false</c> for cancel, <c>null</c>
    /// until a button is pressed.
    /// </summary>
    public bool? Result { get; private set; }

    /// <summary>
    /// Raised when the dialog should close.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Gets the <c>Result == true</c> command — fires <see cref="CloseRequested"/>.
    /// </summary>
    [RelayCommand]
    private void Confirm()
    {
        // Only this command sets true. It is set before raising CloseRequested so a handler
        // closing the window reads the confirmation.
        Result = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Gets the <c>Result == false</c> command — fires <see cref="CloseRequested"/>.
    /// <see cref="Result"/> stays <c>null</c> until a button sets it, so closing the window
    /// any other way is also not a confirmation.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // An explicit false marks a pressed Cancel. A window closed without either button leaves
        // Result null instead.
        Result = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
