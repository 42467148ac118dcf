using System.Collections.Generic;
using Avalonia;
using Garneno.App.ViewModels;
using Garneno.App.Views;

namespace Garneno.App.Services;

/// <summary>
/// Spawns one non-modal <see cref="LogViewerWindow"/> per request, de-duplicated on
/// the file's absolute path: opening a path that already has a window focuses that
/// window instead of creating a second one over the same file. A closed window
/// removes itself from the registry, so the next open of that path gets a fresh
/// window. Launched windows take no owner; the program ends with its main window
/// (App.axaml.cs), which closes them.
/// </summary>
public sealed class PopOutViewerLauncher : IRawLogViewerLauncher
{
    /// <summary>
    /// Case-insensitive so two spellings of one path differing only in letter case share a window
    /// rather than opening a second viewer.
    /// </summary>
    private readonly Dictionary<string, LogViewerWindow> _openWindows
        = new(StringComparer.OrdinalIgnoreCase);

    public void Open(OpenLogFileRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (_openWindows.TryGetValue(request.AbsolutePath, out var existing))
        {
            existing.Activate();
            return;
        }

        var viewModel = new LogViewerWindowViewModel(request.AbsolutePath, request.DisplayName);
        var window = new LogViewerWindow(viewModel);
        // Registered before Show so a re-entrant Open for the same path during Show finds this
        // window instead of creating a duplicate.
        _openWindows[request.AbsolutePath] = window;
        window.Closed += (_, _) =>
        {
            // Removing on Closed is what lets a later open of the same path build a fresh window;
            // without it the dead window would be activated.
            _openWindows.Remove(request.AbsolutePath);
        };
        window.Show();
    }

    internal int OpenWindowCount => _openWindows.Count;

    internal LogViewerWindow? TryGetOpenWindow(string absolutePath) =>
        _openWindows.GetValueOrDefault(absolutePath);
}
