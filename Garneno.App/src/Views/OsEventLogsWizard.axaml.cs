/*
 * Hosts the event-log wizard's view model, closes when the view model asks, and passes exported
 * .evtx files the user picks on to it. The view-model constructor sets the data context,
 * subscribes to the close request and attaches a dialog work session. OnClosed removes that
 * subscription. Picker failures and add failures are logged when a logger was resolved, and
 * otherwise just end the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Garneno.App.ViewModels;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Views;

public partial class OsEventLogsWizard : Window
{
    /// <summary>
    /// The .evtx filter comes first, so the picker shows it by default, with an all-files entry as
    /// a fallback.
    /// </summary>
    private static readonly FilePickerFileType[] EvtxFileTypes =
    [
        new FilePickerFileType("Windows event logs (*.evtx)")
        {
            // Cross-platform-safe Patterns property — Avalonia uses this for file filtering.
            Patterns = new[] { "*.evtx" }
        },
        FilePickerFileTypes.All
    ];
    

    private readonly OsEventLogsWizardViewModel? _viewModel;
    private readonly ILogger<OsEventLogsWizard>? _logger;
    /// <summary>
    /// Loads only the markup; without the view-model constructor, _viewModel stays null and the
    /// add-files handler returns at once.
    /// </summary>
    public OsEventLogsWizard()
    {
        InitializeComponent();
    }

    public OsEventLogsWizard(OsEventLogsWizardViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        // May yield null when no service provider is set or nothing is registered, so each log
        // call checks first.
        _logger = Program.Services?.GetService(typeof(ILogger<OsEventLogsWizard>)) as ILogger<OsEventLogsWizard>;
        DataContext = viewModel;
        viewModel.CloseRequested += OnCloseRequested;
        viewModel.WorkSession = new Common.DialogWorkSession(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel != null)
            _viewModel.CloseRequested -= OnCloseRequested;
        base.OnClosed(e);
    }

    private void OnCloseRequested(object? sender, OsEventLogsWizardClosedEventArgs e)
    {
        // e.Completed becomes the dialog result returned to whoever awaited this window.
        Close(e.Completed);
    }

    private async void OnAddExportedFilesClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;

        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider == null) return;

        IReadOnlyList<IStorageFile> files;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where the view model is used
            // afterwards.
            files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select exported Windows event log file(s)",
                AllowMultiple = true,
                FileTypeFilter = EvtxFileTypes
            }).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            if (_logger != null)
                LogPickerFailed(_logger, ex);
            return;
        }

        // A cancelled picker returns an empty list, so nothing is added.
        if (files.Count == 0)
            return;

        try
        {
            // Select is lazy, so errors converting paths surface while AddExportedFiles enumerates
            // them and are caught below.
            var paths = files.Select(f => f.Path.LocalPath);
            _viewModel.AddExportedFiles(paths);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            if (_logger != null)
                LogAddExportedFilesFailed(_logger, ex);
        }
    }

    [LoggerMessage(Level = LogLevel.Error, EventId = 1, Message = "Failed to open the exported .evtx file picker")]
    private static partial void LogPickerFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Error, EventId = 2, Message = "Failed to add the picked exported .evtx file(s)")]
    private static partial void LogAddExportedFilesFailed(ILogger logger, Exception ex);
}
