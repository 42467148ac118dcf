/*
 * Event data holding one read-only flag, fixed at construction, that tells handlers whether the
 * closed wizard saved.
 */
namespace Garneno.App.ViewModels;

public sealed class FirstRunWizardClosedEventArgs : EventArgs
{
    public FirstRunWizardClosedEventArgs(bool saved) => Saved = saved;
    public bool Saved { get; }
}
