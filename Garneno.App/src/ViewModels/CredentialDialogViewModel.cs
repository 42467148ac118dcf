using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Workflows.Veeam;

namespace Garneno.App.ViewModels;

/// <summary>
/// View-model for the secure credential dialog. It collects a username and password and produces a
/// <see cref="VeeamCredential"/> when confirmed.
/// </summary>
public sealed partial class CredentialDialogViewModel : ObservableObject
{
    /// <summary>
    /// Each edit re-evaluates CanConfirm, so the OK button enables and disables as the user types.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string _username;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string _password;

    public CredentialDialogViewModel(string hostname)
    {
        Hostname = hostname;
        _username = string.Empty;
        _password = string.Empty;
    }

    /// <summary>Raised when the dialog should close (after OK or Cancel).</summary>
    public event EventHandler? CloseRequested;

    public string Hostname { get; }

    /// <summary>
    /// Stays null after Cancel. Only Confirm assigns it.
    /// </summary>
    public VeeamCredential? Result { get; private set; }

    /// <summary>
    /// The username needs one non-whitespace character. The password only needs to be non-empty, so
    /// an all-space password is accepted.
    /// </summary>
    private bool CanConfirm =>
        !string.IsNullOrWhiteSpace(Username) && Password.Length > 0;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Only the username is trimmed. The password is passed exactly as typed.
        Result = new VeeamCredential(Username.Trim(), Password);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
