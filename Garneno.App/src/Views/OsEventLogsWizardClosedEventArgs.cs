using System;

namespace Garneno.App.Views;

/// <summary>
/// Event payload for <see cref="OsEventLogsWarehouseTab.WizardClosed"/>.
/// <see cref="Completed"/> is true when the user finished the wizard;
/// false when the user cancelled.
/// </summary>
public sealed class OsEventLogsWizardClosedEventArgs : EventArgs
{
    /// <summary>
    /// Completed is fixed at construction; handlers can read it but never change it.
    /// </summary>
    public OsEventLogsWizardClosedEventArgs(bool completed) => Completed = completed;
    public bool Completed { get; }
}
