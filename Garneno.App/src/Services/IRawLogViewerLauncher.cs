/*
 * Opens the raw log viewer for a single OpenLogFileRequest.
 */
namespace Garneno.App.Services;

public interface IRawLogViewerLauncher
{
    void Open(OpenLogFileRequest request);
}
