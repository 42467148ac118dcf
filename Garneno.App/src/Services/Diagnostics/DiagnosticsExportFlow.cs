/*
 * Runs the diagnostics export from a menu click: the options dialog, then the save picker, then
 * the export, and finally a message window with the outcome. The flow stops silently when there is
 * no service provider, when the dialog closes without a confirmation, or when the picker is
 * cancelled. ConfigureAwait(true) keeps each continuation on the UI thread, which the later
 * dialogs and windows need. IO, access and InvalidOperationException failures become the message
 * text; other exceptions propagate to the caller.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Garneno.App.Diagnostics;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Garneno.Core.Sessions;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App.Services.Diagnostics;

/// <summary>
/// The "Export Diagnostics…" flow: the tier and inclusion dialog, the save picker, then the
/// export; the outcome (or the failure) is shown in a message window over <c>parent</c>.
/// </summary>
public static class DiagnosticsExportFlow
{
    public static async Task RunAsync(Window parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        if (Program.Services is not { } services) return;
        var dialogViewModel = new DiagnosticsExportDialogViewModel();
        DiagnosticsExportConfirmedEventArgs? confirmed = null;
        // The handler records the confirmation arguments; if the dialog closes without firing the
        // event, confirmed stays null.
        dialogViewModel.ExportConfirmed += (_, e) => confirmed = e;
        await new DiagnosticsExportDialog(dialogViewModel).ShowDialog(parent).ConfigureAwait(true);
        if (confirmed is null) return;

        // The local time in yyyyMMdd-HHmmss gives each suggested file name a per-second timestamp.
        var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var bundlePath = await services.GetRequiredService<IFileDialogService>().SaveFileAsync(
            "Save Diagnostics Bundle", $"garneno-diagnostics-{stamp}.zip",
            [new FilePickerFileType("Zip archive") { Patterns = ["*.zip"] }]).ConfigureAwait(true);
        // A null path means the picker was cancelled.
        if (bundlePath is null) return;

        // The token map reverses the scrubbing: it goes to the private audits folder, never beside the bundle.
        var sidecarPath = confirmed.WriteTokenMapSidecar
            ? Path.Combine(services.GetRequiredService<DiagnosticsPathsConfig>().AuditDirectory, Path.ChangeExtension(Path.GetFileName(bundlePath), ".tokenmap.json"))
            : null;
        string message;
        try
        {
            // When the parent is not the main window's view model, the chat and findings lists are
            // passed empty.
            var session = parent.DataContext as MainWindowViewModel;
            var outcome = await services.GetRequiredService<DiagnosticsExportService>().ExportAsync(
                confirmed.Tier, bundlePath, sidecarPath,
                confirmed.IncludeChatTranscript, session?.ChatPanel.Messages ?? [],
                confirmed.IncludeFindings, session?.FindingsPanel.Findings ?? [], services.GetRequiredService<ISessionManager>().Lines).ConfigureAwait(true);
            // The service reports an empty SidecarPath when no token map was written, which is why
            // its length is tested.
            message = string.Create(CultureInfo.InvariantCulture,
                $"Diagnostics bundle saved to '{outcome.BundlePath}' ({outcome.BundleBytes:N0} bytes, {outcome.Result.SectionNames.Count} sections).")
                + (outcome.SidecarPath.Length > 0 ? $" Token map: '{outcome.SidecarPath}' — keep it private." : string.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The message names the chosen path so the user can see where the write failed.
            message = $"Could not write the diagnostics bundle to '{bundlePath}': {ex.Message}";
        }

        var window = new Window
        {
            Title = "Export Diagnostics",
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(16) },
        };
        // Shown modal over the parent in both the success and the failure case.
        await window.ShowDialog(parent).ConfigureAwait(true);
    }
}
