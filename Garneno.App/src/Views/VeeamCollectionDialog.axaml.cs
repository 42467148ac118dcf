/*
 * Code-behind for an Avalonia dialog that binds to its view model, closes when the view model
 * asks, and lets the user pick one folder of already-collected Veeam logs. The view-model
 * constructor sets the DataContext, the close handler and a work session. The folder button
 * handler then passes the chosen folder's local path to the view model and logs picker failures
 * through a source-generated logger method.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garneno.App.ViewModels;
using Garneno.WindowsDump;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Views;


/// <summary>
/// Interaction logic for VeeamCollectionDialog.xaml
/// </summary>
public partial class VeeamCollectionDialog : Window
{
    /// <summary>
    /// The ViewModel for this dialog.
    /// </summary>
    private readonly VeeamCollectionDialogViewModel _viewModel;

    /// <summary>
    /// Resolved from Program.Services when that container exists; otherwise it stays null and
    /// picker failures go unlogged.
    /// </summary>
    private readonly ILogger<VeeamCollectionDialog>? _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="VeeamCollectionDialog"/> class.
    /// Required for XAML designer.
    /// </summary>
    public VeeamCollectionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VeeamCollectionDialog"/> class.
    /// </summary>
    /// <param name="viewModel">The view model.</param>
    public VeeamCollectionDialog(VeeamCollectionDialogViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        _logger = Program.Services?.GetService(typeof(ILogger<VeeamCollectionDialog>)) as ILogger<VeeamCollectionDialog>;
        DataContext = viewModel;

        viewModel.CloseRequested += (_, _) => Close();
        viewModel.WorkSession = new Common.DialogWorkSession(this);
    }

    private async void OnPickFolderClick(object? sender, RoutedEventArgs e)
    {
        // The parameterless constructor leaves the view model unset, so the click is ignored in
        // that case.
        if (_viewModel is null)
            return;

        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider is null)
            return;

        IReadOnlyList<IStorageFolder> folders;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the captured UI context, so the view
            // model is updated on the same context as the click.
            folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select the folder containing already-collected Veeam logs",
                AllowMultiple = false,
            }).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            if (_logger is not null)
                LogFolderPickerFailed(_logger, ex);
            return;
        }

        // Cancelling the picker gives an empty list, which leaves the current selection unchanged.
        if (folders.Count == 0)
            return;

        // AllowMultiple is false, so only the first entry can be present.
        _viewModel.SelectOfflineFolder(folders[0].Path.LocalPath);
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Error, Message = "Failed to open the Veeam offline folder picker")]
    private static partial void LogFolderPickerFailed(ILogger logger, Exception ex);
}
