using Avalonia.Controls;

using Garneno.App.ViewModels;

using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace Garneno.App.Views;

/// <summary>
/// The Lila-styled modal that reports the progress of a long-running
/// operation, bound to a <see cref="ViewModels.LongOperationDialogViewModel"/>,
/// with a Cancel button.
/// CanResize="False" + ShowInTaskbar="False" — it's a modal, not a workspace.
/// </summary>
public partial class LongOperationDialog : Window
{
    /// <summary>
    /// Parameterless constructor. The bindings have no source until a
    /// <see cref="Window.DataContext"/> is assigned.
    /// </summary>
    public LongOperationDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runtime constructor. Binds the dialog to <paramref name="viewModel"/>.
    /// </summary>
    public LongOperationDialog(LongOperationDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
    }
}
