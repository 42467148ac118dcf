/*
 * Avalonia window that shows an export view model, closes when the view model asks, and opens a
 * modal report-builder dialog on request. The view-model constructor chains to the parameterless
 * one, so the logger and component tree exist before events are wired; failures opening the
 * details dialog are logged, not thrown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Garneno.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.App.Views;

public partial class ExportDialog : Window
{
    private readonly ILogger<ExportDialog> _logger;

    public ExportDialog()
    {
        InitializeComponent();
        // With no service provider or no registered logger, the no-op logger keeps every logging
        // call valid.
        _logger = Program.Services?.GetService<ILogger<ExportDialog>>()
                  ?? NullLogger<ExportDialog>.Instance;
    }

    public ExportDialog(ExportDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
        viewModel.ReportDetailsRequested += OnReportDetailsRequested;
    }

    /// <summary>
    /// Being async void, any escaping exception would reach the UI dispatcher, hence the catch
    /// below.
    /// </summary>
    private async void OnReportDetailsRequested(object? sender, System.EventArgs e)
    {
        try
        {
            // Without this view model or a report builder there is nothing to show, so the request
            // is silently ignored.
            if (DataContext is not ExportDialogViewModel parent
                || parent.ReportBuilder is not { } builder)
            {
                return;
            }

            var dialog = new ReportBuilderDialog(builder);
            await dialog.ShowDialog(this).ConfigureAwait(true);
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException and not System.StackOverflowException)
        {
            // Opening the SECONDARY details dialog is non-essential: a failure here must never take
            // down the export dialog (and the export it's returning to) — say so in the log.
            LogReportBuilderFailed(_logger, ex);
        }
    }

    /// <summary>
    /// The logging method body is source-generated, which is why the class is partial.
    /// </summary>
    [LoggerMessage(EventId = 1, Level = LogLevel.Error, Message = "Report-builder dialog failed; export continues without report details")]
    private static partial void LogReportBuilderFailed(ILogger logger, System.Exception ex);
}
