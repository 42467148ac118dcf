using System.Globalization;
using Garneno.App.Services;

namespace Garneno.App.ViewModels;

/// <summary>
/// <see cref="Garneno.App.Windows.LogViewerWindow"/>'s data context — a
/// thin wrapper over the existing <see cref="RawFileReaderViewModel"/>. The
/// wrapper exists so the standalone window's title bar, zoom, and disposal
/// contract aren't welded directly onto the reader class.
/// </summary>
public sealed class LogViewerWindowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
{
    public LogViewerWindowViewModel(
        string filePath,
        string displayName,
        TimeProvider? clock = null,
        IClipboardService? clipboard = null)
    {
        Reader = new RawFileReaderViewModel(filePath, displayName, clock, clipboard);
        // Program.Services may be null before the host is built; falling back to a local
        // controller keeps the window usable, but its zoom is then not shared with other windows.
        Zoom = Program.Services?.GetService(typeof(ZoomController)) as ZoomController ?? new ZoomController(null);
    }

    public RawFileReaderViewModel Reader { get; }
    public string FilePath => Reader.FilePath;
    public string DisplayName => Reader.DisplayName;

    /// <summary>
    /// Formatted with the invariant culture so the title text doesn't vary with the user's locale
    /// settings.
    /// </summary>
    public string Title => string.Create(CultureInfo.InvariantCulture, $"{DisplayName} — Raw File Viewer");

    /// <summary>
    /// Resolved from the host's DI container (<see cref="Program.Services"/>)
    /// when one is available, so the zoom level shared with the other windows
    /// carries into this surface; otherwise a fresh controller is used.
    /// </summary>
    public ZoomController Zoom { get; }

    public System.Threading.Tasks.Task InitializeAsync(System.Threading.CancellationToken ct) => Reader.InitializeAsync(ct);

    /// <summary>
    /// Disposal only forwards to the reader; the zoom controller may be shared, so this window
    /// never disposes it.
    /// </summary>
    public void Dispose() => Reader.Dispose();
}
