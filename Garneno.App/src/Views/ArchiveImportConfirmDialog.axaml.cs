/*
 * Window that asks to confirm an archive import, and closes itself whenever its view model raises
 * CloseRequested.
 */
using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

public partial class ArchiveImportConfirmDialog : Window
{
	/// <summary>
	/// Builds the window with no view model, so DataContext stays unset and nothing else can close
	/// it.
	/// </summary>
	public ArchiveImportConfirmDialog()
	{
		InitializeComponent();
	}

	public ArchiveImportConfirmDialog(ArchiveImportConfirmDialogViewModel viewModel)
	{
		ArgumentNullException.ThrowIfNull(viewModel);

		InitializeComponent();
		DataContext = viewModel;
		// Sender and arguments are ignored, so any raise of CloseRequested closes this window.
		viewModel.CloseRequested += (_, _) => Close();
	}
}
