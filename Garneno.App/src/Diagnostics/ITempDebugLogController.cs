namespace Garneno.App.Diagnostics;

/// <summary>Turns the whole-session temp debug log on or off while the program runs, and tells
/// whether it writes and to which file.</summary>
public interface ITempDebugLogController
{
    bool IsActive { get; }

    string? CurrentLogFilePath { get; }

    void SetEnabled(bool enabled);
}
