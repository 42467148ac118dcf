/*
 * Lets the user pick a Windows dump file and hands it to the view model supplied to the
 * constructor. Opening the window starts the view model's async initialization. The Browse handler
 * shows a single-file picker and passes the chosen path to AddBrowsedDumpAsync. The view model's
 * CloseRequested event closes the window, and closing detaches that handler and cancels the
 * analyze command. Failures are logged when a logger was resolved and are otherwise swallowed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Garneno.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Views;

public partial class DumpAnalysisDialog : Window
{
    /// <summary>
    /// The dump patterns come first, and the all-files entry still lets a dump with another
    /// extension be chosen.
    /// </summary>
    private static readonly FilePickerFileType[] DumpFileTypes =
    [
        new("Windows dump files")
        {
            Patterns = ["*.dmp", "*.mdmp", "*.hdmp"],
        },
        FilePickerFileTypes.All,
    ];

    private readonly DumpAnalysisDialogViewModel? _viewModel;
    private readonly ILogger<DumpAnalysisDialog>? _logger;

    /// <summary>
    /// With this constructor the view model and logger stay null, so OnOpened and OnBrowseClick
    /// return at once.
    /// </summary>
    public DumpAnalysisDialog()
    {
        InitializeComponent();
    }

    public DumpAnalysisDialog(DumpAnalysisDialogViewModel viewModel)
        : this()
    {
        _viewModel = viewModel;
        // The logger may be null if Program.Services is unset or lacks the registration, so each
        // log call is guarded.
        _logger = Program.Services?.GetService(typeof(ILogger<DumpAnalysisDialog>)) as ILogger<DumpAnalysisDialog>;
        DataContext = viewModel;
        viewModel.CloseRequested += OnCloseRequested;
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        if (_viewModel is null)
        {
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, and the filter below keeps exceptions
            // from escaping this async void override.
            await _viewModel.InitializeAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            if (_logger is not null)
            {
                LogInitializeFailed(_logger, ex);
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.CloseRequested -= OnCloseRequested;
            // Detaching before cancelling means no later CloseRequested can call Close on this
            // closed window.
            _viewModel.AnalyzeCommand.Cancel();
        }

        base.OnClosed(e);
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Error, Message = "Failed to initialize the Windows dump dialog")]
    private static partial void LogInitializeFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 2, Level = LogLevel.Error, Message = "Failed to add a browsed dump file")]
    private static partial void LogBrowseFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 3, Level = LogLevel.Error, Message = "Failed to open the dump file picker")]
    private static partial void LogPickerFailed(ILogger logger, Exception ex);

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        var topLevel = GetTopLevel(this);
        var storageProvider = topLevel?.StorageProvider;
        // With no top level or storage provider, the click does nothing.
        if (storageProvider is null)
        {
            return;
        }

        IReadOnlyList<IStorageFile> files;
        try
        {
            files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select a Windows dump file",
                AllowMultiple = false,
                FileTypeFilter = DumpFileTypes,
            }).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            if (_logger is not null)
            {
                LogPickerFailed(_logger, ex);
            }

            return;
        }

        // Avalonia returns an empty list when the user cancels the picker.
        if (files.Count == 0)
        {
            return;
        }

        try
        {
            // AllowMultiple is false, so only the first entry matters, and LocalPath turns its
            // file URI into an OS path.
            await _viewModel.AddBrowsedDumpAsync(files[0].Path.LocalPath).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            if (_logger is not null)
            {
                LogBrowseFailed(_logger, ex);
            }
        }
    }
}
