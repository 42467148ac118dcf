using Garneno.App.ViewModels;

namespace Garneno.App.Services;

/// <summary>
/// Opens a requested log file in the main window's Read tab: the shell attaches its read panel
/// and the way to bring that tab forward. Until a shell is attached (headless runs, dialogs
/// opened before the window), files open in a pop-out viewer window instead.
/// </summary>
public sealed class ReadTabNavigator : IRawLogViewerLauncher
{
    private readonly PopOutViewerLauncher _popOut = new();
    private ReadPanelViewModel? _readPanel;
    private Action? _showReadTab;

    public void Attach(ReadPanelViewModel readPanel, Action showReadTab)
    {
        ArgumentNullException.ThrowIfNull(readPanel);
        ArgumentNullException.ThrowIfNull(showReadTab);
        _readPanel = readPanel;
        _showReadTab = showReadTab;
    }

    public void Open(OpenLogFileRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (_readPanel is null || _showReadTab is null)
        {
            _popOut.Open(request);
            return;
        }

        _showReadTab();
        _readPanel.ReadFile(request.AbsolutePath, request.DisplayName);
    }
}
