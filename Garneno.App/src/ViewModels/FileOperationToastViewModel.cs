using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garneno.App.ViewModels;

/// <summary>
/// The main window's toast for a finished file operation (project saved, report exported). A new
/// message replaces the one showing; the toast stays until it is dismissed.
/// </summary>
public sealed partial class FileOperationToastViewModel : ObservableObject
{
    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private bool _isVisible;

    public void ShowSuccess(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        Message = message;
        IsVisible = true;
    }

    [RelayCommand]
    private void Dismiss()
    {
        IsVisible = false;
        Message = string.Empty;
    }
}
